// Stand-in for the product's native core ("Remote Core"), a Windows library that is not part of
// this code base. Both programs refuse to start unless the core is loaded; here the managed side
// is all there is, so the stand-in reports the core as loaded.
namespace Valvarel.RemoteAdministrator.Core.Managed
{
    public static class CoreLibrary
    {
        public static bool IsLoaded => true;
    }
}
