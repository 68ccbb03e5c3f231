/*
 * Serial-line forms of the scanner and DAQ comms, each passing address 0 to its base;
 * SerialDeviceFinder picks one from the type a unit answers.
 */
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    public class SerialScannerComm : ScannerComm, ISerialDeviceComm
    {
        public SerialScannerComm(SerialLineStream stream, DeviceType type)
            : base(stream, 0, type)
        {
        }
    }

    public class SerialDaqComm : DaqComm, ISerialDeviceComm
    {
        public SerialDaqComm(SerialLineStream stream, DeviceType type)
            : base(stream, 0, type)
        {
        }
    }
}
