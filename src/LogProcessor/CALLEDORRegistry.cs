/*
 * Reads a value under a fixed HKEY_LOCAL_MACHINE key, adding subKey after a single backslash. A
 * missing key or value, or any exception, yields defaultValue, and exceptions are logged as
 * warnings.
 */
using System;
using Microsoft.Win32;

namespace AlmeZo.CALLEDOR.LogProcessor {
	internal class CALLEDORRegistry {
		public static object GetValue(string subKey, string valueName, object defaultValue) {
			string fullKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\AlmeZo\TVCS";
			// "Logs" and "\\Logs" both give ...\TVCS\Logs; a null subKey throws here, before the
			// try.
			if (subKey.StartsWith("\\")) {
				fullKey += subKey;
			} else {
				fullKey += "\\" + subKey;
			}
			try {
				object retObj = Microsoft.Win32.Registry.GetValue(fullKey, valueName, defaultValue);
				return retObj == null ? defaultValue : retObj;
			} catch (Exception e) {
				Logger.Instance.WarnFormat("Unable to get registry value of key: {0}, value: {1}. Default value is used: {2}",
				   fullKey, valueName, defaultValue == null ? "null" : defaultValue);
				Logger.Instance.WarnFormat("Reason: {0}", e);
				return defaultValue;
			}
		}
	}
}
