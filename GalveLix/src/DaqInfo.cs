using System.Threading.Tasks;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using NLog;

namespace GalveLix
{
    /// <summary>
    /// Holds Daq and comm device information, in addition to DeviceInfo
    /// </summary>
    public class DaqInfo : DeviceInfo
    {
        public DaqInfo()
        {
        }

        public override async Task InitializeAsync(DeviceComm comm)
        {
            // For an Ethernet connection, the network address is recorded before the base identity
            // reads.
            if (comm is IEthernetDeviceComm)
            {
                CommInfo = new EthernetInfo();
                await CommInfo.InitializeAsync(comm);
            }

            await base.InitializeAsync(comm);
        }
    }
}
