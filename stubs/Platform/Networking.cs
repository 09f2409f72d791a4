// Stand-in for the Windows Runtime networking types (Windows.Networking, .Sockets, .Proximity)
// that TelviDex calls: a StreamSocket over System.Net.Sockets, and the Bluetooth radio played by
// the paired-devices list in the TELVIDEX_PAIRED environment variable. Not the real platform.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            if (string.IsNullOrWhiteSpace(hostName))
            {
                throw new ArgumentException("The host name is empty.", nameof(hostName));
            }
            RawName = hostName;
        }

        public string RawName { get; }
        public string DisplayName => RawName;
        public string CanonicalName => RawName;
    }

    /// <summary>
    /// The paired Bluetooth devices: TELVIDEX_PAIRED holds "name,address,host:port" entries joined
    /// by ';', where host:port is the loopback address at which a printer stand-in plays the device.
    /// </summary>
    internal sealed class PairedDevice
    {
        public string Name;
        public string Address;
        public string Endpoint;

        public static List<PairedDevice> All()
        {
            string setting = Environment.GetEnvironmentVariable("TELVIDEX_PAIRED") ?? "";
            return setting.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(entry => entry.Split(',', StringSplitOptions.TrimEntries))
                .Where(fields => fields.Length == 3)
                .Select(fields => new PairedDevice { Name = fields[0], Address = fields[1], Endpoint = fields[2] })
                .ToList();
        }

        public static bool IsBluetoothAddress(string name)
        {
            return Regex.IsMatch(name, "^([0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}$");
        }
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocketControl
    {
        public bool NoDelay { get; set; }
    }

    public sealed class StreamSocket : IDisposable
    {
        private TcpClient _client;
        private SocketStream _stream;

        public StreamSocketControl Control { get; } = new StreamSocketControl();
        public IInputStream InputStream => _stream;
        public IOutputStream OutputStream => _stream;

        /// <summary>
        /// A Bluetooth address connects to the endpoint its paired-list entry names; an address that
        /// is not paired fails as an unknown host. Any other name is a TCP host and the service its port.
        /// </summary>
        public async Task ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            string host = remoteHostName.RawName;
            string port = remoteServiceName;
            try
            {
                // Unlike the platform, which reaches a Bluetooth device over RFCOMM, this stub
                // maps the address to the TCP endpoint of its TELVIDEX_PAIRED entry and ignores
                // remoteServiceName.
                if (PairedDevice.IsBluetoothAddress(host))
                {
                    PairedDevice device = PairedDevice.All().FirstOrDefault(d => string.Equals(d.Address, host, StringComparison.OrdinalIgnoreCase));
                    if (device == null)
                    {
                        throw new SocketException((int)System.Net.Sockets.SocketError.HostNotFound);
                    }
                    int colon = device.Endpoint.LastIndexOf(':');
                    host = device.Endpoint.Substring(0, colon);
                    port = device.Endpoint.Substring(colon + 1);
                }
                _client = new TcpClient { NoDelay = Control.NoDelay };
                // The service name must be a port number here; a named service such as "http",
                // which the platform resolves, throws a FormatException that is not turned into a
                // socket error.
                await _client.ConnectAsync(host, int.Parse(port));
                _stream = new SocketStream(_client.GetStream());
            }
            catch (SocketException e)
            {
                throw SocketError.ToException(e);
            }
        }

        public void Dispose()
        {
            _client?.Dispose();
        }
    }

    public enum SocketErrorStatus
    {
        Unknown = 0,
        OperationAborted = 1,
        ConnectionTimedOut = 3,
        HostNotFound = 6,
        ConnectionRefused = 12,
        NetworkIsUnreachable = 13,
        UnreachableHost = 14,
        SoftwareCausedConnectionAbort = 17,
        ConnectionResetByPeer = 18,
    }

    /// <summary>
    /// Socket failures surface as exceptions whose HResult is the WinSock code as 0x8007xxxx;
    /// GetStatus reads it back, and any other HResult is Unknown.
    /// </summary>
    public static class SocketError
    {
        private static readonly Dictionary<System.Net.Sockets.SocketError, SocketErrorStatus> Statuses = new Dictionary<System.Net.Sockets.SocketError, SocketErrorStatus>
        {
            { System.Net.Sockets.SocketError.OperationAborted, SocketErrorStatus.OperationAborted },
            { System.Net.Sockets.SocketError.TimedOut, SocketErrorStatus.ConnectionTimedOut },
            { System.Net.Sockets.SocketError.HostNotFound, SocketErrorStatus.HostNotFound },
            { System.Net.Sockets.SocketError.ConnectionRefused, SocketErrorStatus.ConnectionRefused },
            { System.Net.Sockets.SocketError.NetworkUnreachable, SocketErrorStatus.NetworkIsUnreachable },
            { System.Net.Sockets.SocketError.HostUnreachable, SocketErrorStatus.UnreachableHost },
            { System.Net.Sockets.SocketError.ConnectionAborted, SocketErrorStatus.SoftwareCausedConnectionAbort },
            { System.Net.Sockets.SocketError.ConnectionReset, SocketErrorStatus.ConnectionResetByPeer },
        };

        /// <summary>
        /// Only the eight WinSock errors in Statuses are mapped, and any other error gives Unknown
        /// here, where the platform maps many more. For example, ConnectionRefused, WinSock 10061
        /// (0x274D), arrives as HResult 0x8007274D and comes back as ConnectionRefused.
        /// </summary>
        public static SocketErrorStatus GetStatus(int hresult)
        {
            if ((hresult & 0xFFFF0000) != 0x80070000)
            {
                return SocketErrorStatus.Unknown;
            }
            return Statuses.TryGetValue((System.Net.Sockets.SocketError)(hresult & 0xFFFF), out SocketErrorStatus status) ? status : SocketErrorStatus.Unknown;
        }

        internal static Exception ToException(SocketException e)
        {
            return new Exception(e.Message, e) { HResult = unchecked((int)0x80070000) | ((int)e.SocketErrorCode & 0xFFFF) };
        }
    }
}

