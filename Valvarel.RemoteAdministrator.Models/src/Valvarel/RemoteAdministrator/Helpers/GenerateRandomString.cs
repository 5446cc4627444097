/*
 * Builds random strings from a 32-character alphabet of digits and letters without I, L, O and U,
 * or from a 54-character mix of both cases. Each character is drawn independently with
 * RandomNumberGenerator.
 */
using System.Linq;
using System.Security.Cryptography;

namespace Valvarel.RemoteAdministrator.Helpers;

public class GenerateRandomString
{
    private const string charsUpper = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const string charsLower = "0123456789abcdefghjkmnpqrstvwxyz";
    private const string charsBoth = "0123456789ABCDEFGHJKMNPQRSTVWXYZabcdefghjkmnpqrstvwxyz";

    public static string Generate(int length = 6, bool isOnlyUpper = false, bool isBoth = false)
    {
        // isBoth takes precedence over isOnlyUpper. GenerateToken uses the mixed alphabet at 32
        // characters.
        var cars = isBoth ? charsBoth : isOnlyUpper ? charsUpper : charsLower;
        return new string(Enumerable.Repeat(cars, length)
          .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
    }

    public static string GenerateToken(int length = 32)
    {
        return Generate(length, false, true);
    }
}
