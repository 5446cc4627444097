using System.Text.Encodings.Web;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// The encoder that <see cref="StringEncodeHelper"/> uses for text taken into lists from imported files.
    /// </summary>
    public static class StringEncodeFactory
    {
        public static HtmlEncoder CreateEncoder() => HtmlEncoder.Default;
    }
}
