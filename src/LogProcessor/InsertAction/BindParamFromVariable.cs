/*
 * Binds one SQL parameter from a named local variable. BindParameter casts args.State to
 * OneByOneCommandArgs and copies Context.LocalVariables[name] into param.Value. Any other state
 * type causes an InvalidCastException, which is not wrapped. A missing variable is rethrown as a
 * KeyNotFoundException that names it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    class BindParamFromVariable : IParameterBinding
    {
        private readonly string m_variableName;
        private readonly string m_parameterName;

        public BindParamFromVariable(
            string paramName, string variableName)
        {
            // Both names are fixed at construction in readonly fields, so a single binding object
            // can serve every execution of its command.
            if (null == paramName || null == variableName)
            {
                throw new System.ArgumentNullException();
            }
            m_variableName = variableName;
            m_parameterName = paramName;
        }

        #region IParameterBinding Members

        public string ParameterName
        {
            get
            {
                return m_parameterName;
            }
        }

        public void BindParameter(SqlParameter param, ICommandArgs args)
        {
            try
            {
                OneByOneCommandArgs local = (OneByOneCommandArgs)args.State;

                param.Value = local.Context.LocalVariables[m_variableName];
            }
            catch (KeyNotFoundException keyNotFound)
            {
                throw new KeyNotFoundException(
                    "Unable to bind param because the variable is not found: " +
                    m_variableName + ". Typo in LogMeta.5.5.xml?", keyNotFound);
            }
        }

        #endregion
    }
}
