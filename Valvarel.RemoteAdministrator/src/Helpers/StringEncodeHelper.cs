using System.Text;
using System.Text.Encodings.Web;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// Encodes imported text before it is stored: descriptions as HTML text, URLs with the characters a URL may not
    /// hold (spaces, controls, quotes, angle brackets, non-ASCII) percent-encoded and its structure kept.
    /// </summary>
    public class StringEncodeHelper(HtmlEncoder encoder)
    {
        public string HtmlEncode(string value) => value == null ? null : encoder.Encode(value);

        public string UrlParamEncode(string value)
        {
            if (value == null)
            {
                return null;
            }

            var builder = new StringBuilder(value.Length);
            Span<byte> bytes = stackalloc byte[4];
            foreach (var rune in value.EnumerateRunes())
            {
                if (rune.Value > 0x20 && rune.Value < 0x7f && "\"<>\\^`{|}".IndexOf((char)rune.Value) < 0)
                {
                    builder.Append((char)rune.Value);
                    continue;
                }

                var length = rune.EncodeToUtf8(bytes);
                for (var i = 0; i < length; i++)
                {
                    builder.Append('%').Append(bytes[i].ToString("X2"));
                }
            }

            return builder.ToString();
        }
    }
}
