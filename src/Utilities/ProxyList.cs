/*
 * Loads the proxy rows of one type from tb_SCOProxySetting into a DataTable named "Server". Each
 * non-empty password is replaced with its form decrypted through EncryptDecrypt.
 */
using System.Data;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility
{
    public static class ProxyList
    {
        /// <summary>The proxy setting of a type (1: the product's own outbound connections) with its password decrypted.</summary>
        public static DataTable GetSCOProxy(string connectionString, int type)
        {
            DataTable proxy = new DataTable("Server");
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand("SELECT ProxyEnable, Host, Port, Protocol, UserName, Password FROM tb_SCOProxySetting WHERE Type = @Type", conn);
                // The type is bound as a typed parameter rather than formatted into the SQL text.
                cmd.Parameters.Add("@Type", SqlDbType.Int).Value = type;
                new SqlDataAdapter(cmd).Fill(proxy);
            }
            // Decryption runs after the connection is closed. Null or empty passwords are left as
            // they are, so the decryptor never sees them.
            foreach (DataRow row in proxy.Rows)
            {
                if (!row.IsNull("Password") && row["Password"].ToString().Length > 0)
                {
                    row["Password"] = new EncryptDecrypt().NewDecryptStr(row["Password"].ToString());
                }
            }
            return proxy;
        }
    }
}
