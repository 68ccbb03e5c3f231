using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;

namespace GalveLix
{
    /// <summary>
    /// Base for device settings. Values read from the device are stored directly in the fields.
    /// Values set through the properties raise a change flag, so SetSettings sends only those
    /// values.
    /// </summary>
    public abstract class DeviceSettings : BaseViewModel, IDeviceSettings
    {
        #region Xml Name

        /// <summary>
        /// Root name.
        /// </summary>
        private readonly static XName RootXName = "Settings";
        /// <summary>
        /// Device type name.
        /// </summary>
        private readonly static XName TypeXName = "DeviceType";

        /// <summary>
        /// General config elements.
        /// </summary>
        private readonly static XName OptionsXName = "General";
        private readonly static XName AddressXName = "Address";
        private readonly static XName PressureUnitXName = "PressureUnit";
        private readonly static XName TemperatureUnitXName = "TemperatureUnit";
        private readonly static XName IenaKeyXName = "IENAKey";
        private readonly static XName IenaEndXName = "IENAEnd";
        private readonly static XName IenaStatusXName = "IENAStatus";
        #endregion

        #region Fields

        private bool _addressChanged;
        private byte _address;
        private bool _pressureUnitChanged;
        private PressureUnit _pressureUnit;
        private bool _temperatureUnitChanged;
        private TemperatureUnit _temperatureUnit;
        private bool _ienaKeyChanged;
        private ushort _ienaKey;
        private bool _ienaEndChanged;
        private ushort _ienaEnd;
        private bool _ienaStatusChanged;
        private ushort _ienaStatus;
        #endregion

        #region Properties
        protected abstract ConfigDeviceType SettingsType { get; }
        #endregion

        #region Constructor
        /// <summary>
        /// InitializeAsync uses both objects, so neither may be null.
        /// </summary>
        protected DeviceSettings(IDeviceSettings commSettings, DeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
            CommSettings = commSettings;
        }
        #endregion

        #region IDevicesSettings
        /// <summary>
        /// Reads all general settings into the backing fields, not through the setters, so nothing
        /// read here counts as a change for SetSettings.
        /// </summary>
        public virtual async Task InitializeAsync(DeviceComm comm)
        {
            // Read device information.
            await DeviceInfo.InitializeAsync(comm);

            // Read general settings.
            _address = await comm.RepeatAsync(() => comm.ReadAddress());
            _pressureUnit = await comm.RepeatAsync(() => comm.ReadPressureUnit());
            _temperatureUnit = await comm.RepeatAsync(() => comm.ReadTemperatureUnit());
            _ienaKey = await comm.RepeatAsync(() => comm.ReadIenaKey());
            _ienaEnd = await comm.RepeatAsync(() => comm.ReadIenaEnd());

            // A scanner whose firmware is older than ScannerComm.MinIenaStatusVersion is not asked
            // for the IENA status. The value is held at 0 and HasIenaStatus reports false.
            if (comm is ScannerComm && Firmware < ScannerComm.MinIenaStatusVersion)
            {
                HasIenaStatus = false;
                _ienaStatus = 0;
            }
            else
            {
                HasIenaStatus = true;
                _ienaStatus = await comm.RepeatAsync(() => comm.ReadIenaStatus());
            }

            // Read comm settings.
            await CommSettings.InitializeAsync(comm);
        }

        /// <summary>
        /// Interface for serial comm configuration.
        /// </summary>
        public IDeviceSettings CommSettings { get; private set; }
        #endregion

        #region Properties
        /// <summary>
        /// Device information.
        /// </summary>
        public DeviceInfo DeviceInfo { get; private set; }
        /// <summary>
        /// Firmware Version.
        /// </summary>
        public FirmwareVersion Firmware
        {
            get { return DeviceInfo.Firmware; }
        }

        /// <summary>
        /// True if the device supports the IENA status.
        /// </summary>
        public bool HasIenaStatus { get; private set; }
        /// <summary>
        /// Returns the device address.
        /// </summary>
        public byte Address
        {
            get { return _address; }
            set
            {
                // When the value is unchanged, the change flag is not raised, so SetSettings will
                // not resend the address.
                if (_address == value)
                {
                    return;
                }
                _address = value;
                _addressChanged = true;
                NotifyPropertyChanged("Address");
            }
        }

