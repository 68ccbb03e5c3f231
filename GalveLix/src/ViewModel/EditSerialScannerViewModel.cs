/*
 * Edit dialog for a scanner on a serial link. It works like the Ethernet scanner dialog but uses
 * SerialSettings and a SerialScannerComm: the base handles the device settings, user strings
 * depend on the firmware version, and a command opens the module settings.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace GalveLix.ViewModel
{
    public class EditSerialScannerViewModel : EditViewModel
    {
        private RelayCommand _moduleSettingsCommand;

        public EditSerialScannerViewModel(DeviceViewModel device) : base(device) {
            Settings = new ScannerSettings(new SerialSettings());
        }

        #region Properties
        protected SerialScannerComm SerialScannerComm
        {
            get {
                return Comm as SerialScannerComm;
            }
        }

        public ScannerSettings ScannerSettings
        {
            get {
                return Settings as ScannerSettings;
            }
        }

        /// <summary>
        /// Needs firmware at or above ScannerComm.MinScannerUserStringVersion.
        /// </summary>
        public override bool HasDeviceUserStrings {
            get {
                return Device.Firmware >= ScannerComm.MinScannerUserStringVersion;
            }
        }

        public ICommand ModuleSettingsCommand {
            get {
                if (_moduleSettingsCommand == null) {
                    _moduleSettingsCommand = new RelayCommand(async x => {
                        await OpenModules();
                    });
                }
                return _moduleSettingsCommand;
            }
        }
        #endregion

        /// <summary>
        /// Reads all modules through this device's comm before showing the dialog, so opening it
        /// waits on those reads.
        /// </summary>
        protected virtual async Task OpenModules() {
            EditScannerModulesViewModel modules = new EditScannerModulesViewModel(SerialScannerComm);
            await modules.InitializeAsync();
            WindowController.Show(modules, true);
        }
    }
}
