using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// A unit in boot mode reached over UDP; the boot loader takes commands on ports 65001 and
    /// 65003.
    /// </summary>
    public class UdpBootComm : BootComm, IEthernetDeviceComm
    {
        public UdpBootComm(UdpMultiClientLineStream stream, byte address, DeviceType bootType, DeviceType appType)
            : base(stream, address, bootType, appType)
        {
        }
    }
}
