/*
 * Export formats; values 1–9 are explicit, and the remaining five continue implicitly.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ReportExportType
{
    Undefined = 0,
    Pdf = 1,
    Excel = 2,
    Bak = 3,
    Csv = 4,
    Html = 5,
    Zip = 6,
    PdfLandscape = 7,
    Word = 8,
    JSON = 9,
    /// <summary>
    /// Implicit values run on from JSON = 9: Xml is 10, WithHtml 11, Popup 12, DetailedPopup 13 and
    /// the last member 14, so a member inserted here renumbers every one that follows.
    /// </summary>
    Xml,
    WithHtml,
    Popup,
    DetailedPopup,
    Chamelheon
}
