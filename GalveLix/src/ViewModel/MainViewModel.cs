/*
 * Backs the main window. At startup it picks a host interface, either Ethernet or serial, and
 * remembers that choice in settings; each later change of interface starts a device search.
 * FindDevicesAsync clears the five found-device collections, gathers new DeviceViewModels into
 * local lists, and copies them in as one batch in its finally block. FoundDevices exposes one of
 * those collections, chosen by ShowDevices and ordered by SortBy. EditDevice opens a type-specific
 * editor and records the device's IP in _inUseIPs and the editor in _editVMs; Edit_Closed undoes
 * both and may search again. Finding and Opening stop searches and editor opens from overlapping.
 */
namespace GalveLix.ViewModel {
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows.Input;
    using System.Net;
    using System.Windows;
    using System.Windows.Media.Imaging;
    using System.Threading.Tasks;
    using Ixbelio;
    using Ixbelio.CommAsync;
    using Ixbelio.DevicesAsync;
    using Ixbelio.Framework;
    using Ixbelio.WpfControls;

    /// <summary>
    /// Filter choices for the device list. The chosen value is stored in settings as an int, so
    /// reordering members changes what a saved setting selects.
    /// </summary>
    public enum ConfigDevices
    {
        All,
        KMPS,
        Transducer,
        KDAQ,
        KIPS
    };

    /// <summary>
    /// Sort keys for FoundDevices, with Description giving display text. IP is the zero value, so a
    /// new view model sorts by CommSort until SortBy is set.
    /// </summary>
    public enum DeviceSort
    {
        [Description("IP Address")]
        IP,
        [Description("Serial Number")]
        Serial,
        [Description("User String")]
        User
    };

    public class MainViewModel : WindowViewModel
    {
        #region Fields

        /// <summary>
        /// Addresses of Ethernet devices whose editor is opening or open. EditDevice adds an
        /// address, and its failure paths or Edit_Closed remove it. Being a List, it can hold the
        /// same address twice, and Remove drops only one copy.
        /// </summary>
        protected List<IPAddress> _inUseIPs = new List<IPAddress>();
        /// <summary>
        /// Editors that are currently open. Edit_Closed closes the rest of them after an update or
        /// reset.
        /// </summary>
        protected List<EditViewModel> _editVMs = new List<EditViewModel>();
        /// <summary>
        /// Disposed and cleared at the end of every search when it is set.
        /// </summary>
        private UdpMultiClient _multiClient;
        private System.Threading.CancellationTokenSource _cts;

        /// <summary>
        /// Backing fields: Finding makes a second search return at once, and Opening makes a second
        /// EditDevice return at once.
        /// </summary>
        private bool _finding;
        private bool _opening;
        private InterfaceInfo _hostInterface;
        private DeviceViewModel _foundDevice;
        private string _status;
        private bool _isBusy;

        private DeviceSort _sortBy;

        #endregion //Fields

        #region Constructors

