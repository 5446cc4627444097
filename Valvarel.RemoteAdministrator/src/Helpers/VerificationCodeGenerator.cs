using System.Security.Cryptography;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// The six-digit code that the verification and sign-in mails carry.
    /// </summary>
    public static class VerificationCodeGenerator
    {
        public static string GenerateCode() => RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
    }
}
