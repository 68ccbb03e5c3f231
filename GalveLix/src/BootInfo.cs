/*
 * Reads a boot-mode device's details: the base part number, serial and firmware, then the boot
 * version, and finally the application version through the boot connection.
 */
using System.Threading.Tasks;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using NLog;

namespace GalveLix
{
    /// <summary>
    /// Holds boot version, in addition to information for DeviceInfo
    /// </summary>
    public class BootInfo : DeviceInfo
    {
        public BootInfo()
        {
        }

        public BootVersion Boot { get; private set; }

        public override async Task InitializeAsync(DeviceComm comm)
        {
            var bootComm = (BootComm)comm;
            await base.InitializeAsync(bootComm);
            Boot = await bootComm.RepeatAsync(() => { return bootComm.ReadBootVersion(); });
            // Overwrites the Firmware value set by the base call, so the application version is
            // what remains.
            Firmware = await bootComm.RepeatAsync(() => { return bootComm.ReadAppVersion(); });
        }
    }
}
