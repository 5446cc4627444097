/*
 * Serializes an object to JSON, encrypts it with AES in CBC mode with PKCS7 padding, and returns
 * the Base64 ciphertext right-padded with spaces. EncryptResponse drives the flow: serialize, then
 * Encrypt, then PadToFixedLength. Encrypt can also be called alone and returns unpadded Base64.
 * Key and IV are rebuilt from the static Key field on every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class EncryptionHelper
    {
        private static readonly string Key = "AAAAAAAAAAAAAAAAAAAAAA==";

        // Methode, um JSON zu verschlüsseln
        public static string EncryptResponse(object responseData)
        {
            string jsonResponse = JsonConvert.SerializeObject(responseData);
            string encryptedData = Encrypt(jsonResponse);

            // Sicherstellen, dass die Länge konsistent bleibt
            int fixedLength = 1200;
            // The 1200 is only a minimum, because longer ciphertext passes through uncut.
            string paddedEncryptedData = PadToFixedLength(encryptedData, fixedLength);

            return paddedEncryptedData; // Base64-kodierter verschlüsselter Text
        }

        public static string Encrypt(string plainText)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Convert.FromBase64String(Key);
                // The IV is the first 16 bytes of the decoded key, matching AES's 16-byte block
                // size.
                aesAlg.IV = Convert.FromBase64String(Key).Take(16).ToArray(); // IV bleibt konsistent
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV))
                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (var swEncrypt = new StreamWriter(csEncrypt))
                    {
                        // Closing the writer and CryptoStream at this block's end flushes the
                        // final PKCS7 block into msEncrypt, so the array is read only afterwards.
                        swEncrypt.Write(plainText);
                    }
                    return Convert.ToBase64String(msEncrypt.ToArray()); // Ergebnis bleibt Base64
                }
            }
        }

        // Methode, um die Ausgabe auf eine feste Länge zu bringen
        private static string PadToFixedLength(string input, int targetLength)
        {
            // For example, a 1000-character input gets 200 spaces, while a 1300-character input is
            // returned unchanged.
            if (input.Length >= targetLength)
            {
                return input;
            }

            // Padding mit Leerzeichen hinzufügen
            int paddingLength = targetLength - input.Length;
            string padding = new string(' ', paddingLength);

            return input + padding;
        }
    }
}
