// Stand-in for the hardware (Ixbelio units), for running and testing GalveLix without units: the
// units' links (UDP on loopback addresses, serial lines such as one end of a socat pty pair) and
// the discovery socket.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.DevicesAsync;

namespace DeviceSimulator
{
    /// <summary>
    /// A unit on UDP: a datagram is one line or one frame, and the reply goes back from the port
    /// it came to. The application listens on the command port, the boot loader on 65001 and
    /// 65003 of the same address; a restart opens the ports of the new mode.
    /// </summary>
    internal sealed class UdpLink : IDisposable
    {
        public const int BootPort = 65001;
        public const int ProgramPort = 65003;

        private readonly SimUnit unit;
        private readonly Dictionary<int, Socket> sockets = new Dictionary<int, Socket>();
        private bool disposed;

        public UdpLink(SimUnit unit)
        {
            this.unit = unit;
            try
            {
                this.Sync();
            }
            catch
            {
                this.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Answers a search from the port the unit takes commands on now.
        /// </summary>
        public void AnswerFind(EndPoint to)
        {
            var answer = Encoding.ASCII.GetBytes(this.unit.Type + " " + this.unit.Mac.ToNiceString() + "\r\n");
            Socket socket;
            lock (this.sockets)
            {
                this.sockets.TryGetValue(this.unit.EndPoint.Port, out socket);
            }
            try
            {
                if (!this.unit.Silent)
                {
                    socket?.SendTo(answer, to);
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            lock (this.sockets)
            {
                this.disposed = true;
                foreach (var socket in this.sockets.Values)
                {
                    socket.Dispose();
                }
                this.sockets.Clear();
            }
        }

        private void Sync()
        {
            var wanted = this.unit.IsBoot ? new[] { BootPort, ProgramPort } : new[] { this.unit.Spec.EndPoint.Port };
            lock (this.sockets)
            {
                foreach (var port in this.sockets.Keys.Except(wanted).ToList())
                {
                    this.sockets[port].Dispose();
                    this.sockets.Remove(port);
                }
                foreach (var port in wanted.Except(this.sockets.Keys).Where((p) => !this.disposed).ToList())
                {
                    var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    try
                    {
                        socket.Bind(new IPEndPoint(this.unit.Spec.EndPoint.Address, port));
                    }
                    catch
                    {
                        socket.Dispose();
                        throw;
                    }
                    this.sockets[port] = socket;
                    _ = this.ReceiveLoopAsync(socket);
                }
            }
        }

        private async Task ReceiveLoopAsync(Socket socket)
        {
            var buffer = new byte[4096];
            while (true)
            {
                try
                {
                    var received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0));
                    var reply = this.unit.Receive(buffer.AsSpan(0, received.ReceivedBytes).ToArray());
                    if (reply != null)
                    {
                        await socket.SendToAsync(reply, SocketFlags.None, received.RemoteEndPoint);
                    }
                    this.Sync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    lock (this.sockets)
                    {
                        if (this.disposed || !this.sockets.ContainsValue(socket))
                        {
                            return;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A unit on a serial line. A pty has no real baud rate, so the unit answers at whatever rate
    /// it is asked. Input starting 0x25 0x59 is a 36-byte frame, anything else a line.
    /// </summary>
    internal sealed class SerialLink : IDisposable
    {
        private readonly SimUnit unit;
        private readonly SerialPort port;
        private readonly Thread thread;
        private volatile bool disposed;

        public SerialLink(SimUnit unit)
        {
            this.unit = unit;
            this.port = new SerialPort(unit.Spec.SerialPath, SerialBootComm.BootBaudRate) { ReadTimeout = 100 };
            this.port.Open();
            this.thread = new Thread(this.ReadLoop) { IsBackground = true };
            this.thread.Start();
        }

        public void Dispose()
        {
            this.disposed = true;
            this.thread.Join(1000);
            this.port.Dispose();
        }

        private void ReadLoop()
        {
            var input = new List<byte>();
            var buffer = new byte[256];
            while (!this.disposed)
            {
                try
                {
                    input.AddRange(buffer.Take(this.port.Read(buffer, 0, buffer.Length)));
                    byte[] message;
                    while ((message = Take(input)) != null)
                    {
                        var reply = this.unit.Receive(message);
                        if (reply != null)
                        {
                            this.port.Write(reply, 0, reply.Length);
                        }
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (Exception e) when (e is IOException || e is InvalidOperationException || e is ObjectDisposedException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Takes the next whole frame, or line without its CR LF, from the input; null when none.
        /// </summary>
        private static byte[] Take(List<byte> input)
        {
            var frame = input.Count > 0 && input[0] == 0x25 && (input.Count < 2 || input[1] == 0x59);
            var end = frame ? SimUnit.FrameSize : Enumerable.Range(0, input.Count).FirstOrDefault((i) => i > 0 && input[i - 1] == '\r' && input[i] == '\n');
            if (end == 0 || end > input.Count)
            {
                return null;
            }
            var taken = input.GetRange(0, frame ? end : end - 1).ToArray();
            input.RemoveRange(0, frame ? end : end + 1);
            return taken;
        }
    }

    /// <summary>
    /// The discovery port, bound on all addresses with SO_REUSEADDR so that several simulators
    /// each get the broadcast; each UDP unit answers a FIND from its own socket.
    /// </summary>
    internal sealed class Discovery : IDisposable
    {
        private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly List<UdpLink> links;

        public Discovery(List<UdpLink> links, int port)
        {
            this.links = links;
            this.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            this.socket.EnableBroadcast = true;
            this.socket.Bind(new IPEndPoint(IPAddress.Any, port));
            _ = this.ReceiveLoopAsync();
        }

        public void Dispose()
        {
            this.socket.Dispose();
        }

        private async Task ReceiveLoopAsync()
        {
            var buffer = new byte[1024];
            while (true)
            {
                SocketReceiveFromResult received;
                try
                {
                    received = await this.socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0));
                }
                catch (SocketException e) when (e.SocketErrorCode != SocketError.OperationAborted)
                {
                    continue;
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                if (Encoding.ASCII.GetString(buffer, 0, received.ReceivedBytes).Trim() == "FIND")
                {
                    this.links.ForEach((link) => link.AnswerFind(received.RemoteEndPoint));
                }
            }
        }
    }
}
