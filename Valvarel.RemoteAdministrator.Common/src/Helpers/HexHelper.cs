/*
 * Converts between byte arrays and hexadecimal text. FromBytes writes two uppercase digits per
 * byte. ToBytes reads two digits of either case per byte and rejects any non-hex character with
 * ArgumentException. ValvarelServiceOptions uses ToBytes to decode its key strings.
 */
using System;
namespace Valvarel.RemoteAdministrator.Common.Helpers
{
    public static class HexHelper
    {
        public static string FromBytes(byte[] bytes)
        {
            int byteCount = bytes.Length;
            char[] chars = new char[2 * byteCount];
            for (int i = 0; i < byteCount; i++)
            {
                byte b = bytes[i];
                // High nibble first: values 0-9 add 0x30 to land on '0'-'9', and values 10-15 add
                // 0x37 to land on 'A'-'F', e.g. 0xAF gives 'A' then 'F'.
                byte digit = (byte)(b / 16);
                chars[i * 2] = (char)(digit > 9 ? digit + 0x37 : digit + 0x30);
                digit = (byte)(b % 16);
                chars[i * 2 + 1] = (char)(digit > 9 ? digit + 0x37 : digit + 0x30);
            }
            return new string(chars);
        }

        public static bool IsHex(char c)
        {
            return ('0' <= c && '9' >= c) || ('a' <= c && 'f' >= c) || ('A' <= c && 'F' >= c);
        }

        public static byte[] ToBytes(string hexString)
        {
            // Integer division drops a final odd character, e.g. "ABC" yields one byte, and a null
            // string throws NullReferenceException here.
            int byteCount = hexString.Length / 2;
            byte[] bytes = new byte[byteCount];
            for (int i = 0; i < byteCount; i++)
            {
                byte digit = (byte)hexString[2 * i];
                if (!IsHex((char)digit))
                {
                    throw new ArgumentException("hexString");
                }
                // IsHex has already limited the character to 0-9, A-F or a-f, so these tests split
                // by case: a lowercase letter, above 96, subtracts 0x57 ('a' gives 10), an
                // uppercase letter, above 64, subtracts 0x37, and a digit subtracts 0x30.
                if (digit > 96)
                {
                    digit -= 0x57;
                }
                else if (digit > 64)
                {
                    digit -= 0x37;
                }
                else
                {
                    digit -= 0x30;
                }

                byte nextDigit = (byte)hexString[2 * i + 1];
                if (!IsHex((char)nextDigit))
                {
                    throw new ArgumentException("hexString");
                }
                if (nextDigit > 96)
                {
                    nextDigit -= 0x57;
                }
                else if (nextDigit > 64)
                {
                    nextDigit -= 0x37;
                }
                else
                {
                    nextDigit -= 0x30;
                }

                // Joins the two nibbles, e.g. "f3" gives (15 << 4) + 3 = 243.
                bytes[i] = (byte)((digit << 4) + nextDigit);
            }
            return bytes;
        }
    }
}
