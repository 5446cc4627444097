/*
 * Encrypts strings to Base64 text and back with AES, deriving both key and IV from a pass phrase
 * and the fixed s_cryptoKey salt through Rfc2898DeriveBytes. Encrypt and Decrypt derive in the
 * same order, so the same pass phrase always gives the same key and IV. Equal plain texts
 * therefore always give equal cipher texts, and each method reverses the other.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Valvarel.RemoteAdministrator.Common.Security
{
    public class StringEncryptor
    {
        static readonly byte[] s_cryptoKey = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        public static string Encrypt(string clearText, string passPhrase = "PASSPHRASE_PLACEHOLDER")
        {
            // A null clearText makes GetBytes throw ArgumentNullException before any encryption
            // starts.
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
            using (Aes encryptor = Aes.Create())
            {
                Rfc2898DeriveBytes rfc2898DeriveBytesObj = new Rfc2898DeriveBytes(passPhrase, s_cryptoKey);
                // The key takes the first 32 derived bytes and the IV the next 16. Changing this
                // order in one method but not the other would break round trips.
                encryptor.Key = rfc2898DeriveBytesObj.GetBytes(32);
                encryptor.IV = rfc2898DeriveBytesObj.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(clearBytes, 0, clearBytes.Length);
                        // Closing the CryptoStream writes the final padded block into ms before
                        // ToArray reads it.
                        cs.Close();
                    }
                    clearText = Convert.ToBase64String(ms.ToArray());
                }
            }
            return clearText;
        }

        public static string Decrypt(string cipherText, string passPhrase = "PASSPHRASE_PLACEHOLDER")
        {
            // Spaces are turned back into '+', a Base64 character that URL form decoding turns
            // into a space; Base64 output itself never holds spaces.
            cipherText = cipherText.Replace(" ", "+");
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            using (Aes encryptor = Aes.Create())
            {
                Rfc2898DeriveBytes rfc2898DeriveBytesObj = new Rfc2898DeriveBytes(passPhrase, s_cryptoKey);
                encryptor.Key = rfc2898DeriveBytesObj.GetBytes(32);
                encryptor.IV = rfc2898DeriveBytesObj.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(cipherBytes, 0, cipherBytes.Length);
                        cs.Close();
                    }
                    // Decoded as UTF-16 to mirror the Encoding.Unicode bytes that Encrypt
                    // produced.
                    cipherText = Encoding.Unicode.GetString(ms.ToArray());
                }
            }
            return cipherText;
        }
    }
}
