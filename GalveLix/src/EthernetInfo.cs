/*
 * Takes the MAC address from the connection's IP stream and keeps a formatted string of it,
 * without reading from the device or calling the base initialization.
 */
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.DevicesAsync;
using NLog;

namespace GalveLix
{
    public class EthernetInfo : DeviceInfo
    {
        public EthernetInfo()
        {
        }

        public PhysicalAddress Mac { get; private set; }
        public string MacString { get; private set; }

        public override Task InitializeAsync(DeviceComm comm)
        {
            Mac = (comm.Stream as IPLineStream).Mac;
            MacString = IPUtilities.ToNiceString(Mac);
            return Task.FromResult(0);
        }
    }
}
