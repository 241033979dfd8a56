using System;
using Microsoft.Win32;

namespace AlmeZo.CALLEDOR.Utilities
{
    public static class CommonRegistry
    {
        /// <summary>The install folder (registry TVCS InstallPath; default the program's folder), without a trailing separator.</summary>
        public static string GetCalledorInstallPath()
        {
            string path = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\AlmeZo\TVCS", "InstallPath", null) as string;
            return (string.IsNullOrEmpty(path) ? AppDomain.CurrentDomain.BaseDirectory : path).TrimEnd('\\', '/');
        }
    }
}
