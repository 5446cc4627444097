/*
 * Turns a byte count into text with up to two decimals and a unit, dividing by 1024 per step and
 * stopping at TB; for example, 1536 gives "1.5 KB".
 */
namespace Valvarel.RemoteAdministrator.Helpers
{
    public class ByteConverter
    {
        public static string FormatBytes(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
            int suffixIndex = 0;
            double formattedValue = bytes;

            while (suffixIndex < suffixes.Length - 1 && bytes >= 1024)
            {
                formattedValue = bytes / 1024.0;
                bytes /= 1024;
                suffixIndex++;
            }
            return $"{formattedValue:0.##} {suffixes[suffixIndex]}";
        }
    }
}
