/*
 * Edit dialog for a scanner reached over Ethernet. It edits ScannerSettings carried over
 * EthernetSettings through the EditViewModel base, offers user strings only on new enough
 * firmware, and has a command that opens the per-module settings dialog for this scanner's comm.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace GalveLix.ViewModel
{
    public class EditEthernetScannerViewModel : EditViewModel
    {
        private RelayCommand _moduleSettingsCommand;

        public EditEthernetScannerViewModel(DeviceViewModel device) : base(device) {
            Settings = new ScannerSettings(new EthernetSettings());
        }

        #region Properties
        protected EthernetScannerComm EthernetScannerComm
        {
            get {
                return Comm as EthernetScannerComm;
            }
        }

        public ScannerSettings ScannerSettings
        {
            get {
                return Settings as ScannerSettings;
            }
        }

        /// <summary>
        /// User strings are offered only when the device's firmware is at least
        /// ScannerComm.MinScannerUserStringVersion.
        /// </summary>
        public override bool HasDeviceUserStrings {
            get {
                return Device.Firmware >= ScannerComm.MinScannerUserStringVersion;
            }
        }

        /// <summary>
        /// Created once on first read and reused after that; running it reads every module before
        /// the modules dialog is shown.
        /// </summary>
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

        #region Methods
        protected virtual async Task OpenModules()
        {
            EditScannerModulesViewModel modules = new EditScannerModulesViewModel(EthernetScannerComm);
            await modules.InitializeAsync();
            WindowController.Show(modules, true);
        }
        #endregion
    }
}
