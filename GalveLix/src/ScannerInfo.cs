/*
 * Initializes scanner details: reads the maximum module count, adds Ethernet details when the
 * connection is Ethernet, then reads the base part number, serial and firmware.
 */
using System.Threading.Tasks;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using NLog;

namespace GalveLix
{
    /// <summary>
    /// Holds basic Scanner information, in addition to DeviceInfo
    /// </summary>
    public class ScannerInfo : DeviceInfo
    {
        public ScannerInfo()
        {
        }

        public override async Task InitializeAsync(DeviceComm comm)
        {
            var scannerComm = (ScannerComm)comm;
            // The returned module count is not stored by this class.
            await scannerComm.RepeatAsync(() => { return scannerComm.ReadMaxModules(); });
       
            if (scannerComm is IEthernetDeviceComm)
            {
                CommInfo = new EthernetInfo();
                await CommInfo.InitializeAsync(scannerComm);
            }

            await base.InitializeAsync(scannerComm);
        }
    }
}
