// Replacement for the SyslogNet.Client library, which no registry serves here. It holds only the
// members that SyslogHelper calls, under the namespaces it imports: a syslog message, RFC 5424 and
// RFC 3164 serializers (and the local one), and UDP, TLS-over-TCP and local (/dev/log) senders
// that really send.
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Valvarel.RemoteAdministrator.Models;

namespace SyslogNet.Client
{
    /// <summary>
    /// Syslog facilities (RFC 5424 section 6.2.1), numbered as on the wire.
    /// </summary>
    public enum Facility
    {
        UserLevelMessages = 1,
    }

    /// <summary>
    /// One message: header fields and text. The severity uses the console's SeverityType, whose
    /// values 0-7 are the syslog severities.
    /// </summary>
    public class SyslogMessage
    {
        public SyslogMessage(DateTimeOffset? dateTimeOffset, Facility facility, SeverityType severity, string hostName,
            string appName, string procId, string msgId, string message)
        {
            DateTimeOffset = dateTimeOffset;
            Facility = facility;
            Severity = severity;
            HostName = hostName;
            AppName = appName;
            ProcId = procId;
            MsgId = msgId;
            Message = message;
        }

        public DateTimeOffset? DateTimeOffset { get; }
        public Facility Facility { get; }
        public SeverityType Severity { get; }
        public string HostName { get; }
        public string AppName { get; }
        public string ProcId { get; }
        public string MsgId { get; }
        public string Message { get; }
    }
}

namespace SyslogNet.Client.Serialization
{
    public interface ISyslogMessageSerializer
    {
        byte[] Serialize(SyslogMessage message);
    }

    internal static class SyslogPriority
    {
        /// <summary>
        /// PRI = facility * 8 + severity; only the eight syslog severities can be framed.
        /// </summary>
        public static int Of(SyslogMessage message)
        {
            var severity = (int)message.Severity;
            if (severity < 0 || severity > 7)
            {
                throw new ArgumentOutOfRangeException(nameof(message), message.Severity, "A syslog severity is 0-7");
            }
            return (int)message.Facility * 8 + severity;
        }

        /// <summary>
        /// A header field: printable US-ASCII without spaces, cut to maxLength; "-" when empty.
        /// </summary>
        public static string Field(string value, int maxLength)
        {
            var printable = new string((value ?? string.Empty).Where(c => c >= 33 && c <= 126).ToArray());
            if (printable.Length > maxLength)
            {
                printable = printable.Substring(0, maxLength);
            }
            return printable.Length == 0 ? "-" : printable;
        }
    }

    /// <summary>
    /// RFC 5424: "&lt;PRI&gt;1 TIMESTAMP HOSTNAME APP-NAME PROCID MSGID - BOM MSG", the message as UTF-8.
    /// </summary>
    public class SyslogRfc5424MessageSerializer : ISyslogMessageSerializer
    {
        public byte[] Serialize(SyslogMessage message)
        {
            var timestamp = message.DateTimeOffset?.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffffzzz", CultureInfo.InvariantCulture) ?? "-";
            var header = string.Join(" ",
                $"<{SyslogPriority.Of(message)}>1",
                timestamp,
                SyslogPriority.Field(message.HostName, 255),
                SyslogPriority.Field(message.AppName, 48),
                SyslogPriority.Field(message.ProcId, 128),
                SyslogPriority.Field(message.MsgId, 32),
                "-");

            var bytes = new List<byte>(Encoding.ASCII.GetBytes(header + " "));
            bytes.AddRange(Encoding.UTF8.GetPreamble());
            bytes.AddRange(Encoding.UTF8.GetBytes(message.Message ?? string.Empty));
            return bytes.ToArray();
        }
    }

    /// <summary>
    /// RFC 3164: "&lt;PRI&gt;Mmm dd hh:mm:ss HOSTNAME TAG: MSG".
    /// </summary>
    public class SyslogRfc3164MessageSerializer : ISyslogMessageSerializer
    {
        public byte[] Serialize(SyslogMessage message)
        {
            var time = (message.DateTimeOffset ?? System.DateTimeOffset.Now).LocalDateTime;
            var timestamp = time.ToString("MMM", CultureInfo.InvariantCulture) + " " + time.Day.ToString().PadLeft(2) + " " + time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            var line = $"<{SyslogPriority.Of(message)}>{timestamp} {SyslogPriority.Field(message.HostName, 255)} {SyslogPriority.Field(message.AppName, 32)}: {message.Message}";
            return Encoding.UTF8.GetBytes(line);
        }
    }

