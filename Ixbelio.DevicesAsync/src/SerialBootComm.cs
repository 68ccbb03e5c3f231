using System;
using System.IO.Ports;
using System.Threading.Tasks;
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// A unit in boot mode on a serial port. The boot loader talks at 115200 baud, no parity, one
    /// stop bit.
    /// </summary>
    public class SerialBootComm : BootComm, ISerialDeviceComm
    {
        public const int BootBaudRate = 115200;

        public SerialBootComm(SerialLineStream stream, byte address, DeviceType bootType, DeviceType appType)
            : base(stream, address, bootType, appType)
        {
        }

        /// <summary>
        /// A comm for a port not searched yet: FindSerial finds out whether a boot loader answers.
        /// </summary>
        public SerialBootComm(string portName)
            : this(new SerialLineStream(portName, BootBaudRate), 0, DeviceType.Unknown, DeviceType.Unknown)
        {
        }

        public Action<string> Progress { get; set; }

        public int BaudRate
        {
            get { return ((SerialLineStream)this.Stream).BaudRate; }
        }

        /// <summary>
        /// Asks the port for a unit in boot mode and takes on its type. Returns the port settings
        /// it answered at, or null when no boot loader answers. The port is closed again.
        /// </summary>
        public SerialCommParams FindSerial(int rs485Port)
        {
            var stream = (SerialLineStream)this.Stream;
            if (this.Progress != null)
            {
                this.Progress(string.Format("Looking for a unit in boot mode on {0}...", stream.PortName));
            }
            try
            {
                var type = Task.Run(() => Protocol.ReadTypeAsync(stream)).GetAwaiter().GetResult();
                if (!IsBoot(type))
                {
                    return null;
                }
                this.Type = type;
                this.AppType = GetAppType(type);
                return new SerialCommParams(stream.PortName, stream.BaudRate, stream.Parity, stream.StopBits);
            }
            catch (Exception e) when (e is TimeoutException || e is DeviceResultException || e is FormatException || e is ArgumentException || e is UnauthorizedAccessException)
            {
                return null;
            }
            finally
            {
                stream.Dispose();
            }
        }
    }
}
