/*
 * Holds a hex string of a checked length, such as an MD5 digest, in lower case. TryParse builds
 * one only when the text has exactly the requested length and every character passes
 * HexHelper.IsHex, so an instance built by it never holds mixed case.
 */
using System;
using System.Text;
using Valvarel.RemoteAdministrator.Common.Helpers;

namespace Valvarel.RemoteAdministrator.Data
{
    public class HashString
    {
        public HashString()
        {
            Value = null;
        }

        private HashString(String value)
        {
            Value = value;
        }
        
        public Int32 Size
        {
            // A null or empty value gives 0.
            get { return String.IsNullOrEmpty(Value) ? 0 : Value.Length; }
        }

        private Boolean IsEmpty
        {
            get { return String.IsNullOrEmpty(Value); }
        }
        
        public String Value { get; }
        
        public static HashString TryParse(String value, Int32 size)
        {
            // Null or a wrong length gives null before any character is looked at; for example
            // "AB12" with size 4 becomes "ab12", while "AB1G" gives null at the G.
            if (value == null || value.Length != size)
                return null;

            var sb = new StringBuilder();

            foreach (var c in value)
            {
                if (!HexHelper.IsHex(c))
                    return null;
                
                sb.Append(Char.ToLowerInvariant(c));
            }

            return new HashString(sb.ToString());
        }

        public static Boolean Validate(String value, Int32 size)
        {
            return TryParse(value, size) != null;
        }

        public static HashString TryParseMD5(String value)
        {
            // 32 hex digits are the 128 bits of an MD5 digest.
            return TryParse(value, 32);
        }

        public static Boolean ValidateMD5(String value)
        {
            return Validate(value, 32);
        }

    }
}
