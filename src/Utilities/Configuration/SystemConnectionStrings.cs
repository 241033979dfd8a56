/*
 * Reads one named connection string from a web application's web.config when constructed, and
 * hands it out through IConnectionString so the connection pool can use it.
 */
using System;
using System.IO;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.Utilities.Configuration
{
    /// <summary>
    /// A connection string of the web application's web.config (connectionStrings/add[@name]);
    /// the virtual path "/WebApp" is the folder WebApp beside LogProcessor.exe.
    /// </summary>
    public class SystemConnectionStrings : IConnectionString
    {
        public SystemConnectionStrings(string webAppVirtualPath, string connectionStringName)
        {
            // Slashes are trimmed from both ends so "/WebApp" becomes "WebApp". Path.Combine then
            // keeps it under the program folder; a rooted "/WebApp" would replace that folder
            // instead.
            string webConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, webAppVirtualPath.Trim('/', '\\'), "web.config");
            XmlDocument doc = new XmlDocument();
            doc.Load(webConfig);
            XmlAttribute value = (XmlAttribute)doc.SelectSingleNode(
                string.Format("/configuration/connectionStrings/add[@name='{0}']/@connectionString", connectionStringName));
            // A missing name ends construction with ArgumentException, so no instance can exist
            // without a connection string.
            if (value == null)
            {
                throw new ArgumentException(string.Format("No connection string {0} in {1}", connectionStringName, webConfig));
            }
            ConnectionString = value.Value;
        }

        public string ConnectionString { get; private set; }

        public override string ToString()
        {
            return ConnectionString;
        }
    }
}
