/*
 * Places each comm family on a UDP stream with bus address 0 and adds IEthernetDeviceComm so
 * EthernetCommands can reach its Stream; EthernetDeviceFinder.CreateComm chooses among them by
 * unit type.
 */
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    public class EthernetScannerComm : ScannerComm, IEthernetDeviceComm
    {
        public EthernetScannerComm(UdpMultiClientLineStream stream, DeviceType type)
            : base(stream, 0, type)
        {
        }
    }

    public class EthernetTransducerComm : TransducerComm, IEthernetDeviceComm
    {
        public EthernetTransducerComm(UdpMultiClientLineStream stream, DeviceType type)
            : base(stream, 0, type)
        {
        }
    }

    public class EthernetDaqComm : DaqComm, IEthernetDeviceComm
    {
        public EthernetDaqComm(UdpMultiClientLineStream stream, DeviceType type)
            : base(stream, 0, type)
        {
        }
    }
}
