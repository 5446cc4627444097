using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// Reads an imported list file (<see cref="ImportTextDto.FileText"/>) as CSV: one entry a line, the URL in the first
    /// column and the description in the second, separated by a semicolon, comma or tab; a header line naming the
    /// columns ("Url") is skipped. The entries come back under the imported file's name.
    /// </summary>
    public static class ImportTextDtoExtensions
    {
        private static readonly char[] Separators = [';', ',', '\t'];

        public static Dictionary<string, List<UrlItemDto>> MapFromCsv(this ImportTextDto importValue)
        {
            var items = new List<UrlItemDto>();
            var lines = (importValue.FileText ?? string.Empty).ReplaceLineEndings("\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var columns = line.Split(Separators, 2);
                var url = columns[0].Trim().Trim('"');
                if (url.Equals("Url", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                items.Add(new UrlItemDto
                {
                    Url = url,
                    Description = columns.Length > 1 ? columns[1].Trim().Trim('"') : string.Empty
                });
            }

            return new Dictionary<string, List<UrlItemDto>> { [importValue.FileName ?? string.Empty] = items };
        }
    }
}
