using System.IO.Ports;
using System.Threading.Tasks;
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Which of a unit's serial ports a setting is for: the only port of a single-port unit, or
    /// port A or the auxiliary port of a dual-port one.
    /// </summary>
    public enum PortSelection
    {
        Default,
        A,
        Aux
    }

    /// <summary>
    /// A unit reached over a serial port, and the commands for its serial port settings.
    /// </summary>
    public interface ISerialDeviceComm
    {
        LineStream Stream { get; }

        int BaudRate
        {
            get { return ((SerialLineStream)this.Stream).BaudRate; }
        }

        string PortName
        {
            get { return ((SerialLineStream)this.Stream).PortName; }
        }

        async Task<int> GetBaudRate(PortSelection port)
        {
            return Protocol.ParseInt(await Protocol.GetAsync(this.Stream, "BAUD", port));
        }

        async Task<Parity> GetParity(PortSelection port)
        {
            return Protocol.ParseEnum<Parity>(await Protocol.GetAsync(this.Stream, "PARITY", port));
        }

        async Task<StopBits> GetStopBits(PortSelection port)
        {
            return Protocol.ParseEnum<StopBits>(await Protocol.GetAsync(this.Stream, "STOPBITS", port));
        }

        Task SetBaudRate(int baudRate, PortSelection port)
        {
            return Protocol.SetAsync(this.Stream, "BAUD", port, baudRate);
        }

        Task SetParity(Parity parity, PortSelection port)
        {
            return Protocol.SetAsync(this.Stream, "PARITY", port, parity);
        }

        Task SetStopBits(StopBits stopBits, PortSelection port)
        {
            return Protocol.SetAsync(this.Stream, "STOPBITS", port, stopBits);
        }
    }
}
