/*
 * Checks whether the local UTC clock is more than five minutes away from a reference time. It
 * first asks an NTP server over UDP, and if that throws, it asks the update server's HTTP endpoint
 * for the time in ticks. Any failure in the HTTP path gives DateTime.MinValue, and that value
 * counts as out of range.
 */
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Common.Core;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class TimeHelper
    {
        /// <summary>
        /// Returns true when the clock is out of range and false when it is within five minutes
        /// either way. For example, a reference 3 minutes ahead of now returns false, and one 6
        /// minutes ahead returns true.
        /// </summary>
        public static async Task<bool> CheckUtcTime()
        {
            var referenceTime = DateTime.MinValue;
            try
            {
                referenceTime = GetNetworkTimeFromNtpServer();
            }
            catch (Exception ex)
            {
                ex.GetExceptionMessage(Language.English);
                referenceTime = await GetNetworkTimeFromUpdateServer();
            }
            
            // If both sources fail, referenceTime stays DateTime.MinValue, which lies outside the
            // window, so the check reports true.
            var now = DateTime.UtcNow;
            if (now.AddMinutes(+5) > referenceTime && referenceTime > now.AddMinutes(-5))
            {
                return false;
            }
            return true;
        }

        private static async Task<DateTime> GetNetworkTimeFromUpdateServer()
        {
            var now = DateTime.MinValue;

            var handler = new HttpClientHandler();

            using (var httpClient = new HttpClient(handler))
            {
                try
                {
                    var url = ValvarelWebHost.GetUpdateUrl() + "/api/Settings/v1/GetCurrentTimeInTicks";
                    var httpResponse = await httpClient.GetAsync(url);
                    
                    // The handler is disposed once the response headers arrive, before the body is
                    // read.
                    handler.Dispose();

                    if (httpResponse.IsSuccessStatusCode)
                    {
                        var response = await httpResponse.Content.ReadAsStringAsync();
                        // The body must be a plain Int64 tick count. A body that does not parse
                        // throws here, and the catch then returns DateTime.MinValue.
                        var utcNowTicks = Int64.Parse(response);
                        now = new DateTime(utcNowTicks, DateTimeKind.Utc);
                    }
                }
                catch (Exception ex)
                {
                    handler.Dispose();
                    ex.GetExceptionMessage(Language.English);
                }
            }
                

            return now;
        }

        /// <summary>
        /// Get Utc Time from Network Time Protocol (NTP) servers
        /// </summary>
        /// <returns>DateTime</returns>
        public static DateTime GetNetworkTimeFromNtpServer()
        {
            // Sends a 48-byte NTP request and reads the reply into the same buffer. Bytes 40–47 of
            // the reply hold the transmit timestamp: big-endian seconds since 1900, then a 32-bit
            // fraction of a second.
            byte[] ntpData = new byte[48];
            ntpData[0] = 0x1B;

            IPAddress[] addresses = Dns.GetHostEntry("time.windows.com").AddressList;
            IPEndPoint ipEndPoint = new IPEndPoint(addresses[0], 123);

            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Connect(ipEndPoint);
                // The receive timeout is 3 seconds, and a reply that takes longer throws to
                // CheckUtcTime.
                socket.ReceiveTimeout = 3000;
                socket.Send(ntpData);
                socket.Receive(ntpData);
                socket.Close();
            }

            ulong intPart = BitConverter.ToUInt32(ntpData, 40);
            ulong fractPart = BitConverter.ToUInt32(ntpData, 44);

            intPart = SwapEndianness(intPart);
            fractPart = SwapEndianness(fractPart);

            // The fraction is scaled to milliseconds. For example, 0x80000000 * 1000 / 2^32 = 500
            // ms. The ulong math keeps intPart * 1000 from overflowing.
            var milliseconds = (intPart * 1000) + (fractPart * 1000 / 0x100000000L);
            var networkDateTime = (new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddMilliseconds((long)milliseconds);

            return networkDateTime;
        }

        private static uint SwapEndianness(ulong x)
        {
            // Reverses the byte order of the low 32 bits. For example, 0x11223344 becomes
            // 0x44332211.
            return (uint)(((x & 0x000000ff) << 24) +
                           ((x & 0x0000ff00) << 8) +
                           ((x & 0x00ff0000) >> 8) +
                           ((x & 0xff000000) >> 24));
        }
    }
}
