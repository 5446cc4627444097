// Stand-in for the native core's LAN discovery (NetworkEnumerator, part of the Windows core library
// that is not in this code base). It enumerates the hosts that this machine has seen on its local
// networks, read from the kernel's neighbour table (/proc/net/arp); a host's id is derived from its
// hardware address, so the same host keeps its id from one enumeration to the next.
using System.Collections;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Valvarel.RemoteAdministrator.Core.Managed
{
    public class NetworkEnumerator : IEnumerable<NetworkHost>
    {
        private const string NeighbourTable = "/proc/net/arp";

        public IEnumerator<NetworkHost> GetEnumerator()
        {
            var lines = File.Exists(NeighbourTable) ? File.ReadAllLines(NeighbourTable).Skip(1) : Enumerable.Empty<string>();
            var seen = DateTime.UtcNow;
            // Columns: IP address, HW type, Flags, HW address, Mask, Device; flag 0x2 marks a complete entry.
            var hosts = lines.Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(c => c.Length >= 4 && c[2] == "0x2" && IPAddress.TryParse(c[0], out _))
                .GroupBy(c => c[3], c => IPAddress.Parse(c[0]));
            foreach (var host in hosts)
            {
                var addresses = host.Distinct().ToArray();
                yield return new NetworkHost
                {
                    Id = new Guid(MD5.HashData(Encoding.ASCII.GetBytes(host.Key))),
                    Name = HostName(addresses[0]),
                    HostAddresses = addresses,
                    LastSeenTime = seen
                };
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private static string HostName(IPAddress address)
        {
            try
            {
                var lookup = Dns.GetHostEntryAsync(address);
                return lookup.Wait(TimeSpan.FromMilliseconds(500)) ? lookup.Result.HostName : address.ToString();
            }
            catch (Exception)
            {
                return address.ToString();
            }
        }
    }

    /// <summary>A host found on the local network.</summary>
    public class NetworkHost
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public IPAddress[] HostAddresses { get; set; }
        public DateTime LastSeenTime { get; set; }
    }
}
