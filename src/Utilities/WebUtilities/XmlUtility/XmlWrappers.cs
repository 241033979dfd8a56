using System.Collections.Generic;
using System.Xml;
using Microsoft.Win32;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    /// <summary>The P Name/Value pairs of SystemConfiguration.xml (MSG Type TVCS_SYSTEM_CONFIGURATION).</summary>
    public class SystemConfigurationXmlWrapper
    {
        private const string DefaultFile = "SystemConfiguration.xml";
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        public SystemConfigurationXmlWrapper() { }

        public SystemConfigurationXmlWrapper(bool load)
        {
            if (load) LoadFromFile(string.Empty);
        }

        /// <summary>Loads the file; an empty path is SystemConfiguration.xml of the run folder.</summary>
        public void LoadFromFile(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(string.IsNullOrEmpty(path) ? DefaultFile : path);
            m_values.Clear();
            foreach (XmlElement p in doc.SelectNodes("/Document/MSG[@Type='TVCS_SYSTEM_CONFIGURATION']/P"))
            {
                m_values[p.GetAttribute("Name")] = p.GetAttribute("Value");
            }
        }

        /// <summary>The value, or an empty string when the parameter is not there.</summary>
        public string GetValueByParameterName(string name)
        {
            string value;
            return m_values.TryGetValue(name, out value) ? value : string.Empty;
        }

        public uint GetUInt32ByParameterName(string name)
        {
            return uint.Parse(GetValueByParameterName(name));
        }
    }

    /// <summary>
    /// Display strings of StringTable.xml: /StringTable/Product[@ID]/Category[@ID]/String[@ID][@Language],
    /// in the product language (registry TVCS Language, default en_US), else the first one given.
    /// </summary>
    public class StringTableXmlWrapper
    {
        private readonly XmlDocument m_doc = new XmlDocument();

        public void LoadFromFile(string path)
        {
            m_doc.Load(path);
        }

        public string GetDisplayNameByID(string id, string product, string category)
        {
            string language = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\AlmeZo\TVCS\", "Language", "en_US") ?? "en_US";
            string xpath = string.Format("/StringTable/Product[@ID='{0}']/Category[@ID='{1}']/String[@ID='{2}']", product, category, id);
            XmlNode node = m_doc.SelectSingleNode(xpath + "[@Language='" + language + "']") ?? m_doc.SelectSingleNode(xpath);
            return node == null ? string.Empty : node.InnerText;
        }
    }
}
