/*
 * Hashes and verifies passwords with PBKDF2-HMAC-SHA1 and a random 16-byte salt. HashPassword
 * packs a zero marker byte, the salt and the 32-byte derived key into one Base64 string.
 * VerifyHashedPassword unpacks that layout, derives a key from the candidate password with the
 * stored salt, and compares the two keys. Changing any of the constants makes every stored hash
 * fail verification.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace Valvarel.RemoteAdministrator.Security
{

    public static class PasswordHasher
    {
        // Constants for PBKDF2
        private const int Pbkdf2IterCount = 1000; // Default for Rfc2898DeriveBytes
        private const int Pbkdf2SubkeyLength = 32; // 256 bits
        private const int SaltSize = 16; // 128 bits

        /// <summary>
        /// Berlirtilen şifreyi hash'ler; PBKDF2.
        /// </summary>
        public static string HashPassword(string password)
        {
            if(password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            byte[] salt;
            byte[] subkey;

            // Passing a salt size instead of salt bytes makes Rfc2898DeriveBytes generate a fresh
            // random salt, so hashing the same password twice gives different strings.
            using (var rfc2898DeriveBytes = new Rfc2898DeriveBytes(password, SaltSize, Pbkdf2IterCount, HashAlgorithmName.SHA1))
            {
                salt = rfc2898DeriveBytes.Salt;
                subkey = rfc2898DeriveBytes.GetBytes(Pbkdf2SubkeyLength);
            }

            // 1 + 16 + 32 gives 49 bytes, which encode to 68 Base64 characters. Byte 0 stays zero
            // and acts as the format marker that VerifyHashedPassword requires.
            var outputBytes = new byte[1 + SaltSize + Pbkdf2SubkeyLength];
            Buffer.BlockCopy(salt, 0, outputBytes, 1, SaltSize);
            Buffer.BlockCopy(subkey, 0, outputBytes, 1 + SaltSize, Pbkdf2SubkeyLength);

            return Convert.ToBase64String(outputBytes);
        }

        /// <summary>
        /// Hash'lenmiş şifreyi doğrular; PBKDF2.
        /// </summary>
        public static bool VerifyHashedPassword(string hashedPassword, string password)
        {
            // A missing stored hash counts as a failed match, while a missing candidate password
            // is treated as a caller error and throws.
            if(hashedPassword == null)
            {
                return false;
            }
            if(password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            // Text that is not valid Base64 makes Convert.FromBase64String throw FormatException
            // instead of returning false.
            byte[] hashedBytes = Convert.FromBase64String(hashedPassword);
            if(hashedBytes.Length != (1 + SaltSize + Pbkdf2SubkeyLength) || hashedBytes[0] != 0)
            {
                return false;
            }

            var salt = new byte[SaltSize];
            Buffer.BlockCopy(hashedBytes, 1, salt, 0, SaltSize);

            var subkey = new byte[Pbkdf2SubkeyLength];
            Buffer.BlockCopy(hashedBytes, 1 + SaltSize, subkey, 0, Pbkdf2SubkeyLength);

            byte[] newSubkey;
            // Using the same salt, iteration count and algorithm as at hashing time means the
            // correct password produces identical subkey bytes.
            using(var rfc2898DeriveBytes = new Rfc2898DeriveBytes(password, salt, Pbkdf2IterCount, HashAlgorithmName.SHA1))
            {
                newSubkey = rfc2898DeriveBytes.GetBytes(Pbkdf2SubkeyLength);
            }

            return ByteArraysEqual(subkey, newSubkey);
        }

        /// <summary>
        /// Zaman bilgisine dayalı saldırıları engelleyici şekillde iki byte dizisini karşılaştırır; optimizasyon engellendi.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoOptimization)]
        private static bool ByteArraysEqual(byte[] a, byte[] b)
        {

            if(a == b)
            {
                return true;
            }

            if(a == null || b == null || a.Length != b.Length)
            {
                return false;
            }

            bool areSame = true;

            // The loop visits every byte even after a mismatch, and &= keeps the result false once
            // any pair has differed.
            for(int i = 0; i < a.Length; i++)
            {
                areSame &= a[i] == b[i];
            }

            return areSame;
        }
    }
}
