/*
 * Computes a text's MD5 digest in lowercase hexadecimal; a null input throws ArgumentNullException
 * from Encoding.UTF8.GetBytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    public static class CALLEDORHashAlgorithm
    {
        /// <summary>MD5 of the UTF-8 text, as 32 hexadecimal digits.</summary>
        public static string GetMD5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder hex = new StringBuilder(32);
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(input)))
                {
                    // x2 pads each byte to two lowercase digits, so 10 becomes "0a" and the 16
                    // digest bytes give exactly 32 characters.
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }
}
