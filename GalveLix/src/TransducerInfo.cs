/*
 * Initializes transducer details: Ethernet MAC details when the connection is Ethernet, then the
 * base part number, serial and firmware, and finally the full-scale pressure.
 */
using System.Threading.Tasks;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using NLog;

namespace GalveLix
{
    public class TransducerInfo : DeviceInfo
    {
        public TransducerInfo()
        {
        }

        public Pressure FullScale { get; private set; }

        public override async Task InitializeAsync(DeviceComm comm)
        {
            // The cast throws if comm is not a TransducerComm, before any read is made.
            var transducerComm = (TransducerComm)comm;
            if (transducerComm is IEthernetDeviceComm)
            {
                CommInfo = new EthernetInfo();
                await CommInfo.InitializeAsync(comm);
            }

            await base.InitializeAsync(comm);
            FullScale = await transducerComm.RepeatAsync(() => { return transducerComm.ReadFS(); });
        }    
    }
}
