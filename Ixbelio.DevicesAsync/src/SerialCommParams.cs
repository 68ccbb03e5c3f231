using System.IO.Ports;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The serial port settings a unit was found answering at.
    /// </summary>
    public class SerialCommParams
    {
        public SerialCommParams(string portName, int baudRate, Parity parity, StopBits stopBits)
        {
            this.PortName = portName;
            this.BaudRate = baudRate;
            this.Parity = parity;
            this.StopBits = stopBits;
        }

        public string PortName { get; private set; }
        public int BaudRate { get; private set; }
        public Parity Parity { get; private set; }
        public StopBits StopBits { get; private set; }
    }

    /// <summary>
    /// The kind of RS-485 link a unit is searched on.
    /// </summary>
    public enum RS485Port
    {
        Scanner
    }
}