        /// <summary>
        /// Current pressure unit.
        /// </summary>
        public PressureUnit PressureUnit
        {
            get { return _pressureUnit; }
        }
        
        /// <summary>
        /// If true, the displayed pressure is PSI, otherwise it is Bar.
        /// </summary>
        public virtual bool IsPsi
        {
            // Any unit other than Psi reads as false here.
            get { return _pressureUnit == PressureUnit.Psi; }
            set
            {
                // Setting false always selects Bar, even if the device reported another unit.
                PressureUnit newUnit = value ? PressureUnit.Psi : PressureUnit.Bar;
                // When the unit is unchanged, no flag is raised and no notification is sent.
                if (newUnit.Equals(_pressureUnit))
                {
                    return;
                }
                _pressureUnit = newUnit;
                _pressureUnitChanged = true;
                // Both the flag and the unit property are notified, because a view may bind to
                // either.
                NotifyPropertyChanged("IsPsi");
                NotifyPropertyChanged("PressureUnit");
            }
        }

        /// <summary>
        /// Current temperature unit.
        /// </summary>
        public TemperatureUnit TemperatureUnit
        {
            get { return _temperatureUnit; }
        }

        /// <summary>
        /// If true, the displayed temperature is Fahrenheit, otherwise it is Centigrate.
        /// </summary>
        public virtual bool IsFarenheit
        {
            get { return _temperatureUnit == TemperatureUnit.F; }
            set
            {
                // Setting false always selects C.
                TemperatureUnit newUnit = value ? TemperatureUnit.F : TemperatureUnit.C;
                if (newUnit.Equals(_temperatureUnit))
                {
                    return;
                }
                _temperatureUnit = newUnit;
                _temperatureUnitChanged = true;
                NotifyPropertyChanged("IsFarenheit");
                NotifyPropertyChanged("TemperatureUnit");
            }
        }

        /// <summary>
        /// IENA key.
        /// </summary>
        public UInt16 IenaKey
        {
            get { return _ienaKey; }
            set
            {
                if (_ienaKey == value)
                {
                    return;
                }
                _ienaKey = value;
                _ienaKeyChanged = true;
                NotifyPropertyChanged("IenaKey");
            }
        }

        /// <summary>
        /// IENA end.
        /// </summary>
        public UInt16 IenaEnd
        {
            get { return _ienaEnd; }
            set
            {
                if (_ienaEnd == value)
                {
                    return;
                }
                _ienaEnd = value;
                _ienaEndChanged = true;
                NotifyPropertyChanged("IenaEnd");
            }
        }

        /// <summary>
        /// IENA status.
        /// </summary>
        public UInt16 IenaStatus
        {
            get { return _ienaStatus; }
            set
            {
                if (_ienaStatus == value)
                {
                    return;
                }
                _ienaStatus = value;
                _ienaStatusChanged = true;
                NotifyPropertyChanged("IenaStatus");
            }
        }
        #endregion;

        #region Xml Related
        /// <summary>
        /// Writes current settings to Xml.
        /// </summary>
        /// <param name="doc">XDocument to be written to.</param>
        public virtual void ToXml(XDocument doc)
        {
            // An XDocument allows only one root element, so doc must have no root yet or this Add
            // throws InvalidOperationException.
            doc.Add(new XElement(RootXName));
            // The type element lets FromXml reject a file saved for another device type.
            doc.Root.Add(new XElement(TypeXName, SettingsType.ToString()));

            // Units are written as their enum names. FromXml reads them back by prefix, not by
            // exact name.
            XElement options = new XElement(OptionsXName,
                new XElement(AddressXName, Address),
                new XElement(PressureUnitXName, PressureUnit),
                new XElement(TemperatureUnitXName, TemperatureUnit),
                new XElement(IenaKeyXName, IenaKey),
                new XElement(IenaEndXName, IenaEnd),
                new XElement(IenaStatusXName, IenaStatus)
                );
            doc.Root.Add(options);
        }

