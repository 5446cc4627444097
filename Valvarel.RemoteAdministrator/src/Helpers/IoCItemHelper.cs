using Microsoft.AspNetCore.Mvc;
using NPOI.XSSF.UserModel;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// Writes IoC list entries as an Excel workbook into the exports folder, where the IoC list's download action
    /// serves it by name.
    /// </summary>
    public static class IoCItemHelper
    {
        private static readonly string[] Columns = ["IoCType", "Fingerprint", "Size", "Url", "FilePath", "Process", "Description"];

        /// <summary>
        /// One header row, then one row per entry; with <paramref name="isTemplate"/> only the header row (a template
        /// to fill in). Answers 200 with the file name.
        /// </summary>
        public static IActionResult CreateExcelByData(List<IoCItemDto> data, bool isTemplate = false)
        {
            using var workbook = new XSSFWorkbook();
            var sheet = workbook.CreateSheet("IoC");
            var header = sheet.CreateRow(0);
            for (var i = 0; i < Columns.Length; i++)
            {
                header.CreateCell(i).SetCellValue(Columns[i]);
            }

            if (!isTemplate && data != null)
            {
                var rowIndex = 1;
                foreach (var item in data)
                {
                    var row = sheet.CreateRow(rowIndex++);
                    row.CreateCell(0).SetCellValue(item.IoCType.ToString());
                    row.CreateCell(1).SetCellValue(item.Fingerprint);
                    row.CreateCell(2).SetCellValue(item.Size);
                    row.CreateCell(3).SetCellValue(item.Url);
                    row.CreateCell(4).SetCellValue(item.FilePath);
                    row.CreateCell(5).SetCellValue(item.Process);
                    row.CreateCell(6).SetCellValue(item.Description);
                }
            }

            var folder = ValvarelWebHost.GetExportsPathUnderAppData();
            Directory.CreateDirectory(folder);
            var fileName = "Export_IoC-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".xlsx";
            using (var stream = new FileStream(Path.Combine(folder, fileName), FileMode.Create, FileAccess.Write))
            {
                workbook.Write(stream);
            }

            return new OkObjectResult(new { fileName });
        }
    }
}