    /// <summary>
    /// For the local syslog daemon: "&lt;PRI&gt;TAG: MSG"; the daemon adds time and host.
    /// </summary>
    public class SyslogLocalMessageSerializer : ISyslogMessageSerializer
    {
        public byte[] Serialize(SyslogMessage message)
        {
            return Encoding.UTF8.GetBytes($"<{SyslogPriority.Of(message)}>{SyslogPriority.Field(message.AppName, 32)}: {message.Message}");
        }
    }
}

namespace SyslogNet.Client.Transport
{
    using SyslogNet.Client.Serialization;

    public interface ISyslogMessageSender : IDisposable
    {
        void Send(SyslogMessage message, ISyslogMessageSerializer serializer);
    }

    /// <summary>
    /// One datagram per message.
    /// </summary>
    public class SyslogUdpSender : ISyslogMessageSender
    {
        private readonly string _hostname;
        private readonly int _port;
        private readonly UdpClient _udpClient = new UdpClient();

        public SyslogUdpSender(string hostname, int port)
        {
            _hostname = hostname;
            _port = port;
        }

        public void Send(SyslogMessage message, ISyslogMessageSerializer serializer)
        {
            var datagram = serializer.Serialize(message);
            _udpClient.Send(datagram, datagram.Length, _hostname, _port);
        }

        public void Dispose() => _udpClient.Dispose();
    }

    /// <summary>
    /// How messages are delimited on a stream (RFC 6587): a length prefix, or a trailing newline.
    /// </summary>
    public enum MessageTransfer
    {
        OctetCounting = 0,
        NonTransparentFraming = 1,
    }

    /// <summary>
    /// Syslog over TCP: each Send opens a connection, writes the framed message and closes it.
    /// </summary>
    public class SyslogTcpSender : ISyslogMessageSender
    {
        private readonly string _hostname;
        private readonly int _port;

        public SyslogTcpSender(string hostname, int port)
        {
            _hostname = hostname;
            _port = port;
        }

        public MessageTransfer MessageTransfer { get; set; } = MessageTransfer.OctetCounting;

        public void Send(SyslogMessage message, ISyslogMessageSerializer serializer)
        {
            var payload = serializer.Serialize(message);
            var frame = MessageTransfer == MessageTransfer.OctetCounting
                ? Encoding.ASCII.GetBytes(payload.Length + " ").Concat(payload).ToArray()
                : payload.Append((byte)'\n').ToArray();

            using var tcpClient = new TcpClient();
            tcpClient.Connect(_hostname, _port);
            using var stream = OpenStream(tcpClient.GetStream(), _hostname);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        protected virtual Stream OpenStream(NetworkStream networkStream, string hostname) => networkStream;

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Syslog over TLS (RFC 5425): the server's certificate is checked against the host name;
    /// timeout is in milliseconds, -1 for none.
    /// </summary>
    public class SyslogEncryptedTcpSender : SyslogTcpSender
    {
        private readonly int _timeout;
        private readonly bool _checkCertificateRevocation;

        public SyslogEncryptedTcpSender(string hostname, int port, int timeout = -1, bool checkCertificateRevocation = false)
            : base(hostname, port)
        {
            _timeout = timeout;
            _checkCertificateRevocation = checkCertificateRevocation;
        }

        protected override Stream OpenStream(NetworkStream networkStream, string hostname)
        {
            networkStream.ReadTimeout = _timeout;
            networkStream.WriteTimeout = _timeout;
            var sslStream = new SslStream(networkStream, false);
            sslStream.AuthenticateAsClient(hostname, null, _checkCertificateRevocation);
            return sslStream;
        }
    }

    /// <summary>
    /// The local syslog daemon through its datagram socket /dev/log.
    /// </summary>
    public class SyslogLocalSender : ISyslogMessageSender
    {
        public void Send(SyslogMessage message, ISyslogMessageSerializer serializer)
        {
            var datagram = serializer.Serialize(message);
            using var socket = new Socket(AddressFamily.Unix, SocketType.Dgram, System.Net.Sockets.ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint("/dev/log"));
            socket.Send(datagram);
        }

        public void Dispose()
        {
        }
    }
}
