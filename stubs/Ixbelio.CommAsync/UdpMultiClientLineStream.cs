// Stand-in for the maker's communication library (Ixbelio.CommAsync): a line stream over a
// shared UDP socket. Written from its callers in this repository.
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Ixbelio.CommAsync
{
    /// <summary>
    /// Sends each line or frame as one datagram to the unit's endpoint and reads the datagrams
    /// that come back from it.
    /// </summary>
    public class UdpMultiClientLineStream : IPLineStream
    {
        private ChannelReader<byte[]> _reader;
        private bool _ownsClient;

        public UdpMultiClientLineStream(UdpMultiClient multiClient, IPEndPoint remoteEndPoint, PhysicalAddress mac, bool ownsClient)
            : base(remoteEndPoint, mac, multiClient.LocalEndPoint.Address)
        {
            this.MultiClient = multiClient;
            _ownsClient = ownsClient;
        }

        public UdpMultiClient MultiClient { get; private set; }

        public int RemotePort
        {
            get { return this.RemoteEndPoint.Port; }
        }

        public override bool IsOpen
        {
            get { return _reader != null && !this.MultiClient.IsDisposed; }
        }

        public void SetRemotePort(int port)
        {
            var open = _reader != null;
            this.Unregister();
            this.RemoteEndPoint = new IPEndPoint(this.RemoteEndPoint.Address, port);
            if (open)
            {
                _reader = this.MultiClient.Register(this.RemoteEndPoint);
            }
        }

        public override Task ConnectAsync()
        {
            if (this.MultiClient.IsDisposed)
            {
                this.MultiClient = new UdpMultiClient(this.LocalIP);
                _ownsClient = true;
            }
            _reader = this.MultiClient.Register(this.RemoteEndPoint);
            return Task.CompletedTask;
        }

        protected override async Task SendAsync(byte[] buffer, int offset, int count)
        {
            if (!this.IsOpen)
            {
                await this.ConnectAsync();
            }
            await this.MultiClient.SendAsync(buffer, offset, count, this.RemoteEndPoint);
        }

        protected override async Task<byte[]> ReceiveAsync(int timeout)
        {
            if (!this.IsOpen)
            {
                await this.ConnectAsync();
            }
            return await ChannelReading.ReadAsync(_reader, timeout);
        }

        protected override void Close()
        {
            this.Unregister();
            if (_ownsClient)
            {
                this.MultiClient.Dispose();
            }
        }

        private void Unregister()
        {
            if (_reader != null)
            {
                this.MultiClient.Unregister(this.RemoteEndPoint);
                _reader = null;
            }
        }
    }
}
