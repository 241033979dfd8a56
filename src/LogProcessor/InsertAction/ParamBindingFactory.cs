/*
 * Static helpers that build an IParameterBinding for a named parameter, taking its value from a
 * message field, a variable or a special value; each call returns a new binding object.
 */
using log4net;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    public class ParamBindingFactory
    {
        public static IParameterBinding BindingFromMessage(string paramName, int slfId, string path)
        {
            return new BindParamFromMessage(slfId, paramName, path);
        }

        /// <summary>
        /// Same as the three-argument overload, with an empty path. The factory takes paramName
        /// first, but BindParamFromMessage receives slfId first.
        /// </summary>
        public static IParameterBinding BindingFromMessage(string paramName, int slfId)
        {
            return new BindParamFromMessage(slfId, paramName, string.Empty);
        }

        public static IParameterBinding BindingFromVariable(string paramName, string variableName)
        {
            return new BindParamFromVariable(paramName, variableName);
        }

        public static IParameterBinding BindingFromSpecialValue(string paramName, string specialValName)
        {
            return new BindParamFromSpecialValue(paramName, specialValName);
        }
    }
}
