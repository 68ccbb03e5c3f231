using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// How the next search is broadcast: how many times, to which port and address.
    /// </summary>
    public class EthernetSearchParams
    {
        public int Retries { get; set; }
        public int PortNumber { get; set; }
        public IPAddress Address { get; set; }
    }

    /// <summary>
    /// A unit that answered a search: its type, MAC address and command endpoint.
    /// </summary>
    public class FoundEthernetDevice
    {
        public FoundEthernetDevice(DeviceType type, PhysicalAddress mac, IPEndPoint endPoint)
        {
            this.Type = type;
            this.Mac = mac;
            this.EndPoint = endPoint;
        }

        public DeviceType Type { get; private set; }
        public PhysicalAddress Mac { get; private set; }
        public IPEndPoint EndPoint { get; private set; }
    }

    /// <summary>
    /// Finds units over UDP: a FIND datagram is broadcast to the discovery port, and each unit
    /// answers "TYPE MAC" from its command endpoint.
    /// </summary>
    public class EthernetDeviceFinder
    {
        public const int DiscoveryPort = 30303;

        /// <summary>
        /// How long a search waits for more answers after the last one, in ms.
        /// </summary>
        private const int AnswerWait = 300;

        private readonly IPAddress _hostIP;
        private readonly bool _keepOpen;
        private readonly EthernetSearchParams _params;
        private UdpMultiClient _client;
        private List<FoundEthernetDevice> _found = new List<FoundEthernetDevice>();

        public EthernetDeviceFinder(EthernetNetworkInfo info)
            : this(info.Address, false)
        {
            _params.Address = info.Broadcasts.FirstOrDefault() ?? IPAddress.Broadcast;
        }

        /// <summary>
        /// With keepOpen the finder's socket stays open for the comms CreateComm makes on it; it
        /// is closed through Finder.
        /// </summary>
        public EthernetDeviceFinder(IPAddress hostIP, bool keepOpen)
        {
            _hostIP = hostIP;
            _keepOpen = keepOpen;
            _params = new EthernetSearchParams()
            {
                Retries = 3,
                PortNumber = DiscoveryPort,
                Address = EthernetNetworkInfo.GetLocalIPAddresses().Where((i) => i.Address.Equals(hostIP))
                                             .SelectMany((i) => i.Broadcasts).FirstOrDefault() ?? IPAddress.Broadcast
            };
        }

        public IDisposable Finder
        {
            get { return _client; }
        }

        /// <summary>
        /// Broadcasts the search with the finder's parameters, off the caller's thread, and gives
        /// those parameters once the answers are in.
        /// </summary>
        public async Task<EthernetSearchParams> FindDevicesAsync()
        {
            _found = await Task.Run(() => this.SearchAsync());
            return _params;
        }

        /// <summary>
        /// A comm for each unit the last FindDevicesAsync found, each on a socket of its own.
        /// </summary>
        public IEnumerable<DeviceComm> Devices
        {
            get
            {
                return _found.Select((d) => this.CreateComm(d, false, false, false) as DeviceComm).Where((c) => c != null).ToList();
            }
        }

        public async Task StartAsync()
        {
            this.Open();
            await this.BroadcastAsync();
        }

        /// <summary>
        /// The next answer from a unit of the given type, or null when none comes within timeout
        /// ms.
        /// </summary>
        public async Task<FoundEthernetDevice> GetDeviceAsync(DeviceType type, CancellationToken token, int timeout)
        {
            FoundEthernetDevice device;
            do
            {
                device = await this.NextAnswerAsync(timeout, token);
            }
            while (device != null && device.Type != type);
            return device;
        }

        /// <summary>
        /// A comm for a found unit. With shareClient its stream uses the finder's socket, else a
        /// socket of its own; connect opens it, and discardInput then drops what is waiting.
        /// </summary>
        public IEthernetDeviceComm CreateComm(FoundEthernetDevice device, bool shareClient, bool connect, bool discardInput)
        {
            var client = shareClient ? _client : new UdpMultiClient(_hostIP);
            var stream = new UdpMultiClientLineStream(client, device.EndPoint, device.Mac, !shareClient);
            if (connect)
            {
                stream.ConnectAsync().GetAwaiter().GetResult();
                if (discardInput)
                {
                    stream.DiscardInBufferAsync().GetAwaiter().GetResult();
                }
            }
            return CreateComm(stream, device.Type) as IEthernetDeviceComm;
        }

        /// <summary>
        /// The comm class for a unit type on a UDP stream; null for an unknown type.
        /// </summary>
        private static DeviceComm CreateComm(UdpMultiClientLineStream stream, DeviceType type)
        {
            switch (type)
            {
                case DeviceType.Scanner:
                    return new EthernetScannerComm(stream, type);
                case DeviceType.Transducer:
                    return new EthernetTransducerComm(stream, type);
                case DeviceType.KDaq:
                case DeviceType.Kips:
                    return new EthernetDaqComm(stream, type);
                case DeviceType.Unknown:
                    return null;
                default:
                    return new UdpBootComm(stream, 0, type, BootComm.GetAppType(type));
            }
        }

        private void Open()
        {
            if (_client == null || _client.IsDisposed)
            {
                _client = new UdpMultiClient(_hostIP);
            }
        }

        private async Task BroadcastAsync()
        {
            var find = Encoding.ASCII.GetBytes("FIND\r\n");
            await _client.SendAsync(find, 0, find.Length, new IPEndPoint(_params.Address, _params.PortNumber));
        }

        private async Task<List<FoundEthernetDevice>> SearchAsync()
        {
            var found = new List<FoundEthernetDevice>();
            this.Open();
            try
            {
                for (var i = 0; i < Math.Max(1, _params.Retries); ++i)
                {
                    await this.BroadcastAsync();
                    FoundEthernetDevice device;
                    while ((device = await this.NextAnswerAsync(AnswerWait, CancellationToken.None)) != null)
                    {
                        if (!found.Any((d) => d.Mac.Equals(device.Mac)))
                        {
                            found.Add(device);
                        }
                    }
                }
            }
            finally
            {
                if (!_keepOpen)
                {
                    _client.Dispose();
                }
            }
            return found;
        }

        /// <summary>
        /// The next well-formed answer, or null when none comes within timeout ms.
        /// </summary>
        private async Task<FoundEthernetDevice> NextAnswerAsync(int timeout, CancellationToken token)
        {
            while (true)
            {
                try
                {
                    var device = ParseAnswer(await _client.ReceiveUnclaimedAsync(timeout, token));
                    if (device != null)
                    {
                        return device;
                    }
                }
                catch (TimeoutException)
                {
                    return null;
                }
            }
        }

        private static FoundEthernetDevice ParseAnswer(System.Net.Sockets.UdpReceiveResult answer)
        {
            var parts = Encoding.ASCII.GetString(answer.Buffer).Trim().Split(' ');
            DeviceType type;
            if (parts.Length != 2 || !Enum.TryParse(parts[0], true, out type))
            {
                return null;
            }
            try
            {
                return new FoundEthernetDevice(type, Protocol.ParseMac(parts[1]), answer.RemoteEndPoint);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
