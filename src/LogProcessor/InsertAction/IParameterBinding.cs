using System.Data.SqlClient;
using AlmeZo.CALLEDOR.MCP;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    /// <summary>
    /// Binds the MCP field to the parameter object
    /// </summary>
    public interface IParameterBinding
    {
        string ParameterName { get; }

        /// <summary>
        /// Writes the bound field from args into the given param.
        /// </summary>
        void BindParameter(SqlParameter param, ICommandArgs args);
    }
}
