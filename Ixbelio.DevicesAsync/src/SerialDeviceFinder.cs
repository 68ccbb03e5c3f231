using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Finds a unit running its application on a serial port by asking for its type at each baud
    /// rate in turn.
    /// </summary>
    public class SerialDeviceFinder
    {
        private readonly List<ISerialDeviceComm> _devices = new List<ISerialDeviceComm>();

        public SerialDeviceFinder(string portName)
        {
            this.PortName = portName;
        }

        public string PortName { get; private set; }

        public Action<string> Progress { get; set; }

        /// <summary>
        /// The unit the last search found; its stream is closed until it is connected.
        /// </summary>
        public IEnumerable<ISerialDeviceComm> Devices
        {
            get { return _devices; }
        }

        /// <summary>
        /// Tries SerialCommands.BaudRates in turn until a unit answers; returns the settings it
        /// answered at, or null.
        /// </summary>
        public async Task<SerialCommParams> FindDevicesAsync()
        {
            _devices.Clear();
            foreach (var baudRate in SerialCommands.BaudRates)
            {
                if (this.Progress != null)
                {
                    this.Progress(string.Format("Searching {0} at {1} baud...", this.PortName, baudRate));
                }
                using (var stream = new SerialLineStream(this.PortName, baudRate))
                {
                    stream.Retries = 0;
                    DeviceType type;
                    try
                    {
                        type = await Protocol.ReadTypeAsync(stream);
                    }
                    catch (Exception e) when (e is TimeoutException || e is DeviceResultException || e is ArgumentException || e is UnauthorizedAccessException)
                    {
                        continue;
                    }
                    var comm = CreateComm(new SerialLineStream(this.PortName, baudRate, stream.Parity, stream.StopBits), type);
                    if (comm != null)
                    {
                        _devices.Add(comm);
                        return new SerialCommParams(this.PortName, baudRate, stream.Parity, stream.StopBits);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The comm class for an application type on a serial stream; null for another type.
        /// </summary>
        private static ISerialDeviceComm CreateComm(SerialLineStream stream, DeviceType type)
        {
            switch (type)
            {
                case DeviceType.Scanner:
                    return new SerialScannerComm(stream, type);
                case DeviceType.KDaq:
                case DeviceType.Kips:
                    return new SerialDaqComm(stream, type);
                default:
                    return null;
            }
        }
    }
}
