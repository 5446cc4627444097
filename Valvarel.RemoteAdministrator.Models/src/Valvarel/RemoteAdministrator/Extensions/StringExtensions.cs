/*
 * String helpers for casing, reversed IP text, tolerant enum parsing, and turning an LDAP
 * distinguished name into a dotted domain. ReverseIp undoes the low-byte-first text that
 * IPAddress(long) produces for stored host addresses.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;

namespace Valvarel.RemoteAdministrator.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Null throws ArgumentNullException and empty throws ArgumentException. Without a culture the
    /// current one is used, so under tr-TR "istanbul" becomes "İstanbul".
    /// </summary>
    public static string FirstCharToUpper(this string input, CultureInfo cultureInfo = null)
    {
        switch (input)
        {
            case null: throw new ArgumentNullException(nameof(input));
            case "": throw new ArgumentException($"{nameof(input)} cannot be empty", nameof(input));
            default:
                if (cultureInfo != null)
                    return input.First().ToString().ToUpper(cultureInfo) + input[1..];
                return input.First().ToString().ToUpper() + input[1..];
        }
    }

    public static string FirstCharToLower(this string input) =>
      input switch
      {
          null => throw new ArgumentNullException(nameof(input)),
          "" => throw new ArgumentException($"{nameof(input)} cannot be empty", nameof(input)),
          _ => input.First().ToString().ToLower() + input[1..]
      };

    /// <summary>
    /// The host name of an address stored with or without a scheme; one without is read as an http
    /// address, so "10.0.0.5:8080" gives "10.0.0.5".
    /// </summary>
    public static string HostOfAddress(this string address) =>
        new Uri(address.StartsWith("http") ? address : "http://" + address).Host;

    public static string ReverseIp(this IPAddress address)
    {
        string ipAddress = address.ToString();

        if (ipAddress.Contains("."))
        {
            string[] octets = ipAddress.Split('.');
            Array.Reverse(octets);
            ipAddress = string.Join(".", octets);
        }
        else if (ipAddress.Contains(":"))
        {
            string[] hextets = ipAddress.Split(':');
            Array.Reverse(hextets);
            ipAddress = string.Join(".", hextets);
        }

        return ipAddress;
    }

    /// <summary>
    /// Ignores case. Numeric text such as "99" parses to any number, so IsDefined sends values with
    /// no named member back to defaultValue. The catch returns defaultValue when TryParse throws,
    /// as it does when T is not an enum.
    /// </summary>
    public static T ParseEnum<T>(this string value, T defaultValue) where T : struct
    {
        try
        {
            if (!Enum.TryParse(value, true, out T result))
            {
                return defaultValue;
            }

            return Enum.IsDefined(typeof(T), result) ? result : defaultValue;
        }
        catch (Exception)
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// For "DC=corp,DC=example,DC=com", lowering the text and splitting on both separators leaves
    /// corp, example and com, which are joined as "corp.example.com". Null or empty input gives an
    /// empty string.
    /// </summary>
    public static string GetDomainNameFromDistinGuishedName(this string distinguishedName)
    {
        if (string.IsNullOrEmpty(distinguishedName))
            return string.Empty;

        string[] array = distinguishedName
            .ToLowerInvariant()
            .Split(new string[2] { "dc=", ",dc=" }, StringSplitOptions.RemoveEmptyEntries);

        return string.Join('.', array);
    }
}
