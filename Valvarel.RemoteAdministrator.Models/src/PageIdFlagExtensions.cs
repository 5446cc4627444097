/*
 * Bitwise tests for PageId flags. HasAll needs every bit of the argument set; HasAny needs at
 * least one.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public static class PageIdFlagExtensions
    {
        public static bool HasAll(this PageId self, PageId pageId)
        {
            return (self & pageId) == pageId;
        }

        public static bool HasAny(this PageId self, PageId pageId)
        {
            return (self & pageId) != 0;
        }
    }
}
