/*
 * Lets the user pick devices and one settings file, then writes the file's settings to each picked
 * device. The file is checked when it is chosen. CheckFileValid is handed to
 * ChooseDeviceActionViewModel as its validation callback; it loads the file into _kfgDoc and tests
 * it against a settings object that CreateSettings builds for the device. ContinueAsync later
 * reuses that same _kfgDoc, so a file must have passed the check before Continue. Each device is
 * then read, given the file's values and written, and ends up in a good or a bad list that is
 * shown at the end.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using Ixbelio.Framework;
using Ixbelio.WpfControls;
using Ixbelio.DevicesAsync;
using System.Xml;
using System.IO;

namespace GalveLix.ViewModel
{
    public class ChooseSettingsViewModel : OkCancelAsyncViewModel
    {
        /// <summary>
        /// Document loaded by the latest CheckFileValid call; ContinueAsync applies it to every
        /// selected device.
        /// </summary>
        private XDocument _kfgDoc;
        private bool _working;

        public ChooseSettingsViewModel(IEnumerable<DeviceViewModel> devices) {
            ChooseDevices = new ChooseDeviceActionViewModel(devices, CheckFileValid, "Please select the devices you would like to configure:", "Ixbelio configuration file:", ".kfg", "Galvelix file|*.kfg|All files|*.*");
            Name = "Update Settings";
        }

        /// <summary>
        /// Shows an error and returns false when FromXml gives null (a file for another device
        /// type) or false (unreadable, including a file that is not XML); only true accepts the
        /// file.
        /// </summary>
        private bool CheckFileValid(DeviceViewModel device, string fileName) {
            bool? result;
            try {
                _kfgDoc = XDocument.Load(fileName);
                result = CreateSettings(device).FromXml(_kfgDoc);
            }
            catch (XmlException) {
                result = false;
            }

            if (result == null) {
                WindowController.Show(new MessageViewModel("The configuration file is not the correct device type", "Error", MessageButtons.OK, MessageIcon.Error));
                return false;
            }
            else if (result == false) {
                WindowController.Show(new MessageViewModel("The configuration file is corrupt or unreadable", "Error", MessageButtons.OK, MessageIcon.Error));
                return false;
            }
            return true;
        }

        /// <summary>
        /// The device type picks the settings class, and the comm picks the link: a comm
        /// implementing IEthernetDeviceComm gets EthernetSettings and any other gets
        /// SerialSettings, except that a transducer always gets EthernetSettings. Kips and KDaq
        /// share DaqSettings. A device of type None matches no branch and yields null.
        /// </summary>
        public static DeviceSettings CreateSettings(DeviceViewModel device) {
            DeviceSettings settings = null;
            if (device.DeviceType == ConfigDeviceType.Transducer) {
                settings = new TransducerSettings(new EthernetSettings());
            }
            else if (device.DeviceType == ConfigDeviceType.Scanner) {
                if (device.Comm is IEthernetDeviceComm) {
                    settings = new ScannerSettings(new EthernetSettings());
                }
                else {
                    settings = new ScannerSettings(new SerialSettings());
                }

            }
            else if (device.DeviceType == ConfigDeviceType.Kips || device.DeviceType == ConfigDeviceType.KDaq) {
                if (device.Comm is IEthernetDeviceComm) {
                    settings = new DaqSettings(new EthernetSettings());
                }
                else {
                    settings = new DaqSettings(new SerialSettings());
                }
            }
            return settings;
        }

        public ChooseDeviceActionViewModel ChooseDevices
        {
            get;
            private set;
        }

        /// <summary>
        /// Continue is enabled only when devices are selected and the chooser reports the chosen
        /// file as valid.
        /// </summary>
        protected override bool CanContinue {
            get {
                return ChooseDevices.IsSelected && ChooseDevices.IsValid;
            }
        }

        public bool Working
        {
            get {
                return _working;
            }
            set {
                _working = value;
                NotifyPropertyChanged("Working");
            }
        }

        /// <summary>
        /// Devices are handled one at a time, in selection order. A device goes to badDevices when
        /// reading or writing it times out or hits an I/O error, or when the file does not apply to
        /// it. Other exceptions are not caught here and end the loop.
        /// </summary>
        protected override async Task ContinueAsync() {
            List<DeviceViewModel> goodDevices = new List<DeviceViewModel>();
            List<DeviceViewModel> badDevices = new List<DeviceViewModel>();
            Working = true;
            foreach (DeviceViewModel device in ChooseDevices.SelectedDevices) {
                DeviceSettings settings = CreateSettings(device);
                try {
                    await settings.InitializeAsync(device.Comm);
                }
                catch (Exception e) when (e is TimeoutException || e is IOException) {
                    badDevices.Add(device);
                    continue;
                }

                // Only a true result, the same test CheckFileValid used, leads to a write; null or
                // false marks the device bad without writing.
                bool? result = settings.FromXml(_kfgDoc);

                if (result == true) {
                    try {
                        await settings.SetSettings(device.Comm);
                        settings.FromXml(_kfgDoc);
                        goodDevices.Add(device);
                    
                    }
                    catch(TimeoutException) {
                        badDevices.Add(device);
                    }
                    catch(IOException) {
                        badDevices.Add(device);
                    }
                }
                else {
                    badDevices.Add(device);
                }
            }
            WindowController.Show(new ActionResultViewModel(goodDevices, badDevices, "configured"));
            CloseViewCommand.Execute(null);
        }
    }
}
