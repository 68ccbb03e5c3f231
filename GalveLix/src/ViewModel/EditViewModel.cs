/*
 * Base of the device edit dialogs. Subclasses set Settings to the right settings object.
 * InitializeAsync fills it from the device, Load and Save move it to and from a .kfg file, and
 * ContinueAsync verifies it and writes it to the device. The _saving and _canContinue flags block
 * a second save while one is running and disable Continue in the meantime. Update and the user
 * strings command open further dialogs for the same device.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.WpfControls;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;

namespace GalveLix.ViewModel
{
    public class EditViewModel : OkCancelAsyncViewModel
    {
        #region Fields
        private RelayCommand _loadCommand;
        private RelayCommand _saveCommand;
        private RelayCommand _updateCommand;
        private RelayCommand _userStringsCommand;

        /// <summary>
        /// True while ContinueAsync is writing; checked on entry so a second call is ignored.
        /// </summary>
        protected bool _saving = false;
        /// <summary>
        /// Backs CanContinue; false during a save so Continue is disabled.
        /// </summary>
        protected bool _canContinue = true;
        #endregion

        #region Constructor
        public EditViewModel(DeviceViewModel device) {
            Device = device;
            this.Name = Device.SerialNumber;
            // Updated later comes from the update dialog, and Reset from the device's answer to a
            // write.
            this.Updated = false;
            this.Reset = false;
        }
        #endregion

        #region Properties
        public DeviceViewModel Device { get; private set; }
        public DeviceSettings Settings { get; protected set; }

        protected DeviceComm Comm {
            get {
                return Device.Comm;
            }
        }

        public bool Updated
        {
            get;
            protected set;
        }

        /// <summary>
        /// Holds the value SetSettings returned on the last successful write; it is left unchanged
        /// when the write times out.
        /// </summary>
        public bool Reset
        {
            get;
            private set;
        }

        /// <summary>
        /// Overridden by subclasses that make user strings depend on the firmware version.
        /// </summary>
        public virtual bool HasDeviceUserStrings {
            get {
                return true;
            }
        }

        /// <summary>
        /// Each command is created on first read and reused after that.
        /// </summary>
        public ICommand LoadCommand {
            get {
                if (_loadCommand == null) {
                    _loadCommand = new RelayCommand(x => {
                        Load();
                    });
                }
                return _loadCommand;
            }
        }

        public ICommand SaveCommand {
            get {
                if (_saveCommand == null) {
                    _saveCommand = new RelayCommand(x => {
                        Save();
                    });
                }
                return _saveCommand;
            }
        }

        public ICommand UpdateCommand {
            get {
                if (_updateCommand == null) {
                    _updateCommand = new RelayCommand(x => {
                        Update();
                    });
                }
                return _updateCommand;
            }
        }

        public ICommand UserStringsCommand {
            get {
                if (_userStringsCommand == null) {
                    _userStringsCommand = new RelayCommand(async x => {
                        await EditUserStrings();
                    });
                }
                return _userStringsCommand;
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// FromXml returns null when the file is for another device type and false when the file
        /// cannot be read as settings; a file that is not XML counts as false.
        /// </summary>
        private void Load() {
            var dlg = WindowController.CreateFileDialog(FileDialogType.Open);

            dlg.DefaultExt = ".kfg";
            dlg.Filter = "Galvelix file|*.kfg|All files|*.*";
            dlg.FilterIndex = 1;
            // The folder of the last opened or saved file is offered as the starting folder.
            if (!String.IsNullOrWhiteSpace(Properties.Settings.Default.KfgPath)) {
                dlg.InitialDirectory = Properties.Settings.Default.KfgPath;
            }

            bool? result = WindowController.ShowFileDialog(dlg);

            if (result == true) {
                // The folder is stored even when the file then fails to load.
                Properties.Settings.Default.KfgPath = Path.GetDirectoryName(dlg.FileName);
                Properties.Settings.Default.Save();
                try {
                    XDocument kfg = XDocument.Load(dlg.FileName);
                    // Only the in-memory Settings change; nothing reaches the device until
                    // ContinueAsync.
                    result = Settings.FromXml(kfg);
                }
                catch (XmlException) {
                    result = false;
                }
                if (result == null) {
                    WindowController.Show(new MessageViewModel("The configuration file is not the correct device type", "Error", MessageButtons.OK, MessageIcon.Error));
                    return;
                }
                if (result == false) {
                    WindowController.Show(new MessageViewModel("The configuration file is corrupt or unreadable", "Error", MessageButtons.OK, MessageIcon.Error));
                }
            }
        }

        /// <summary>
        /// Writes a new document, filled by Settings.ToXml, to the chosen path.
        /// </summary>
        private void Save() {
            var dlg = WindowController.CreateFileDialog(FileDialogType.Save);

            dlg.DefaultExt = ".kfg";
            dlg.Filter = "Galvelix file|*.kfg|All files|*.*";
            dlg.FilterIndex = 1;
            if (!String.IsNullOrWhiteSpace(Properties.Settings.Default.KfgPath)) {
                dlg.InitialDirectory = Properties.Settings.Default.KfgPath;
            }

            bool? result = WindowController.ShowFileDialog(dlg);

            if (result == true) {
                Properties.Settings.Default.KfgPath = Path.GetDirectoryName(dlg.FileName);
                Properties.Settings.Default.Save();
                XDocument kfg = new XDocument();
                Settings.ToXml(kfg);
                kfg.Save(dlg.FileName);
            }
        }

        /// <summary>
        /// The dialog closes after the updater window, and Updated copies the updater's result as
        /// read right after Show returns.
        /// </summary>
        protected virtual void Update() {
            MultiUpdaterViewModel updater = new MultiUpdaterViewModel(Device);
            WindowController.Show(updater, true);

            Updated = updater.Updated;

            CloseViewCommand.Execute(null);
        }

        private async Task EditUserStrings() {
            UserStringsViewModel user = new UserStringsViewModel(Device);
            await user.InitializeAsync();
            WindowController.Show(user, true);
        }

        /// <summary>
        /// The flags are set and RefreshCommandStatus is called before the await, so Continue shows
        /// as disabled during the write. Settings that fail VerifySettings cause no write, and the
        /// dialog stays open. Otherwise the dialog closes after the write, and also after a
        /// timeout, which sets SaveTimeout and shows a message.
        /// </summary>
        protected override async Task ContinueAsync() {
            if (_saving) {
                return;
            }
            _saving = true;
            _canContinue = false;
            WindowController.RefreshCommandStatus();

            if (Settings.VerifySettings()) {
                try {
                    SaveTimeout = false;
                    Reset = await Settings.SetSettings(Device.Comm);
                }
                catch(TimeoutException) {
                    SaveTimeout = true;
                    WindowController.Show(new MessageViewModel("Lost contact with the device.", "Communication Error", MessageButtons.OK, MessageIcon.Error));
                }
                CloseViewCommand.Execute(null);
            }

            _saving = false;
            _canContinue = true;
            WindowController.RefreshCommandStatus();
        }

        /// <summary>
        /// True when the last write in ContinueAsync, or a sensor write in a subclass, lost contact
        /// with the device.
        /// </summary>
        public bool SaveTimeout
        {
            get;
            protected set;
        }

        protected override bool CanContinue {
            get {
                return _canContinue;
            }
        }
        #endregion

        /// <summary>
        /// Does nothing when a subclass left Settings null.
        /// </summary>
        public virtual async Task InitializeAsync() {
            if (Settings != null) {
                await Settings.InitializeAsync(Device.Comm);
            }
        }
    }
}
