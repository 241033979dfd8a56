using System;
using Microsoft.Win32;

namespace AlmeZo.CALLEDOR.LogProcessor {
	internal class OSCERegistry {
		public static object GetValue(string subKey, string valueName, object defaultValue)
		{
			string fullKeyUnderClsid = @"HKEY_LOCAL_MACHINE\SOFTWARE\AlmeZo\OfficeScan";
			if (subKey.StartsWith("\\"))
			{
				fullKeyUnderClsid += subKey;
			}
			else
			{
				fullKeyUnderClsid += "\\" + subKey;
			}
			try
			{
				object retObj = Microsoft.Win32.Registry.GetValue(fullKeyUnderClsid, valueName, defaultValue);
				return retObj == null ? defaultValue : retObj;
			}
			catch (Exception e)
			{
				Logger.Instance.WarnFormat("Unable to get registry value of key: {0}, value: {1}. Default value is used: {2}",
				   fullKeyUnderClsid, valueName, defaultValue == null ? "null" : defaultValue);
				Logger.Instance.WarnFormat("Reason: {0}", e);
				return defaultValue;
			}
		}
	}
}
