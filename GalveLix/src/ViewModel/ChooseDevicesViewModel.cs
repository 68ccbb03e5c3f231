/*
 * Shows a message and a list of devices, and enables continuing only while at least one device is
 * ticked. On confirmation it copies every ticked device into SelectedDevices and closes the view.
 */
using System.Collections.Generic;
using Ixbelio.Framework;

namespace GalveLix.ViewModel
{
    public class ChooseDevicesViewModel : OkCancelViewModel
    {
        public ChooseDevicesViewModel(IEnumerable<DeviceViewModel> devices, string message)
        {
            this.Devices = devices;
            this.Message = message;
            this.SelectedDevices = new List<DeviceViewModel>();
        }

        public string Message { get; private set; }

        public IEnumerable<DeviceViewModel> Devices { get; private set; }

        public IList<DeviceViewModel> SelectedDevices { get; private set; }

        /// <summary>
        /// SelectedDevices is filled only here, so it stays empty when the dialog is cancelled.
        /// </summary>
        protected override void Continue()
        {
            foreach (var device in this.Devices)
            {
                if (device.IsSelected)
                {
                    this.SelectedDevices.Add(device);
                }
            }
            base.CloseViewCommand.Execute(null);
        }

        protected override bool CanContinue
        {
            get
            {
                // Stops at the first ticked device.
                foreach (var device in this.Devices)
                {
                    if (device.IsSelected)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }
}
