/*
 * Binds SQL parameters to values named by text tokens: BindParamFromSpecialValue stores a token
 * and resolves it through SpecialValueProvider.GetValue each time a parameter is bound. Tokens
 * starting with "$" select clock, time zone, new identifier, message arrival time or process GUID
 * values, and any other token is bound as its own literal text. CALLEDORInfo holds the
 * process-wide GUID, and SetGUID must run before "$CMGUID" is resolved.
 */
using System;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.LogProcessor.InsertAction;
using System.Data;
using System.Data.SqlClient;
using System.Xml.XPath;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    /// <summary>
    /// Acts as a parameter binding and bind a special value to calling parameter.
    /// </summary>
    class BindParamFromSpecialValue : IParameterBinding
    {
        readonly string m_paramName;
        readonly string m_specialName;

        /// <summary>
        /// Instantiate a instance of <see cref="BindParamFromSpecialValue"/>.
        /// </summary>
        /// <param name="paramName">SQL parameter name(possibly designed in SP).</param>
        /// <param name="specialName">Name of the special value to bind.</param>
        public BindParamFromSpecialValue(string paramName, string specialName)
        {
            this.m_paramName = paramName;
            this.m_specialName = specialName;
        }

        /// <summary>
        /// Bind a special value, possibly taken from <see cref="ICommandArgs.MQMessage"/>.
        /// </summary>
        /// <param name="param">Parameter to be bind.</param>
        /// <param name="args">Additional arguments to be processed.</param>
        public void BindParameter(SqlParameter param, ICommandArgs args)
        {
            // The token is resolved on every bind, so time and identifier tokens yield a fresh
            // value per call.
            param.Value = SpecialValueProvider.GetValue(m_specialName, args);
        }

        /// <summary>
        /// Getter of ParameterName.
        /// </summary>
        public string ParameterName
        {
            get { return this.m_paramName; }
        }
    }
}

namespace AlmeZo.CALLEDOR.LogProcessor
{
    class SpecialValueProvider
    {
        public static object GetValue(string name, ICommandArgs args)
        {
            // The name must not be null; a token like "Manual" binds the string "Manual"
            // unchanged.
            if (!name.StartsWith("$"))
            {
                return name;
            }
            switch (name)
            {
                case "$LocalTime":
                    return System.DateTime.Now;

                case "$UTCTime":
                    DateTime t = System.DateTime.Now;
                    return t.ToUniversalTime();

                case "$LocalTimeZoneInMin":
                    TimeSpan ts = TimeZone.CurrentTimeZone.GetUtcOffset(System.DateTime.Now);
                    // The sign is flipped: a zone at UTC+2 has an offset of 120 minutes, so -120.0
                    // is returned as a double.
                    return  ts.TotalMinutes * -1;

                case "$LocalDaylightSavingMin":
                    // Uses the current year's daylight period, giving 60 for a one-hour shift and
                    // 0 where none applies.
                    return TimeZone.CurrentTimeZone.GetDaylightChanges(System.DateTime.Now.Year).Delta.TotalMinutes;

                case "$NewTUID":
                    return Tuid.NewTUID().ToString();

                case "$NewGUID":
                    return System.Guid.NewGuid().ToString("D");

                case "$ArrivedTimeLocal":
                    return GetMsgArrivedTime(args);

                case "$ArrivedTimeUTC":
                    return GetMsgArrivedTime(args).ToUniversalTime();

				case "$CMGUID":
					return CALLEDORInfo.GUID;
			}
            // Matching is case-sensitive, so an unknown or differently cased $ token ends here.
            throw new System.NotSupportedException("Special value '" + name + "' is not supported.");
        }


        /// <summary>
        /// Any failure reading the arrival time, such as a null args or message, falls back to the
        /// current local time.
        /// </summary>
        private static DateTime GetMsgArrivedTime(ICommandArgs args)
        {
            try
            {
                return args.MQMessage.ArrivedTime;
            }
            catch
            {
                return System.DateTime.Now;
            }
        }
    }

	public class CALLEDORInfo
	{
		public static void SetGUID(string guid)
		{
			if (guid == null)
			{
				throw new ArgumentNullException();
			}

			s_cmGuid = guid;
		}

		public static string GUID
		{
			get
			{
				// The value is static and shared across the process, and SetGUID may replace it
				// later.
				if (s_cmGuid == null)
				{
					throw new InvalidOperationException("SetGUID() is not yet called.");
				}
				return s_cmGuid;
			}
		}
		private static string s_cmGuid;
	}
}