        /// <summary>
        /// Runs once before the class is first used, so every instance shares these eight images: a
        /// normal and a boot icon for each device category. Each UriSource is set between BeginInit
        /// and EndInit because BitmapImage ignores property changes made after initialization.
        /// </summary>
        static MainViewModel()
        {
            ScannerThumbnail = new BitmapImage();
            ScannerThumbnail.BeginInit();
            ScannerThumbnail.UriSource = new Uri("../Images/kmps.ico", UriKind.RelativeOrAbsolute);
            ScannerThumbnail.EndInit();

            TransducerThumbnail = new BitmapImage();
            TransducerThumbnail.BeginInit();
            TransducerThumbnail.UriSource = new Uri("../Images/Transducer.ico", UriKind.RelativeOrAbsolute);
            TransducerThumbnail.EndInit();

            KDaqThumbnail = new BitmapImage();
            KDaqThumbnail.BeginInit();
            KDaqThumbnail.UriSource = new Uri("../Images/KDAQ.ico", UriKind.RelativeOrAbsolute);
            KDaqThumbnail.EndInit();

            KipsThumbnail = new BitmapImage();
            KipsThumbnail.BeginInit();
            KipsThumbnail.UriSource = new Uri("../Images/KIPS.ico", UriKind.RelativeOrAbsolute);
            KipsThumbnail.EndInit();

            BootScannerThumbnail = new BitmapImage();
            BootScannerThumbnail.BeginInit();
            BootScannerThumbnail.UriSource = new Uri("../Images/kmps boot.ico", UriKind.RelativeOrAbsolute);
            BootScannerThumbnail.EndInit();

            BootTransducerThumbnail = new BitmapImage();
            BootTransducerThumbnail.BeginInit();
            BootTransducerThumbnail.UriSource = new Uri("../Images/transducer boot.ico", UriKind.RelativeOrAbsolute);
            BootTransducerThumbnail.EndInit();

            BootKDaqThumbnail = new BitmapImage();
            BootKDaqThumbnail.BeginInit();
            BootKDaqThumbnail.UriSource = new Uri("../Images/KDAQ boot.ico", UriKind.RelativeOrAbsolute);
            BootKDaqThumbnail.EndInit();

            BootKipsThumbnail = new BitmapImage();
            BootKipsThumbnail.BeginInit();
            BootKipsThumbnail.UriSource = new Uri("../Images/Kips boot.ico", UriKind.RelativeOrAbsolute);
            BootKipsThumbnail.EndInit();
        }

        /// <summary>
        /// Builds empty collections and lists the host interfaces, Ethernet addresses first and
        /// then serial ports, before choosing which interface to use.
        /// </summary>
        public MainViewModel()
            : base()
        {
            Name = "GalveLix";
            FoundAll = new ObservableCollection<DeviceViewModel>();
            FoundScanners = new ObservableCollection<DeviceViewModel>();
            FoundTransducers = new ObservableCollection<DeviceViewModel>();
            FoundKDaqs = new ObservableCollection<DeviceViewModel>();
            FoundKips = new ObservableCollection<DeviceViewModel>();
            HostInterfaces = new List<InterfaceInfo>();
            HostInterfaces.AddRange(EthernetNetworkInfo.GetLocalIPAddresses());
            HostInterfaces.AddRange(SerialPortInfo.FindSerialPorts());

            // The saved value is only an ID. It is matched below to a live entry so that the
            // selection is an object in HostInterfaces.
            InterfaceInfo info = null;
            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.InterfaceInfo)) {
                info = InterfaceInfo.FromID(Properties.Settings.Default.InterfaceInfo);
            }

