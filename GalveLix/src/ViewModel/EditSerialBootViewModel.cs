/*
 * View of a serial device in boot mode: it shows the device's address, its serial link parameters
 * and the information BootInfo reads from it.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using System;
using System.IO.Ports;
using System.Threading.Tasks;

namespace GalveLix.ViewModel
{
    public class EditSerialBootViewModel : EditViewModel
    {
        public EditSerialBootViewModel(DeviceViewModel device) : base(device) {
            DeviceInfo = new BootInfo();
        }

        #region Properties
        protected SerialBootComm SerialBootComm
        {
            get {
                return Comm as SerialBootComm;
            }
        }

        public DeviceInfo DeviceInfo
        {
            get;
            private set;
        }

        public byte Address {
            get;
            private set;
        }

        public int BaudRate {
            get;
            private set;
        }

        public string Parity
        {
            get;
            private set;
        }

        public int StopBits {
            get;
            private set;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Settings is never set here, so the base call reads nothing. The address comes from the
        /// device and the baud rate from the comm, while parity None and one stop bit are fixed
        /// values that are not read.
        /// </summary>
        public override async Task InitializeAsync() {
            await base.InitializeAsync();

            Address = await Comm.ReadAddress();
            BaudRate = SerialBootComm.BaudRate;
            Parity = System.IO.Ports.Parity.None.ToString();
            StopBits = 1;

            await DeviceInfo.InitializeAsync(Comm);
        }
        #endregion
    }
}
