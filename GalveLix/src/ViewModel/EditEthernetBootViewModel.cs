/*
 * Loads the details of an Ethernet device in boot mode. After the base initialization it reads the
 * device address over Comm, then the MAC, IP address, subnet mask and gateway through the same
 * connection viewed as a UdpBootComm, and finally fills a BootInfo from Comm. Each read is awaited
 * in turn, so a failure stops the remaining reads.
 */
using System.Net;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;

namespace GalveLix.ViewModel
{
    public class EditEthernetBootViewModel : EditViewModel
    {
        public EditEthernetBootViewModel(DeviceViewModel device) : base(device)
        {
            // Starts empty and is filled at the end of InitializeAsync.
            this.DeviceInfo = new BootInfo();
        }

        public async override Task InitializeAsync()
        {
            await base.InitializeAsync();

            this.Address = await this.Comm.ReadAddress();

            // The raw MAC value is turned into display text with ToNiceString.
            this.Mac = (await EthernetCommands.ReadMacAddress(this.UdpBootComm)).ToNiceString();

            this.IP = await EthernetCommands.ReadIPAddress(this.UdpBootComm);

            this.Subnet = await EthernetCommands.ReadSubnetMask(this.UdpBootComm);

            this.Gateway = await EthernetCommands.ReadGatewayAddress(this.UdpBootComm);

            await this.DeviceInfo.InitializeAsync(this.Comm);
        }

        public DeviceInfo DeviceInfo { get; private set; }

        protected UdpBootComm UdpBootComm
        {
            get
            {
                // Uses an as-cast, so this is null when Comm is some other type.
                return this.Comm as UdpBootComm;
            }
        }

        public byte Address { get; private set; }

        public string Mac { get; private set; }

        public IPAddress IP { get; private set; }

        public IPAddress Subnet { get; private set; }

        public IPAddress Gateway { get; private set; }
    }
}