            // With no host interfaces at all, HostInterface stays null, so no search starts and
            // FindCommand stays disabled.
            if (HostInterfaces.Count > 0) {
                if (info != null) {
                    // Looks for the saved interface among the ones present now: Ethernet by
                    // address, serial by port name ignoring case, so a saved "com3" matches
                    // "COM3". No match yields null. A type not handled here keeps the object built
                    // from the ID.
                    switch (info.Type) {
                        case InterfaceType.Ethernet:
                            var ethernetInfo = info as EthernetNetworkInfo;
                            var ifaceAddr = ethernetInfo.Address;
                            info = HostInterfaces.OfType<EthernetNetworkInfo>().Where((i) => i.Address.Equals(ifaceAddr)).FirstOrDefault();
                            break;
                        case InterfaceType.Serial:
                            var serialInfo = info as SerialPortInfo;
                            var portName = serialInfo.PortName;
                            info = HostInterfaces.OfType<SerialPortInfo>().Where((i) => i.PortName.Equals(portName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                            break;
                    };
                }

                // Fallback when nothing saved matches: the first Ethernet interface, else the
                // first serial port.
                if (info == null) {
                    info = HostInterfaces.OfType<EthernetNetworkInfo>().FirstOrDefault();
                }

                if (info == null) {
                    info = HostInterfaces.OfType<SerialPortInfo>().FirstOrDefault();
                }

                // Assigning through the property saves the choice and starts the first search
                // without awaiting it. If info is still null, the value is unchanged, so nothing
                // happens.
                HostInterface = info;
            }
        }
        #endregion //Constructors

        #region Properties

        public static BitmapImage ScannerThumbnail { get; private set; }
        public static BitmapImage TransducerThumbnail { get; private set; }
        public static BitmapImage KDaqThumbnail { get; private set; }
        public static BitmapImage KipsThumbnail { get; private set; }

        public static BitmapImage BootScannerThumbnail { get; private set; }
        public static BitmapImage BootTransducerThumbnail { get; private set; }
        public static BitmapImage BootKDaqThumbnail { get; private set; }
        public static BitmapImage BootKipsThumbnail { get; private set; }

        /// <summary>
        /// True while FindDevicesAsync runs. Like most setters here, it raises a change only when
        /// the value differs.
        /// </summary>
        public bool Finding
        {
            get { return _finding; }
            set
            {
                if (_finding == value)
                    return;

                _finding = value;
                NotifyPropertyChanged("Finding");
            }
        }

        public bool Opening
        {
            get { return _opening; }
            set
            {
                if (_opening == value)
                    return;

                _opening = value;
                NotifyPropertyChanged("Opening");
            }
        }

        /// <summary>
        /// One collection per category plus FoundAll. They are refilled only when a search
        /// finishes, and each device found lands in FoundAll and in at most one category list.
        /// </summary>
        public ObservableCollection<DeviceViewModel> FoundAll { get; private set; }
        public ObservableCollection<DeviceViewModel> FoundScanners { get; private set; }
        public ObservableCollection<DeviceViewModel> FoundTransducers { get; private set; }
        public ObservableCollection<DeviceViewModel> FoundKDaqs { get; private set; }
        public ObservableCollection<DeviceViewModel> FoundKips { get; private set; }

        /// <summary>
        /// Filled in the constructor from the local Ethernet addresses and the serial ports found.
        /// </summary>
        public List<InterfaceInfo> HostInterfaces { get; private set; }
        public InterfaceInfo HostInterface
        {
            get { return _hostInterface; }
            set
            {
                // Reference comparison, so assigning a different object that describes the same
                // interface still counts as a change.
                if (_hostInterface == value)
                    return;

                _hostInterface = value;
                NotifyPropertyChanged("HostInterface");
                // Stored as an ID string, or null, so the constructor can match it on the next
                // run.
                Properties.Settings.Default.InterfaceInfo = (_hostInterface == null) ? null : _hostInterface.ToID();
                Properties.Settings.Default.Save();
                // Starts a search without awaiting it. If a search is already running,
                // FindDevicesAsync returns at once, so the new interface is not searched until the
                // next find.
                NotifyTaskCompletion.Create(() => FindDevicesAsync());
            }
        }

        /// <summary>
        /// Kept in application settings rather than a field, so the filter lasts between runs.
        /// Changing it also raises FoundDevices so the bound list is read again.
        /// </summary>
        public ConfigDevices ShowDevices
        {
            get
            {
                return (ConfigDevices)Properties.Settings.Default.ShowDevices;
            }
            set
            {
                if (Properties.Settings.Default.ShowDevices == (int)value)
                    return;

                Properties.Settings.Default.ShowDevices = (int)value;
                Properties.Settings.Default.Save();
                NotifyPropertyChanged("ShowDevices");
                NotifyPropertyChanged("FoundDevices");
            }
        }

        /// <summary>
        /// Computed on each read. It picks the collection for ShowDevices and then wraps it in a
        /// LINQ ordering. The result is a deferred query over the live collection, not an
        /// ObservableCollection, so the view refreshes only when a change of FoundDevices is
        /// raised. A stored int that is no ConfigDevices member makes it return null.
        /// </summary>
        public IEnumerable<DeviceViewModel> FoundDevices
        {
            get
            {
                var devices = default(IEnumerable<DeviceViewModel>);
                switch (ShowDevices) {
                    case ConfigDevices.All:
                        devices = FoundAll;
                        break;
                    case ConfigDevices.KMPS:
                        devices = FoundScanners;
                        break;
                    case ConfigDevices.Transducer:
                        devices = FoundTransducers;
                        break;
                    case ConfigDevices.KDAQ:
                        devices = FoundKDaqs;
                        break;
                    case ConfigDevices.KIPS:
                        devices = FoundKips;
                        break;
                    default:
                        return null;
                }

                // For example, SortBy Serial with ShowDevices KDAQ yields FoundKDaqs ordered by
                // SerialNumber. OrderBy is stable, so equal keys keep their collection order. An
                // undefined SortBy returns the collection unsorted.
                switch (SortBy) {
                    case DeviceSort.IP:
                        return devices.OrderBy((d) => d.CommSort);
                    case DeviceSort.User:
                        return devices.OrderBy((d) => d.UserString);
                    case DeviceSort.Serial:
                        return devices.OrderBy((d) => d.SerialNumber);
                    default:
                        return devices;
                };
            }
        }

        /// <summary>
        /// The selected device; EditCommand acts on it and is enabled from it.
        /// </summary>
        public DeviceViewModel FoundDevice
        {
            get { return _foundDevice; }
            set
            {
                if (_foundDevice == value)
                    return;

                _foundDevice = value;
                NotifyPropertyChanged("FoundDevice");
            }
        }

        /// <summary>
        /// Text shown to the user; search and edit code set it and reset it to an empty string.
        /// </summary>
        public string Status
        {
            get { return _status; }
            set
            {
                if (_status == value)
                    return;

                _status = value;
                NotifyPropertyChanged("Status");
            }
        }

        /// <summary>
        /// Unlike the other setters, it raises a change even when the value is the same.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                NotifyPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// Also raises FoundDevices, because the ordering is applied only when that property is
        /// read.
        /// </summary>
        public DeviceSort SortBy
        {
            get { return _sortBy; }
            set
            {
                _sortBy = value;
                NotifyPropertyChanged("SortBy");
                NotifyPropertyChanged("FoundDevices");
            }
        }

        #endregion //Properties

        #region Methods

        /// <summary>
        /// Runs one search on HostInterface and returns at once if there is no interface or a
        /// search is already running. Devices collect in local lists and are copied into the
        /// observable collections in the finally block. The view therefore gets one batch,
        /// including the devices found before any exception, while the exception itself still
        /// reaches the caller.
        /// </summary>
        protected async Task FindDevicesAsync()
        {
            if (HostInterface == null)
                return;

            if (Finding)
                return;

            // Clearing comes first, so the list shows empty for the whole search.
            FoundAll.Clear();
            FoundScanners.Clear();
            FoundTransducers.Clear();
            FoundKDaqs.Clear();
            FoundKips.Clear();

            Finding = true;
            var devices = new List<DeviceViewModel>();
            var scanners = new List<DeviceViewModel>();
            var transducers = new List<DeviceViewModel>();
            var kdaqs = new List<DeviceViewModel>();
            var kipses = new List<DeviceViewModel>();
            Status = "Searching for devices...";

            try {
                if (HostInterface is EthernetNetworkInfo) {
                    var ethernetInterface = HostInterface as EthernetNetworkInfo;
                    var finder = new EthernetDeviceFinder(ethernetInterface);
                    var broadcastParams = await finder.FindDevicesAsync();
                    // The finder's parameters are set after its own search has returned; each
                    // broadcast address is then searched with them, and the units that answered
                    // there are walked.
                    broadcastParams.Retries = 3;
                    // The broadcast port is read from application settings on each search.
                    broadcastParams.PortNumber = Properties.Settings.Default.BroadcastPort;
                    // Each broadcast address of the interface is searched in turn with the same
                    // finder, and finder.Devices is walked right after each pass.
                    foreach (var broadcast in ethernetInterface.Broadcasts) {
                        broadcastParams.Address = broadcast;
                        await finder.FindDevicesAsync();

                        foreach (var comm in finder.Devices) {
                            try {
                                // Each unit's own stream gets 8 retries before its view model is
                                // built, more than the 3 set for the broadcast.
                                comm.Stream.Retries = 8;
                                // Whether the unit is a boot unit comes from its comm type through
                                // BootComm.IsBoot, and ConfigType maps that same type to a
                                // category.
                                var device = await DeviceViewModel.Create(comm, DeviceViewModel.ConfigType(comm.Type), BootComm.IsBoot(comm.Type));
                                // A unit whose category is None goes only into the combined list.
                                switch (device.DeviceType) {
                                    case ConfigDeviceType.Scanner:
                                        scanners.Add(device);
                                        break;
                                    case ConfigDeviceType.Transducer:
                                        transducers.Add(device);
                                        break;
                                    case ConfigDeviceType.KDaq:
                                        kdaqs.Add(device);
                                        break;
                                    case ConfigDeviceType.Kips:
                                        kipses.Add(device);
                                        break;
                                }

                                devices.Add(device);
                            }
                            catch (TimeoutException) {
                                comm.ForceClose();
                            }
                        }
                    }

                }
                else if (HostInterface is SerialPortInfo) {
                    // A serial port is probed for a boot unit when it reports one, and for a
                    // regular unit when it reports one. After a regular unit is found, the port is
                    // probed again for a boot unit.
                    var portInfo = HostInterface as SerialPortInfo;
                    var finder = new SerialDeviceFinder(portInfo.PortName);
                    // Search progress is shown through Status by ReportSerialProgress.
                    finder.Progress = ReportSerialProgress;

                    ISerialDeviceComm comm;
                    var commParams = default(SerialCommParams);

                    if (portInfo.HasBootDevice) {
                        var bootComm = new SerialBootComm(portInfo.PortName) { Progress = (progress) => ReportSerialProgress(progress) };
                        // Probes on the scanner RS485 port number. A null result means no boot
                        // unit answered, and nothing is added.
                        commParams = bootComm.FindSerial((int)RS485Port.Scanner);
                        if (commParams != null) {
                            var device = await DeviceViewModel.Create(bootComm, DeviceViewModel.ConfigType(bootComm.Type), true);
                            switch (device.DeviceType) {
                                case ConfigDeviceType.Scanner:
                                    scanners.Add(device);
                                    break;
                                case ConfigDeviceType.Transducer:
                                    transducers.Add(device);
                                    break;
                                case ConfigDeviceType.KDaq:
                                    kdaqs.Add(device);
                                    break;
                                case ConfigDeviceType.Kips:
                                    kipses.Add(device);
                                    break;
                            }

                            devices.Add(device);
                        }
                    }

                    if (portInfo.HasDevice) {
                        commParams = await finder.FindDevicesAsync();
                        if (commParams != null) {
                            // Only the first unit the finder reports is used.
                            comm = finder.Devices.First();
                            var device = await DeviceViewModel.Create((DeviceComm)comm, DeviceViewModel.ConfigType(((DeviceComm)comm).Type), false);
                            switch (device.DeviceType) {
                                case ConfigDeviceType.Scanner:
                                    scanners.Add(device);
                                    break;
                                case ConfigDeviceType.Transducer:
                                    transducers.Add(device);
                                    break;
                                case ConfigDeviceType.KDaq:
                                    kdaqs.Add(device);
                                    break;
                                case ConfigDeviceType.Kips:
                                    kipses.Add(device);
                                    break;
                            }

                            devices.Add(device);
                            // A fresh boot connection on the finder's port checks for a boot unit
                            // alongside the regular one.
                            var bootComm = new SerialBootComm(finder.PortName) { Progress = (progress) => ReportSerialProgress(progress) };
                            commParams = bootComm.FindSerial((int)RS485Port.Scanner);
                            if (commParams != null) {
                                device = await DeviceViewModel.Create(bootComm, DeviceViewModel.ConfigType(bootComm.Type), true);
                                switch (device.DeviceType) {
                                    case ConfigDeviceType.Scanner:
                                        scanners.Add(device);
                                        break;
                                    case ConfigDeviceType.Transducer:
                                        transducers.Add(device);
                                        break;
                                    case ConfigDeviceType.KDaq:
                                        kdaqs.Add(device);
                                        break;
                                    case ConfigDeviceType.Kips:
                                        kipses.Add(device);
                                        break;
                                }

                                devices.Add(device);
                            }
                        }
                    }
                }
            }
            finally {
                // Runs on success and on failure alike, so whatever was collected is published.
                FoundAll.AddRange(devices);
                FoundScanners.AddRange(scanners);
                FoundTransducers.AddRange(transducers);
                FoundKDaqs.AddRange(kdaqs);
                FoundKips.AddRange(kipses);
                NotifyPropertyChanged("FoundDevices");

                // Status is cleared and Finding is released even after an exception, so later
                // searches can start.
                Status = "";
                Finding = false;

                if (_multiClient != null) {
                    _multiClient.Dispose();
                    _multiClient = null;
                }
            }

        }

        /// <summary>
        /// Shows progress only while a serial port is the host interface. For example, port "COM3"
        /// with progress "step 2" gives "Searching for serial device - COM3 step 2".
        /// </summary>
        private void ReportSerialProgress(string progress)
        {
            if (HostInterface is SerialPortInfo) {
                Status = string.Format("Searching for serial device - {0} {1}", (HostInterface as SerialPortInfo).PortName, progress);
            }
        }

        #region Commands

        /// <summary>
        /// Each command is built on its first read and cached in its field.
        /// </summary>
        private RelayCommand _findCommand;
        public ICommand FindCommand
        {
            get
            {
                if (_findCommand == null) {
                    // Enabled only when there is a host interface. A click during a running search
                    // does nothing, because FindDevicesAsync returns early.
                    _findCommand = new RelayCommand(async (x) => await FindDevicesAsync(), (x) => HostInterface != null);
                }

                return _findCommand;
            }
        }

        private RelayCommand _exitCommand;
        public ICommand ExitCommand
        {
            get
            {
                if (_exitCommand == null) {
                    _exitCommand = new RelayCommand(x => Application.Current.Shutdown());
                }

                return _exitCommand;
            }
        }

        private RelayCommand _aboutCommand;
        public ICommand AboutCommand
        {
            get
            {
                if (_aboutCommand == null) {
                    _aboutCommand = new RelayCommand(x => ShowAbout());
                }

                return _aboutCommand;
            }
        }

        private RelayCommand _editCommand;
        public ICommand EditCommand
        {
            get
            {
                if (_editCommand == null) {
                    // Enabled for a selected device that has a category, and not while another
                    // editor is opening.
                    _editCommand = new RelayCommand(async (x) => await EditDevice(FoundDevice), (x) => (FoundDevice != null) && (FoundDevice.DeviceType != ConfigDeviceType.None) && !Opening);
                }

                return _editCommand;
            }
        }

        private RelayCommand _loadCommand;
        public ICommand LoadCommand
        {
            get
            {
                if (_loadCommand == null) {
                    _loadCommand = new RelayCommand(x => LoadSettings());
                }

                return _loadCommand;
            }
        }

        private RelayCommand _updateCommand;
        public ICommand UpdateCommand
        {
            get
            {
                if (_updateCommand == null) {
                    _updateCommand = new RelayCommand(async x => await UpdateDevices());
                }

                return _updateCommand;
            }
        }

        #endregion //Commands

        /// <summary>
        /// Virtual, so a derived view model can show a different about window.
        /// </summary>
        protected virtual void ShowAbout()
        {
            var vm = new AboutViewModel();
            WindowController.Show(vm, true);
        }

        /// <summary>
        /// Settings are saved before the application shuts down, so closing the main window ends
        /// the program even when editor windows are open.
        /// </summary>
        public override void CloseViewModel(Object sender, EventArgs e)
        {
            base.CloseViewModel(sender, e);
            Properties.Settings.Default.Save();
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Opens the editor that fits the device: boot units by transport, other units by category
        /// and transport, and transducers always with the Ethernet editor. A device already being
        /// edited only has its editor brought forward. Every branch runs the same steps in order:
        /// build, InitializeAsync, StartEdit, hook Closed, record in _editVMs, clear IsBusy, show.
        /// A non-boot device with category None matches no branch, and no window opens.
        /// </summary>
        public virtual async Task EditDevice(DeviceViewModel device)
        {
            if (Opening)
                return;

            if (device == null)
                return;

            if (device.Editing) {
                device.ActivateEditor();
                return;
            }

            this.Opening = true;
            var timeout = false;
            this.IsBusy = true;
            this.Status = "Contacting device...";

            if (device.Comm is IEthernetDeviceComm) {
                var ip = (device.Comm as IEthernetDeviceComm).EndPoint.Address;
                // Recorded before the device is contacted. Each handled failure below removes it
                // again, and Edit_Closed removes it when the window closes.
                this._inUseIPs.Add(ip);
            }

            var vm = default(EditViewModel);
            try
            {
                if (device.IsBoot) {
                    if (device.Comm is ISerialDeviceComm) {
                        vm = new EditSerialBootViewModel(device);
                        await vm.InitializeAsync();
                        device.StartEdit(vm);
                        vm.Closed += Edit_Closed;
                        _editVMs.Add(vm);
                        this.IsBusy = false;
                        WindowController.Show(vm);
                    }
                    else {
                        vm = new EditEthernetBootViewModel(device);
                        await vm.InitializeAsync();
                        device.StartEdit(vm);
                        vm.Closed += Edit_Closed;
                        _editVMs.Add(vm);
                        this.IsBusy = false;
                        WindowController.Show(vm);
                    }
                }
                else {
                    if (device.DeviceType == ConfigDeviceType.Transducer) {
                        vm = new EditEthernetTransducerViewModel(device);
                        await vm.InitializeAsync();
                        device.StartEdit(vm);
                        vm.Closed += Edit_Closed;
                        _editVMs.Add(vm);
                        this.IsBusy = false;
                        WindowController.Show(vm);
                    }
                    else if (device.DeviceType == ConfigDeviceType.Scanner) {
                        if (device.Comm is ISerialDeviceComm) {
                            vm = new EditSerialScannerViewModel(device);
                            await vm.InitializeAsync();
                            device.StartEdit(vm);
                            vm.Closed += Edit_Closed;
                            _editVMs.Add(vm);
                            this.IsBusy = false;
                            WindowController.Show(vm);
                        }
                        else {
                            vm = new EditEthernetScannerViewModel(device);
                            await vm.InitializeAsync();
                            device.StartEdit(vm);
                            vm.Closed += Edit_Closed;
                            _editVMs.Add(vm);
                            this.IsBusy = false;
                            WindowController.Show(vm);
                        }
                    }
                    else if ((device.DeviceType == ConfigDeviceType.KDaq) || (device.DeviceType == ConfigDeviceType.Kips)) {
                        if (device.Comm is ISerialDeviceComm) {
                            vm = new EditSerialDaqViewModel(device);
                            await vm.InitializeAsync();
                            device.StartEdit(vm);
                            vm.Closed += Edit_Closed;
                            _editVMs.Add(vm);
                            this.IsBusy = false;
                            WindowController.Show(vm);
                        }
                        else {
                            vm = new EditEthernetDaqViewModel(device);
                            await vm.InitializeAsync();
                            device.StartEdit(vm);
                            vm.Closed += Edit_Closed;
                            _editVMs.Add(vm);
                            this.IsBusy = false;
                            WindowController.Show(vm);
                        }
                    }
                }
            }
            catch (TimeoutException) {
                timeout = true;
                if (device.Comm is IEthernetDeviceComm) {
                    var ip = (device.Comm as IEthernetDeviceComm).EndPoint.Address;
                    if (_inUseIPs.Contains(ip)) {
                        _inUseIPs.Remove(ip);
                    }
                }
            }
            catch (DeviceResultException) {
                device.EndEdit();
                if (vm != null) {
                    vm.Closed -= Edit_Closed;
                }
                if (device.Comm is IEthernetDeviceComm) {
                    var ip = (device.Comm as IEthernetDeviceComm).EndPoint.Address;
                    if (_inUseIPs.Contains(ip)) {
                        _inUseIPs.Remove(ip);
                    }
                }
                IsBusy = false;
            }

            // Lost device: tell the user, drop it from its category list and from FoundAll, end
            // the edit, unhook the handler, and await a reconnect of its stream before clearing
            // IsBusy.
            if (timeout) {
                this.Status = "Could not contact device";
                var msgvm = new MessageViewModel("Lost contact with the device", "Error");
                WindowController.Show(msgvm, true);
                if (device.DeviceType == ConfigDeviceType.Scanner) {
                    FoundScanners.Remove(device);
                }
                else if (device.DeviceType == ConfigDeviceType.Transducer) {
                    FoundTransducers.Remove(device);
                }
                else if (device.DeviceType == ConfigDeviceType.KDaq) {
                    FoundKDaqs.Remove(device);
                }
                else if (device.DeviceType == ConfigDeviceType.Kips) {
                    FoundKips.Remove(device);
                }
                FoundAll.Remove(device);

                device.EndEdit();
                if (vm != null) {
                    vm.Closed -= Edit_Closed;
                }

                await device.Comm.Stream.ReconnectAsync();
                IsBusy = false;
            }
            else
                this.Status = "";

            // Reached after success and after either handled exception. FoundDevices is raised
            // because the collections may have changed.
            this.Opening = false;
            this.Status = "";
            NotifyPropertyChanged("FoundDevices");
        }

        private void LoadSettings()
        {
            // Offers the current filtered and sorted devices whose IsBoot and IsNoDevice are both
            // false.
            var vm = new ChooseSettingsViewModel(FoundDevices.Where((d) => (!d.IsBoot) && (!d.IsNoDevice)));
            WindowController.Show(vm, true);
        }

        /// <summary>
        /// Handler for an editor's Closed event: ends editing, frees the IP and forgets the editor.
        /// After an update or reset it closes every other open editor, waits one second and
        /// searches again. Otherwise a save timeout drops the device from its lists and reconnects
        /// its stream before the list is refreshed.
        /// </summary>
        protected async void Edit_Closed(object sender, EventArgs e)
        {
            var vm = sender as EditViewModel;
            vm.Device.EndEdit();
            if (vm.Device.Comm is IEthernetDeviceComm) {
                var ip = (vm.Device.Comm as IEthernetDeviceComm).EndPoint.Address;
                // List.Remove drops one occurrence and does nothing if the address is absent.
                _inUseIPs.Remove(ip);
            }

            _editVMs.Remove(vm);
            if (vm.Updated || vm.Reset) {
                // Walks a copy, so _editVMs can change while the editors close, as Edit_Closed
                // changes it.
                foreach (var v in _editVMs.ToList()) {
                    v.CloseViewCommand.Execute(null);
                }

                await Task.Delay(1000);
                // Returns at once if a search is already running.
                await FindDevicesAsync();
            }
            else {
                var device = vm.Device;
                if (vm.SaveTimeout) {
                    if (device.DeviceType == ConfigDeviceType.Scanner) {
                        FoundScanners.Remove(device);
                    }
                    else if (device.DeviceType == ConfigDeviceType.Transducer) {
                        FoundTransducers.Remove(device);
                    }
                    else if (device.DeviceType == ConfigDeviceType.KDaq) {
                        FoundKDaqs.Remove(device);
                    }
                    else if (device.DeviceType == ConfigDeviceType.Kips) {
                        FoundKips.Remove(device);
                    }
                    FoundAll.Remove(device);
                    await vm.Device.Comm.Stream.ReconnectAsync();
                }
                NotifyPropertyChanged("FoundDevices");
            }
        }

        /// <summary>
        /// Offers the update chooser the filtered devices whose IsBoot and IsNoDevice are both
        /// false. It reads vm.Updated once Show returns, and if that is true it waits 500 ms and
        /// searches again.
        /// </summary>
        protected virtual async Task UpdateDevices()
        {
            var vm = new ChooseUpdateViewModel();
            await vm.InitializeAsync(FoundDevices.Where((d) => (!d.IsBoot) && (!d.IsNoDevice)));
            WindowController.Show(vm, true);
            if (vm.Updated) {
                await Task.Delay(500);
                await FindDevicesAsync();
            }
        }

        #endregion //Methods
    }
}
