// Stand-in for the maker's communication library (Ixbelio.CommAsync): one UDP socket shared by
// several line streams. Written from its callers in this repository.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Ixbelio.CommAsync
{
    /// <summary>
    /// A UDP socket bound to a host address. Each datagram goes to the stream registered for its
    /// sender; datagrams from any other sender are kept for ReceiveUnclaimedAsync (discovery
    /// replies).
    /// </summary>
    public class UdpMultiClient : IDisposable
    {
        private readonly UdpClient _client;
        private readonly ConcurrentDictionary<IPEndPoint, Channel<byte[]>> _streams = new ConcurrentDictionary<IPEndPoint, Channel<byte[]>>();
        private readonly Channel<UdpReceiveResult> _unclaimed = Channel.CreateUnbounded<UdpReceiveResult>();

        public UdpMultiClient(IPAddress localAddress, int localPort = 0)
        {
            _client = new UdpClient(new IPEndPoint(localAddress, localPort));
            _client.EnableBroadcast = true;
            this.LocalEndPoint = (IPEndPoint)_client.Client.LocalEndPoint;
            _ = this.ReceiveLoopAsync();
        }

        public IPEndPoint LocalEndPoint { get; private set; }

        public bool IsDisposed { get; private set; }

        public Task SendAsync(byte[] buffer, int offset, int count, IPEndPoint remote)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(nameof(UdpMultiClient));
            }
            return _client.SendAsync(new ReadOnlyMemory<byte>(buffer, offset, count), remote).AsTask();
        }

        internal ChannelReader<byte[]> Register(IPEndPoint remote)
        {
            return _streams.GetOrAdd(remote, (e) => Channel.CreateUnbounded<byte[]>()).Reader;
        }

        internal void Unregister(IPEndPoint remote)
        {
            _streams.TryRemove(remote, out _);
        }

        /// <summary>
        /// The next datagram from a sender no stream is registered for; TimeoutException when none
        /// comes within timeout ms.
        /// </summary>
        public Task<UdpReceiveResult> ReceiveUnclaimedAsync(int timeout, CancellationToken token)
        {
            return ChannelReading.ReadAsync(_unclaimed.Reader, timeout, token);
        }

        private async Task ReceiveLoopAsync()
        {
            while (!this.IsDisposed)
            {
                UdpReceiveResult result;
                try
                {
                    result = await _client.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }

                Channel<byte[]> channel;
                if (_streams.TryGetValue(result.RemoteEndPoint, out channel))
                {
                    channel.Writer.TryWrite(result.Buffer);
                }
                else
                {
                    _unclaimed.Writer.TryWrite(result);
                }
            }
        }

        public void Dispose()
        {
            if (this.IsDisposed)
            {
                return;
            }
            this.IsDisposed = true;
            _client.Dispose();
        }
    }

    internal static class ChannelReading
    {
        /// <summary>
        /// Reads one item, waiting at most timeout ms (0: only what is already there).
        /// </summary>
        public static async Task<T> ReadAsync<T>(ChannelReader<T> reader, int timeout, CancellationToken token = default(CancellationToken))
        {
            T item;
            if (reader.TryRead(out item))
            {
                return item;
            }
            if (timeout > 0)
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    cts.CancelAfter(timeout);
                    try
                    {
                        while (await reader.WaitToReadAsync(cts.Token))
                        {
                            if (reader.TryRead(out item))
                            {
                                return item;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        token.ThrowIfCancellationRequested();
                    }
                }
            }
            throw new TimeoutException("No reply within " + timeout + " ms");
        }
    }
}
