/*
 * Adds bitwise flag tests for Language values and pairs message text with a code string built from
 * an ExceptionType.
 */
namespace weltaRel.ExceptionHandler.Models
{
    public static class LanguageExtensions
    {
        public static bool HasAll(this Language self, Language language)
        {
            return (self & language) == language;
        }

        public static bool HasAny(this Language self, Language language)
        {
            return (self & language) != 0;
        }
    }
    public class MessageHelper
    {
        public MessageHelper(string text, ExceptionType exceptionType)
        {
            Text = text;
            // The number comes from GetHashCode on the enum value, which for an int-backed enum
            // equals its numeric value.
            Code = $"CMRA-{exceptionType.GetHashCode()}";
        }

        public string Text { get; set; }

        public string Code { get; set; }
    }
}
