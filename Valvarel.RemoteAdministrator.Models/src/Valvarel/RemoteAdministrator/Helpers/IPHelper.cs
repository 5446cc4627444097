/*
 * Finds this machine's IPv4 address and checks remote addresses against loopback, allow and block
 * lists by exact string match. It also packs IPv4 text into the same integer form that Agent and
 * AuditLog store.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Helpers;

public class IPHelper
{
    /// <summary>
    /// Tries Ethernet first and falls back to Wi-Fi only when Ethernet gives nothing. An empty
    /// string means neither had a usable address.
    /// </summary>
    public static string GetLocalIpAddress()
    {
        var result = GetLocalIPv4(NetworkInterfaceType.Ethernet);
        if (string.IsNullOrEmpty(result))
        {
            result = GetLocalIPv4(NetworkInterfaceType.Wireless80211);
        }

        return result;
    }

    /// <summary>
    /// Counts only adapters that are up and have a gateway. Output is overwritten on each match, so
    /// the last IPv4 address of the last qualifying adapter wins.
    /// </summary>
    static string GetLocalIPv4(NetworkInterfaceType type)
    {
        string output = string.Empty;
        foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (item.NetworkInterfaceType == type && item.OperationalStatus == OperationalStatus.Up)
            {
                IPInterfaceProperties adapterProperties = item.GetIPProperties();

                if (adapterProperties.GatewayAddresses.FirstOrDefault() is null)
                    continue;

                foreach (UnicastIPAddressInformation ip in adapterProperties.UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        output = ip.Address.ToString();
                }
            }
        }
        return output;
    }

    /// <summary>
    /// Enumerates the network interfaces again on every call.
    /// </summary>
    public static bool IsLocalIp(string ipAddress)
    {
        return ipAddress.Equals(GetLocalIpAddress()) || ipAddress.Equals("0.0.0.1") || ipAddress.Equals("::1") || ipAddress.Equals("127.0.0.1");
    }

    public static bool IsIpAddressPermitted(List<string> ipAddresses, string remoteIpAddress)
    {
        var permittedBlockList = ipAddresses;
        foreach (var ipList in permittedBlockList)
        {
            if (string.IsNullOrEmpty(ipList))
                continue;

            var list = ipList.Split(";").ToList();

            if (list.Any(ipAddress => remoteIpAddress.Equals(ipAddress)))
                return true;
        }
        return false;
    }

    public static bool IsIpAddressBlocked(List<string> ipAddresses, string remoteIpAddress)
    {
        return ipAddresses.Contains(remoteIpAddress);
    }

    /// <summary>
    /// Text that does not parse gives IPAddress.None, which is 255.255.255.255.
    /// </summary>
    public static IPAddress GetIpAddress(string address)
    {
        if (IPAddress.TryParse(address, out var ipAddress))
        {
            return ipAddress;
        }

        return IPAddress.None;
    }

    public static long? GetIntFromIpAddress(string address)
    {
        return GetInt(GetIpAddress(address));
    }

    public static long? GetIntFromIpAddress(IPAddress ipAddress)
    {
        return GetInt(ipAddress);
    }

    private static long? GetInt(IPAddress ipAddress)
    {
        return BitConverter.ToUInt32(ipAddress.GetAddressBytes().Reverse().ToArray(), 0);
    }
}
