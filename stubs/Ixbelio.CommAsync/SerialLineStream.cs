// Stand-in for the maker's communication library (Ixbelio.CommAsync): a line stream over a
// serial port (RS-485). Written from its callers in this repository.
using System;
using System.IO.Ports;
using System.Threading.Tasks;

namespace Ixbelio.CommAsync
{
    public class SerialLineStream : LineStream
    {
        private SerialPort _port;
        private int _baudRate;
        private Parity _parity;
        private StopBits _stopBits;

        public SerialLineStream(string portName, int baudRate, Parity parity = Parity.None, StopBits stopBits = StopBits.One)
        {
            this.PortName = portName;
            _baudRate = baudRate;
            _parity = parity;
            _stopBits = stopBits;
        }

        public string PortName { get; private set; }

        /// <summary>
        /// The port settings; a change applies at once to an open port.
        /// </summary>
        public int BaudRate
        {
            get { return _baudRate; }
            set { _baudRate = value; if (this.IsOpen) { _port.BaudRate = value; } }
        }

        public Parity Parity
        {
            get { return _parity; }
            set { _parity = value; if (this.IsOpen) { _port.Parity = value; } }
        }

        public StopBits StopBits
        {
            get { return _stopBits; }
            set { _stopBits = value; if (this.IsOpen) { _port.StopBits = value; } }
        }

        public override bool IsOpen
        {
            get { return _port != null && _port.IsOpen; }
        }

        public override Task ConnectAsync()
        {
            if (!this.IsOpen)
            {
                _port = new SerialPort(this.PortName, _baudRate, _parity, 8, _stopBits);
                _port.Handshake = Handshake.None;
                _port.Open();
            }
            return Task.CompletedTask;
        }

        protected override async Task SendAsync(byte[] buffer, int offset, int count)
        {
            await this.ConnectAsync();
            await Task.Run(() => _port.Write(buffer, offset, count));
        }

        protected override async Task<byte[]> ReceiveAsync(int timeout)
        {
            await this.ConnectAsync();
            var available = _port.BytesToRead;
            if (available == 0 && timeout <= 0)
            {
                throw new TimeoutException("No input waiting");
            }
            var buffer = new byte[Math.Max(available, 256)];
            var port = _port;
            var read = await Task.Run(() =>
            {
                port.ReadTimeout = timeout;
                return port.Read(buffer, 0, available > 0 ? available : buffer.Length);
            });
            Array.Resize(ref buffer, read);
            return buffer;
        }

        protected override void Close()
        {
            if (_port != null)
            {
                _port.Dispose();
                _port = null;
            }
        }
    }
}
