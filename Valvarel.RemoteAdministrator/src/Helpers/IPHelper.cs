/*
 * Finds the machine's own IPv4 address, checks client addresses against local, permitted and
 * blocked lists, converts addresses to numbers, and runs two database maintenance jobs. IsLocalIp
 * relies on GetLocalIpAddress, which tries Ethernet and then wireless interfaces through
 * GetLocalIPv4. The two numeric overloads share GetInt, and unparsable text is first mapped to
 * IPAddress.None. SetHostIpAddress and UnBlockIPAddress each build their own context options from
 * the host's connection string and hand failures to GetExceptionMessage instead of throwing.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.EntityFrameworkCore;
using SystemNetworkInfo = System.Net.NetworkInformation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class IPHelper
    {
        /// <summary>
        /// Returns an empty string when no Ethernet or wireless interface that is up and has a
        /// gateway carries an IPv4 address.
        /// </summary>
        public static string GetLocalIpAddress()
        {
            var ipv4 = GetLocalIPv4(SystemNetworkInfo.NetworkInterfaceType.Ethernet);
            if (string.IsNullOrEmpty(ipv4))
                ipv4 = GetLocalIPv4(SystemNetworkInfo.NetworkInterfaceType.Wireless80211);

            return ipv4;
        }

        private static string GetLocalIPv4(SystemNetworkInfo.NetworkInterfaceType type)
        {
            string output = string.Empty;

            foreach (var item in SystemNetworkInfo.NetworkInterface.GetAllNetworkInterfaces())
            {
                // An interface counts only if it is up and lists at least one gateway address.
                if (item.NetworkInterfaceType == type && item.OperationalStatus == SystemNetworkInfo.OperationalStatus.Up)
                {
                    var ipProp = item.GetIPProperties();
                    if (ipProp.GatewayAddresses.FirstOrDefault() != null)
                    {
                        foreach (var ip in ipProp.UnicastAddresses)
                        {
                            // output is overwritten on each match, so with several qualifying
                            // interfaces or addresses the last IPv4 one enumerated wins.
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                output = ip.Address.ToString();
                        }
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Matching is exact string equality; when no local address is found, GetLocalIpAddress
        /// returns an empty string, so an empty ipAddress also matches.
        /// </summary>
        public static bool IsLocalIp(string ipAddress)
        {
            return ipAddress.Equals(GetLocalIpAddress()) || ipAddress.Equals("0.0.0.1") || ipAddress.Equals("::1") || ipAddress.Equals("127.0.0.1");
        }

        public static bool IsIpAddressPermitted(List<string> ipAddresses, string remoteIpAddress)
        {
            foreach (var ipAddressItem in ipAddresses)
            {
                if (!String.IsNullOrEmpty(ipAddressItem))
                {
                    List<string> ipAddressList = ipAddressItem.Split(";").ToList();
                    foreach (var ip in ipAddressList)
                    {
                        if (remoteIpAddress.Equals(ip))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public static bool IsIpAddressBlocked(List<string> ipAddresses, string remoteIpAddress)
        {
            // Unlike IsIpAddressPermitted, entries are not split, so each must be exactly one
            // address.
            return ipAddresses.Contains(remoteIpAddress);
        }

        public static IPAddress GetIpAddress(string address)
        {
            if (IPAddress.TryParse(address, out IPAddress ipAddress))
            {
                return ipAddress;
            }

            return IPAddress.None;
        }

        public static long? GetIntFromIpAddress(string address)
        {
            var ipAddress = GetIpAddress(address);
            return GetInt(ipAddress);
        }

        public static long? GetIntFromIpAddress(IPAddress ipAddress)
        {
            return GetInt(ipAddress);
        }

        private static long? GetInt(IPAddress ipAddress)
        {
            return BitConverter.ToUInt32(ipAddress.GetAddressBytes().Reverse().ToArray());
        }

        public async static Task SetHostIpAddress()
        {
            try
            {
                var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
                optionsBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());

                // Each pass takes up to 1000 devices with an empty OldHostAddress and a positive
                // HostAddress, fills OldHostAddress and saves; saved rows drop out of the filter,
                // so the loop ends once a query returns none.
                while (true)
                {
                    // A fresh context per batch keeps tracked entities from piling up across
                    // passes.
                    using (ValvarelDbContext dbContext = new ValvarelDbContext(optionsBuilder.Options, null))
                    {
                        var devices = await dbContext.Devices.Where(x => string.IsNullOrEmpty(x.OldHostAddress) && x.HostAddress != null && x.HostAddress > 0).Take(1000).ToListAsync();
                        if (devices.Count != 0)
                        {
                            foreach (var deviceItem in devices)
                            {
                                deviceItem.OldHostAddress = new IPAddress((long)deviceItem.HostAddress).ReverseIp();
                            }
                            await dbContext.SaveChangesAsync();
                        }
                        else
                        {
                            break;
                        }
                    }
                    // Thread.Sleep blocks the calling thread for half a second between batches
                    // rather than yielding it.
                    Thread.Sleep(500);
                }
            }
            catch (Exception exc)
            {
                // Any failure ends the whole backfill; the exception goes to GetExceptionMessage
                // and is not rethrown.
                exc.GetExceptionMessage(Language.Turkish);
            }
        }

        public async static Task UnBlockIPAddress()
        {
            var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());

            using (ValvarelDbContext dbContext = new ValvarelDbContext(optionsBuilder.Options, null))
            {
                try
                {
                    // Entries blocked more than 12 hours before the current UTC time are removed,
                    // so BlockTime must be stored in UTC; e.g. at 14:00 UTC anything blocked
                    // before 02:00 UTC is removed.
                    var blockedIpAddress = dbContext.BlockedIpAddresses.Where(x => x.BlockTime < DateTime.UtcNow.AddHours(-12));
                    dbContext.BlockedIpAddresses.RemoveRange(blockedIpAddress);
                    await dbContext.SaveChangesAsync();
                }
                catch (Exception exc)
                {
                    // Errors are passed to GetExceptionMessage and swallowed, so the caller sees a
                    // completed task.
                    exc.GetExceptionMessage(Language.Turkish);
                }
            }
        }
    }
}
