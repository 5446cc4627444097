namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// Keys of the server task entries that carry a task's messages and the installer it concerns.
    /// </summary>
    public static class JsonMessageKeys
    {
        public const string ServerTaskEntrySucceed = "ServerTaskEntrySucceed";
        public const string ServerTaskEntryException = "ServerTaskEntryException";
        public const string InstallerId = "InstallerId";
    }
}
