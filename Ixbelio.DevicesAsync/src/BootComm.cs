using System.Threading.Tasks;
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// A unit running its boot loader. Besides the common identity commands it reports the boot
    /// loader and application versions, and switches to the flash pump (EnterUpdateMode).
    /// </summary>
    public abstract class BootComm : DeviceComm
    {
        protected BootComm(LineStream stream, byte address, DeviceType bootType, DeviceType appType)
            : base(stream, address, bootType)
        {
            this.AppType = appType;
        }

        /// <summary>
        /// The application type this boot loader runs.
        /// </summary>
        public DeviceType AppType { get; protected set; }

        public async Task<BootVersion> ReadBootVersion()
        {
            return BootVersion.Parse(await this.GetAsync("BOOTVER"));
        }

        public async Task<FirmwareVersion> ReadAppVersion()
        {
            return FirmwareVersion.Parse(await this.GetAsync("APPVER"));
        }

        public Task EnterUpdateMode()
        {
            return this.SetAsync("MODE", "UPDATE");
        }

        public bool IsAppSupported(DeviceType appType)
        {
            return appType == this.AppType;
        }

        public static bool IsBoot(DeviceType type)
        {
            return type >= DeviceType.ScannerBoot;
        }

        /// <summary>
        /// The boot-mode type of an application type (a boot type stays as it is).
        /// </summary>
        public static DeviceType GetBootType(DeviceType appType)
        {
            if (appType == DeviceType.Unknown || IsBoot(appType))
            {
                return appType;
            }
            return appType + (DeviceType.ScannerBoot - DeviceType.Scanner);
        }

        /// <summary>
        /// The application type of a boot-mode type (an application type stays as it is).
        /// </summary>
        public static DeviceType GetAppType(DeviceType bootType)
        {
            return IsBoot(bootType) ? bootType - (DeviceType.ScannerBoot - DeviceType.Scanner) : bootType;
        }
    }
}
