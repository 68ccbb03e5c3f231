using System.Threading.Tasks;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using NLog;

namespace GalveLix
{
    /// <summary>
    /// Holds basic information about a device
    /// </summary>
    public abstract class DeviceInfo
    {
        protected DeviceInfo()
        {
        }

        /// <summary>
        /// Reads part number, serial number and firmware in that order, retrying each read.
        /// </summary>
        public virtual async Task InitializeAsync(DeviceComm comm)
        {
            PartNum = await comm.RepeatAsync(() => { return comm.ReadPartNum(); });

            //if the part number is empty it'll start with a 255 character
            if (PartNum.Length > 0 && PartNum[0] == 255)
                PartNum = "";

            SerialNum = await comm.RepeatAsync(() => { return comm.ReadSerialNum(); });

            //if the serial number is empty it'll start with a 255 character
            if (SerialNum.Length > 0 && SerialNum[0] == 255)
                SerialNum = "";

            Firmware = await comm.RepeatAsync(() => { return comm.ReadFirmwareVersion(); });
        }

        public DeviceInfo CommInfo { get; protected set; }
        public string PartNum { get; protected set; }
        public string SerialNum { get; private set; }
        public FirmwareVersion Firmware { get; protected set; }
    }
}
