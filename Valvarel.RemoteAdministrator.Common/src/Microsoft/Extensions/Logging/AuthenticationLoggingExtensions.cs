using System;

namespace Microsoft.Extensions.Logging
{
    /// <summary>
    /// Log messages of the authentication handlers.
    /// </summary>
    public static class AuthenticationLoggingExtensions
    {
        private static readonly Action<ILogger, string, Exception> _tokenValidationFailed =
            LoggerMessage.Define<string>(LogLevel.Information, new EventId(1, "TokenValidationFailed"), "Failed to validate the token of {UserName}.");
        private static readonly Action<ILogger, Exception> _tokenValidationSucceeded =
            LoggerMessage.Define(LogLevel.Debug, new EventId(2, "TokenValidationSucceeded"), "Successfully validated the token.");
        private static readonly Action<ILogger, Exception> _errorProcessingMessage =
            LoggerMessage.Define(LogLevel.Error, new EventId(3, "ErrorProcessingMessage"), "Exception occurred while processing message.");

        public static void TokenValidationFailed(this ILogger logger, string userName, Exception ex)
        {
            _tokenValidationFailed(logger, userName, ex);
        }

        public static void TokenValidationSucceeded(this ILogger logger)
        {
            _tokenValidationSucceeded(logger, null);
        }

        public static void ErrorProcessingMessage(this ILogger logger, Exception ex)
        {
            _errorProcessingMessage(logger, ex);
        }
    }
}