        /// <summary>
        ///  Reads and set settings from the XDcoument.
        /// </summary>
        /// <param name="doc">XDocument to be read from.</param>
        public virtual bool? FromXml(XDocument doc)
        {
            var typeEl = doc.Root.Element(TypeXName);
            if (typeEl == null)
            {
                return false;
            }

            ConfigDeviceType newType;
            if (!Enum.TryParse((string)typeEl, out newType))
            {
                return false;
            }
            if (newType != SettingsType)
            {
                return null;
            }

            // Comm settings are parsed before the general options.
            var result = CommSettings.FromXml(doc);
            if (result != true) // Only continue parsing if the comm parsing was completely successful.
            {
                return result;
            }

            try
            {
                // Device options.
                var options = doc.Root.Element(OptionsXName);
                // The values are assigned through the properties, so each one that differs from
                // the current value raises its change flag and is sent by the next SetSettings.
                // The conversion to uint throws FormatException for non-numeric text. A missing
                // element throws ArgumentNullException, a missing section or unit text
                // NullReferenceException; both give false. The narrowing cast is unchecked by
                // default, so 300 becomes 44.
                Address = (byte)(uint)options.Element(AddressXName);
                string pressureUnitText = (string)options.Element(PressureUnitXName);
                string temperatureUnitText = (string)options.Element(TemperatureUnitXName);
                // The comparison ignores case, so "PSI" and "Psi" both give Psi. Any other text
                // gives Bar.
                IsPsi = pressureUnitText.ToLowerInvariant().StartsWith("psi");
                // Any text starting with "f" or "F" gives Fahrenheit. Anything else gives
                // Centigrade.
                IsFarenheit = temperatureUnitText.ToLowerInvariant().StartsWith("f");
                // The same unchecked narrowing applies here: 70000 becomes 4464.
                IenaKey = (ushort)(uint)options.Element(IenaKeyXName);
                IenaEnd = (ushort)(uint)options.Element(IenaEndXName);
                IenaStatus = (ushort)(uint)options.Element(IenaStatusXName);
                result = true;
            }
            catch (FormatException)
            {
                result = false;
            }
            catch (Exception e) when (e is ArgumentException || e is NullReferenceException)
            {
                result = false;
            }
            return result;
        }
        #endregion

        #region SetSettings
        /// <summary>
        /// Save current settings into device.  Only send the modified parameters. Does not store the
        /// comm settings. 
        /// Remark: The serial comm settings will be sent separately.
        /// </summary>
        public virtual async Task<bool> SetSettings(DeviceComm comm)
        {
            bool reset = false;
            // Each value is sent only when its setter saw a different value since it was last
            // loaded.
            if (_addressChanged)
            {
                await comm.RepeatAsync(() => comm.SetAddress(Address));
                reset = true;
            }
            if (_pressureUnitChanged)
            {
                await comm.RepeatAsync(() => comm.SetPressureUnit(PressureUnit));
            }
            if (_temperatureUnitChanged)
            {
                await comm.RepeatAsync(() => comm.SetTemperatureUnit(TemperatureUnit));
            }
            if (_ienaKeyChanged)
            {
                await comm.RepeatAsync(() => comm.SetIenaKey(IenaKey));
            }
            if (_ienaEndChanged)
            {
                await comm.RepeatAsync(() => comm.SetIenaEnd(IenaEnd));
            }
            if (_ienaStatusChanged)
            {
                await comm.RepeatAsync(() => comm.SetIenaStatus(IenaStatus));
            }
            return reset;
        }
        #endregion

        #region Misc
        /// <summary>
        /// Verifies current settings, returns true if settings are verified.
        /// Overloads replace value if found incorrect.
        /// </summary>
        /// <returns>true if settings are verified.</returns>
        public virtual bool VerifySettings()
        {
            // The base class accepts all values; derived classes may override this to check and
            // correct them.
            return true;
        }
        #endregion
    }
}
