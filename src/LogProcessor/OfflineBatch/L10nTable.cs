/*
 * Rebuilds table L10nCALLEDOR from two XML files. For each Map in the ID mapping, it selects the
 * matching String elements of the string table by Product, Category and StringID, then inserts one
 * row for each language found. The table is emptied first, so afterwards it holds only what the
 * files yield.
 */
using System.Data;
using System.Data.SqlClient;
using System.Xml;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    /// <summary>
    /// The localized names of product IDs: idmapping.xml maps each ID to a string (/IDMapping/Map[@ID][@StringID]
    /// [@Product][@Category]); stringtable.xml holds that string in each language.
    /// </summary>
    public class L10nTable
    {
        private readonly XmlDocument m_idMapping = new XmlDocument();
        private readonly XmlDocument m_stringTable = new XmlDocument();

        public L10nTable(string idMappingXmlFile, string stringTableXmlFile)
        {
            m_idMapping.Load(idMappingXmlFile);
            m_stringTable.Load(stringTableXmlFile);
        }

        /// <summary>Replaces the rows of L10nCALLEDOR with one row an ID and language.</summary>
        public void RecreateTableData(SqlConnection conn)
        {
            new SqlCommand("DELETE FROM L10nCALLEDOR", conn).ExecuteNonQuery();
            // One command is reused for every row; only the parameter values change.
            SqlCommand insert = new SqlCommand("INSERT INTO L10nCALLEDOR (ID, Category, Language, DisplayName) VALUES (@ID, @Category, @Language, @DisplayName)", conn);
            insert.Parameters.Add("@ID", SqlDbType.VarChar, 64);
            insert.Parameters.Add("@Category", SqlDbType.VarChar, 64);
            insert.Parameters.Add("@Language", SqlDbType.VarChar, 10);
            insert.Parameters.Add("@DisplayName", SqlDbType.NVarChar, 1024);
            foreach (XmlElement map in m_idMapping.SelectNodes("/IDMapping/Map"))
            {
                // The XPath filters on all three attributes, so a Map whose strings are absent
                // adds no row, and one with strings in three languages adds three.
                string xpath = string.Format("/StringTable/Product[@ID='{0}']/Category[@ID='{1}']/String[@ID='{2}']",
                    map.GetAttribute("Product"), map.GetAttribute("Category"), map.GetAttribute("StringID"));
                foreach (XmlElement text in m_stringTable.SelectNodes(xpath))
                {
                    insert.Parameters["@ID"].Value = map.GetAttribute("ID");
                    insert.Parameters["@Category"].Value = map.GetAttribute("Category");
                    insert.Parameters["@Language"].Value = text.GetAttribute("Language");
                    // DisplayName takes the element's whole text, including the text of any child
                    // elements.
                    insert.Parameters["@DisplayName"].Value = text.InnerText;
                    insert.ExecuteNonQuery();
                }
            }
        }
    }
}
