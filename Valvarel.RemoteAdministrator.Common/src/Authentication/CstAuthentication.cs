namespace Valvarel.RemoteAdministrator.Authentication
{
    /// <summary>
    /// Class CstAuthentication
    /// </summary>
    public static class CstAuthentication
    {
        /// <summary>
        /// The authorization scheme
        /// </summary>
        public const string AuthorizationScheme = "CST";

        /// <summary>
        /// The custom header prefix
        /// </summary>
        public const string CustomHeaderPrefix = "X-Valvarel-";

        /// <summary>
        /// The custom date header
        /// </summary>
        public const string CustomDateHeader = "X-Valvarel-Date";
    }
}
