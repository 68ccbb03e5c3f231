/*
 * Lets the user tick a subset of devices and pick one file to apply to them, checking the file
 * against the first ticked device. The constructor clears each device's selection and subscribes
 * to its SelectedChanged event, so DeviceSelectedChanged keeps a running count and a list of the
 * ticked devices and passes the outcome on through this object's own SelectedChanged event. Browse
 * refuses devices of mixed type, opens the file dialog in the folder last used for the extension
 * and saves the new folder. It then runs the supplied check, whose result sets FileName and
 * IsValid. Changes to IsValid raise ValidChanged, which lets a parent dialog re-evaluate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using GalveLix.Properties;
using Ixbelio.Framework;
using Ixbelio.WpfControls;
using Microsoft.Win32;

namespace GalveLix.ViewModel
{
    public class ChooseDeviceActionViewModel : BaseViewModel
    {
        private string _extension;
        private string _filter;
        /// <summary>
        /// Number of devices currently ticked; IsSelected is derived from it.
        /// </summary>
        private int _numSelected;
        /// <summary>
        /// Called with the first selected device and the chosen path; its result alone decides
        /// whether IsValid becomes true after browsing.
        /// </summary>
        private Func<DeviceViewModel, string, bool> _checkFileValid;

        public ChooseDeviceActionViewModel(IEnumerable<DeviceViewModel> devices, Func<DeviceViewModel, string, bool> checkFileValid, string message, string fileDescription, string fileExtension, string fileFilter)
        {
            this.Devices = devices;
            this.Message = message;
            this.FileDescription = fileDescription;
            this.SelectedDevices = new List<DeviceViewModel>();

            this._extension = fileExtension;
            this._filter = fileFilter;
            this._checkFileValid = checkFileValid;

            foreach (var device in devices)
            {
                // Selection is cleared before the handler is attached, so any event this reset
                // raises is not counted and the count can start at zero.
                device.IsSelected = false;
                device.SelectedChanged += this.DeviceSelectedChanged;
            }

            this._numSelected = 0;
            this.IsValid = false;
        }

        /// <summary>
        /// Keeps the count and the list in step with each device's checkbox; for example, ticking
        /// two devices and then unticking one leaves a count of 1 and a one-entry list.
        /// </summary>
        private void DeviceSelectedChanged(object sender, BoolEventArgs e)
        {
            if (e.Value)
            {                
                this._numSelected++;
                this.SelectedDevices.Add(sender as DeviceViewModel);
            }
            else
            {
                this._numSelected--;
                this.SelectedDevices.Remove(sender as DeviceViewModel);
            }
            // IsSelected has no setter and is computed from the count, so its change is announced
            // here.
            this.NotifyPropertyChanged("IsSelected");
            this.OnSelectedChanged(this.IsSelected);
        }

        public string Message { get; private set; }

        public string FileDescription { get; private set; }

        public IEnumerable<DeviceViewModel> Devices { get; private set; }

        public IList<DeviceViewModel> SelectedDevices { get; private set; }

        private string _fileName;
        public string FileName
        {
            get
            {
                return this._fileName;
            }
            set
            {
                // Equal values are ignored, so bindings are notified only on a real change.
                if (this._fileName == value)
                {
                    return;
                }
                this._fileName = value;
                this.NotifyPropertyChanged("FileName");
            }
        }

        private RelayCommand _browseCommand;
        public ICommand BrowseCommand
        {
            get
            {
                if (this._browseCommand == null)
                {
                    // Created once on first access and reused afterwards.
                    this._browseCommand = new RelayCommand(x => this.Browse());
                }
                return this._browseCommand;
            }
        }

        /// <summary>
        /// Carries whether at least one device is still selected after each toggle.
        /// </summary>
        public event EventHandler<BoolEventArgs> SelectedChanged;

        /// <summary>
        /// Raised only from the IsValid setter, and only when the value actually changes.
        /// </summary>
        public event EventHandler<BoolEventArgs> ValidChanged;

        private void OnSelectedChanged(bool isSelected)
        {
            var handler = this.SelectedChanged;
            if (handler != null)
            {
                handler(this, new BoolEventArgs(isSelected));
            }
        }

        private void OnValidChanged(bool isValid)
        {
            var handler = this.ValidChanged;
            if (handler != null)
            {
                handler(this, new BoolEventArgs(isValid));
            }
        }

        private void Browse()
        {
            var dialog = WindowController.CreateFileDialog(FileDialogType.Open);
            dialog.Filter = this._filter;
            dialog.DefaultExt = this._extension;
            dialog.FilterIndex = 1;
            dialog.Title = "Select File";

            // Every selected device after the first is compared with the first; with types A, A, B
            // the check fails at B. The dialog is never shown, and the file and validity are
            // cleared.
            foreach (var device in this.SelectedDevices.Skip(1))
            {
                if (device.DeviceType != this.SelectedDevices.First().DeviceType)
                {
                    WindowController.Show(new MessageViewModel("All devices must be of the same type", "Error"), true);
                    this.FileName = string.Empty;
                    this.IsValid = false;
                    return;
                }
            }

            // Only .kfg and .kufl have a remembered folder; other extensions open wherever the
            // dialog starts by default.
            if (this._extension == ".kfg")
            {
                if (!string.IsNullOrWhiteSpace(Settings.Default.KfgPath))
                {
                    dialog.InitialDirectory = Settings.Default.KfgPath;
                }
            }
            else if (this._extension == ".kufl")
            {
                if (!string.IsNullOrWhiteSpace(Settings.Default.KuflPath))
                {
                    dialog.InitialDirectory = Settings.Default.KuflPath;
                }
            }

            if (WindowController.ShowFileDialog(dialog) == true)
            {
                if (this._extension == ".kfg")
                {
                    // The folder is stored as soon as the user confirms, even if the chosen file
                    // then fails the check.
                    Settings.Default.KfgPath = Path.GetDirectoryName(dialog.FileName); 
                }
                else if (this._extension == ".kufl")
                {
                    Settings.Default.KuflPath = Path.GetDirectoryName(dialog.FileName);
                }
                Settings.Default.Save();

                var file = dialog.FileName;
                // Only the first device is checked; the type loop above ensures the others share
                // its type.
                if (this._checkFileValid(this.SelectedDevices.First(), file))
                {
                    this.FileName = file;
                    this.IsValid = true;
                }
                else
                {
                    this.FileName = string.Empty;
                    this.IsValid = false;
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                // True when at least one device is ticked.
                return this._numSelected > 0;
            }
        }

        private bool _isValid;
        public bool IsValid
        {
            get
            {
                return this._isValid;
            }
            set
            {
                // Repeated assignments of the same value raise neither PropertyChanged nor
                // ValidChanged.
                if (this._isValid == value)
                {
                    return;
                }
                this._isValid = value;
                this.NotifyPropertyChanged("IsValid");
                this.OnValidChanged(value);
            }
        }
    }
}
