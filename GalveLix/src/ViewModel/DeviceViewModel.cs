/*
 * Wraps one connected device for the UI: the comm used to talk to it, its kind, whether it is in
 * boot mode, and identity values read once at creation. Create is the only way to build one. It
 * connects the comm and, unless the kind is None, reads the serial number, part number, firmware
 * and user string. The remaining members derive display values (thumbnail, link text, a numeric
 * sort key), track selection with an event, and remember an open edit window so it can be brought
 * forward.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.WpfControls;
using System;
using System.IO.Ports;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace GalveLix.ViewModel
{
    /// <summary>
    /// Device kinds the application configures; None marks a device whose kind is not one of these.
    /// </summary>
    public enum ConfigDeviceType
    {
        None,
        Transducer,
        Scanner,
        Kips,
        KDaq
    }

    public class DeviceViewModel : BaseViewModel
    {
        private UpdaterViewModel _updater;

        /// <summary>
        /// The boot argument is not stored here; Create sets IsBoot right after construction.
        /// </summary>
        private DeviceViewModel(DeviceComm comm, ConfigDeviceType deviceType, bool boot) {
            Comm = comm;
            DeviceType = deviceType;
        }

        /// <summary>
        /// Creates a new DeviceViewModel for the specified comm object. The
        /// comm is connected here; for a known device type this method then
        /// attempts to determine the serial number, part number, firmware
        /// version and user string.
        /// </summary>
        public static async Task<DeviceViewModel> Create(DeviceComm comm, ConfigDeviceType deviceType, bool boot) {
            DeviceViewModel device = new DeviceViewModel(comm, deviceType, boot);

            device.IsBoot = boot;

            await comm.Stream.ConnectAsync();

            // In application mode an empty line is sent and, after 50 ms, whatever the device sent
            // back is dropped, so the identity reads below start with an empty input buffer. Boot
            // mode skips this step.
            if (!device.IsBoot) {
                await comm.Stream.SendLineAsync("", true);
                await Task.Delay(50);
                await comm.Stream.DiscardInBufferAsync();
            }

            if (deviceType != ConfigDeviceType.None) {
                device.SerialNumber = await comm.RepeatAsync(() => { return comm.ReadSerialNum(); });
                device.PartNumber = await comm.RepeatAsync(() => { return comm.ReadPartNum(); });

                if (device.IsBoot) {
                    // In boot mode the comm is expected to be a BootComm, and the firmware shown
                    // is the application version it reports.
                    device.Firmware = await comm.RepeatAsync(() => { return (comm as BootComm).ReadAppVersion(); });
                }
                else {
                    device.Firmware = await comm.RepeatAsync(() => { return comm.ReadFirmwareVersion(); });
                    // A failure reading the user string, or a reply containing "invalid address"
                    // in any letter case, leaves UserString null instead of failing Create;
                    // failures in the reads above still propagate.
                    try {
                        device.UserString = await comm.RepeatAsync<string>(() => { return comm.ReadUserString(0); });
                        if (device.UserString.ToLowerInvariant().Contains("invalid address")) {
                            device.UserString = null;
                        }
                    }
                    catch {
                        device.UserString = null;
                    }
                }
            }

            return device;
        }
        
        /// <summary>
        /// The kind of unit a comm of the given type talks to, in application or boot mode.
        /// </summary>
        public static ConfigDeviceType ConfigType(Ixbelio.DevicesAsync.DeviceType type) {
            switch (BootComm.GetAppType(type)) {
                case Ixbelio.DevicesAsync.DeviceType.Scanner:
                    return ConfigDeviceType.Scanner;
                case Ixbelio.DevicesAsync.DeviceType.Transducer:
                    return ConfigDeviceType.Transducer;
                case Ixbelio.DevicesAsync.DeviceType.KDaq:
                    return ConfigDeviceType.KDaq;
                case Ixbelio.DevicesAsync.DeviceType.Kips:
                    return ConfigDeviceType.Kips;
                default:
                    return ConfigDeviceType.None;
            }
        }

        #region Properties
        public DeviceComm Comm { get; private set; }

        public bool IsNoDevice
        {
            get {
                return DeviceType == ConfigDeviceType.None;
            }
        }

        public string SerialNumber
        {
            get;
            private set;
        }

        public string PartNumber {
            get;
            private set;
        }

        public ConfigDeviceType DeviceType
        {
            get;
            private set;
        }

        public bool IsBoot
        {
            get;
            set;
        }

        /// <summary>
        /// Change notification is skipped when the new value equals the old one by
        /// FirmwareVersion's == operator.
        /// </summary>
        private FirmwareVersion _firmware;
        public FirmwareVersion Firmware {
            get { return _firmware; }
            set {
                if (_firmware == value) {
                    return;
                }
                _firmware = value;
                NotifyPropertyChanged("Firmware");
            }
        }

        private bool _isSelected;
        /// <summary>
        /// Setting the same value again raises neither PropertyChanged nor SelectedChanged.
        /// </summary>
        public bool IsSelected
        {
            get {
                return _isSelected;
            }
            set {
                if (_isSelected == value) {
                    return;
                }
                _isSelected = value;
                NotifyPropertyChanged("IsSelected");
                OnSelectedChanged(value);
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Raised after every real change of IsSelected, carrying the new value.
        /// </summary>
        public event EventHandler<BoolEventArgs> SelectedChanged;

        private void OnSelectedChanged(bool isSelected) {
            SelectedChanged?.Invoke(this, new BoolEventArgs(isSelected));
        }
        #endregion

        #region Edit
        /// <summary>
        /// Edit window currently open for this device, or null; StartEdit and EndEdit set and clear
        /// it.
        /// </summary>
        private EditViewModel _editVM;

        public bool Editing {
            get {
                return _editVM != null;
            }
        }

        public void StartEdit(EditViewModel vm) {
            _editVM = vm;
        }

        public void EndEdit() {
            _editVM = null;
        }

        /// <summary>
        /// Brings the stored edit window forward; does nothing when none is open.
        /// </summary>
        public void ActivateEditor() {
            if (_editVM != null) {
                WindowController.ActivateWindow(_editVM);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Refreshes Firmware with a single read, without RepeatAsync; devices of kind None are
        /// left untouched.
        /// </summary>
        public async Task ReadFirmware()
        {
            if (DeviceType != ConfigDeviceType.None)
            {
                Firmware = await Comm.ReadFirmwareVersion();
            }
        }

        /// <summary>
        /// Picks the image by kind and by boot mode; for example, a Kips device in boot mode gets
        /// BootKipsThumbnail, and kind None gives null.
        /// </summary>
        public BitmapImage Thumbnail
        {
            get
            {
                if (DeviceType == ConfigDeviceType.Scanner) {
                    if (IsBoot) {
                        return MainViewModel.BootScannerThumbnail;
                    }
                    return MainViewModel.ScannerThumbnail;
                }
                if (DeviceType == ConfigDeviceType.Transducer) {
                    if (IsBoot) {
                        return MainViewModel.BootTransducerThumbnail;
                    }
                    return MainViewModel.TransducerThumbnail;
                }
                if (DeviceType == ConfigDeviceType.KDaq) {
                    if (IsBoot) {
                        return MainViewModel.BootKDaqThumbnail;
                    }
                    return MainViewModel.KDaqThumbnail;
                }
                if (DeviceType == ConfigDeviceType.Kips) {
                    if (IsBoot) {
                        return MainViewModel.BootKipsThumbnail;
                    }
                    return MainViewModel.KipsThumbnail;
                }
                return null;
            }
        }
    
        /// <summary>
        /// Gives "IP: " followed by the address for an Ethernet comm, or the baud rate followed by
        /// " Baud" for a serial one, e.g. "9600 Baud"; any other comm gives an empty string.
        /// </summary>
        public string CommDisplayName
        {
            get
            {
                if (Comm is IEthernetDeviceComm) {
                    return $"IP: {((IEthernetDeviceComm)Comm).IPAddress.ToString()}";
                }
                if (Comm is ISerialDeviceComm) {
                    return $"{((ISerialDeviceComm)Comm).BaudRate.ToString()} Baud";
                }
                return String.Empty;
            }

        }
        
        public string UserString
        {
            get;
            protected set;
        }

        /// <summary>
        /// True only for text that is not null, empty or whitespace, so the null set in Create also
        /// counts as no user string.
        /// </summary>
        public bool HasUserString
        {
            get
            {
                return !String.IsNullOrWhiteSpace(UserString);
            }
        }

        public UpdaterViewModel Updater
        {
            get {
                return _updater;
            }
            set {
                if (_updater == value) {
                    return;
                }
                _updater = value;
                NotifyPropertyChanged("Updater");
            }
        }

        /// <summary>
        /// Numeric key for ordering devices by link. For an Ethernet comm, the first four address
        /// bytes are packed high byte first, so bytes 1, 2, 3, 4 give 0x01020304 = 16909060. For a
        /// serial comm, the port name is upper-cased and a leading COM is removed, so "com12" gives
        /// 12. A name that does not parse as an unsigned number, or any other comm, gives 0.
        /// </summary>
        public uint CommSort {
            get {
                if (Comm is IEthernetDeviceComm) {
                    byte[] bytes = ((IEthernetDeviceComm)Comm).IPAddress.GetAddressBytes();
                    uint intVal = ((uint)bytes[0] << 24);
                    intVal |= ((uint)bytes[1] << 16);
                    intVal |= ((uint)bytes[2] << 8);
                    intVal |= (uint)bytes[3];
                    return intVal;
                }
                if (Comm is ISerialDeviceComm) {
                    string comNum = ((ISerialDeviceComm)Comm).PortName.ToUpperInvariant();

                    if (comNum.Substring(0, 3) == "COM") {
                        comNum = comNum.Substring(3);
                    }

                    uint val;

                    if (uint.TryParse(comNum, out val)) {
                        return val;
                    }
                }
                return 0;
            }
        }
        #endregion
    }
}