namespace Windows.Networking.Proximity
{
    public sealed class PeerInformation
    {
        internal PeerInformation(string displayName, HostName hostName, string serviceName)
        {
            DisplayName = displayName;
            HostName = hostName;
            ServiceName = serviceName;
        }

        public string DisplayName { get; }
        public HostName HostName { get; }
        public string ServiceName { get; }
    }

    public static class PeerFinder
    {
        public static IDictionary<string, string> AlternateIdentities { get; } = new Dictionary<string, string>();

        /// <summary>
        /// With the "Bluetooth:Paired" identity set, the paired devices, each on RFCOMM service "1";
        /// without it there are no peers running the same app here.
        /// </summary>
        public static Task<IReadOnlyList<PeerInformation>> FindAllPeersAsync()
        {
            IReadOnlyList<PeerInformation> peers = !AlternateIdentities.ContainsKey("Bluetooth:Paired")
                ? new List<PeerInformation>()
                : PairedDevice.All().Select(d => new PeerInformation(d.Name, new HostName(d.Address), "1")).ToList();
            return Task.FromResult(peers);
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        internal DeviceInformation(string name, string id)
        {
            Name = name;
            Id = id;
        }

        public string Name { get; }
        public string Id { get; }

        public static Task<DeviceInformationCollection> FindAllAsync()
        {
            // Unlike the platform, which lists every device interface, this gives only the
            // TELVIDEX_PAIRED entries, with the Bluetooth address as Id.
            return Task.FromResult(new DeviceInformationCollection(Windows.Networking.PairedDevice.All().Select(d => new DeviceInformation(d.Name, d.Address)).ToList()));
        }
    }

    public sealed class DeviceInformationCollection : System.Collections.ObjectModel.ReadOnlyCollection<DeviceInformation>
    {
        internal DeviceInformationCollection(IList<DeviceInformation> devices) : base(devices)
        {
        }
    }
}
