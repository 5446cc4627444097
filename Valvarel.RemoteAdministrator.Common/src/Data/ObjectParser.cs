/*
 * Turns text into nullable integers, Guids and Booleans, giving null instead of throwing when the
 * text does not parse.
 */
using System;

namespace Valvarel.RemoteAdministrator.Data
{
    public static class ObjectParser
    {
        public static Int32? ParseInt(this String value)
        {
            // Null, empty, non-numeric or out-of-range text makes TryParse fail, so the result is
            // null.
            return Int32.TryParse(value, out var result) ? result : (Int32?) null;
        }

        /// <summary>
        /// Takes no this modifier, so it is called as ObjectParser.ParseLong(text) rather than on
        /// the string.
        /// </summary>
        public static Int64? ParseLong(String value)
        {
            return Int64.TryParse(value, out var result) ? result : (Int64?) null;
        }

        public static Guid? ParseGuid(this String value)
        {
            return Guid.TryParse(value, out var result) ? result : (Guid?) null;
        }

        public static Boolean? ParseBoolean(this String value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }
            
            // Matching ignores case but not spaces: "YES" gives true, while " true" and "2" give
            // null.
            switch (value.ToLowerInvariant())
            {
                case "1":
                case "yes":
                case "true": return true;
                case "0":
                case "no":
                case "false": return false;
                default: return null;
            }
        }
    }
}
