/*
 * NewEncryptStr and NewDecryptStr are a matched pair over one static key with the default CBC mode
 * and PKCS7 padding, so any change to the stored layout must be made in both; instances keep no
 * state.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    /// <summary>
    /// The product's encryption of stored secrets (server passwords): AES-256-CBC with the product key,
    /// a random IV before the cipher text, Base64.
    /// </summary>
    public class EncryptDecrypt
    {
        /// <summary>
        /// Derived once per process with PBKDF2 from fixed inputs, so every run gets the same 32
        /// bytes and values stored by an earlier run still decrypt.
        /// </summary>
        private static readonly byte[] s_key = new Rfc2898DeriveBytes("AlmeZo.CALLEDOR.StoredSecret", Encoding.ASCII.GetBytes("CALLEDOR-salt-v1"), 10000).GetBytes(32);

        public string NewEncryptStr(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = s_key;
                aes.GenerateIV();
                using (MemoryStream output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(plainText);
                        crypto.Write(plain, 0, plain.Length);
                    }
                    // Runs only after the CryptoStream's dispose has written the padded last
                    // block; 5 bytes of text give 16 IV + 16 cipher = 32 bytes, 44 Base64
                    // characters.
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        public string NewDecryptStr(string cipherText)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (Aes aes = Aes.Create())
            {
                aes.Key = s_key;
                byte[] iv = new byte[16];
                // Input under 16 bytes makes this copy throw; a wrong key or altered bytes usually
                // fail at the padding check in TransformFinalBlock.
                Buffer.BlockCopy(data, 0, iv, 0, 16);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
                }
            }
        }
    }
}
