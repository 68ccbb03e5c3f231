/*
 * Holds a scanner's configuration in memory and moves it between the device, an XML document and
 * the user interface. InitializeAsync reads every value from the device through ScannerComm,
 * builds the module list and the channel numbering, and must run before the other members, which
 * rely on the lists and fields it fills. Each property setter stores its value, sets a matching
 * dirty flag and raises change notifications, so SetSettings writes back only what was edited,
 * plus the default mode, which it writes on every call. ToXml and FromXml save and load the same
 * values under a "Scanner" element, and VerifySettings rejects combinations the firmware cannot
 * handle before a write. Many reads and writes are gated on firmware capabilities such as heater,
 * bake, motor purge, line pressure, Modbus and high/low speed.
 */
namespace GalveLix
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Ixbelio.DevicesAsync;
    using Ixbelio.Framework;
    using Ixbelio.Measurement;
    using Ixbelio.WpfControls;

    /// <summary>
    /// Scanner-specific settings layered on DeviceSettings: most values keep a private field plus a
    /// bool dirty flag that only the property setter raises, and SetSettings consults those flags
    /// to decide which commands to send.
    /// </summary>
    public class ScannerSettings : DeviceSettings
    {
        /// <summary>
        /// Passes a new ScannerInfo to the base together with the communication settings.
        /// AvailableFormats is built with ToList, so it is a separate list and InitializeAsync can
        /// remove an entry without touching ScannerComm.StreamFormats. Modules starts empty and is
        /// filled only by InitializeAsync.
        /// </summary>
        public ScannerSettings(IDeviceSettings commSettings)
            : base(commSettings, new ScannerInfo())
        {
            this.AvailableFormats = ScannerComm.StreamFormats.ToList();
            this.Modules = new List<ScannerModuleSettings>();
        }

        /// <summary>
        /// Reads the whole configuration from the device in a fixed order. Every device call goes
        /// through RepeatAsync. Reads for optional hardware are skipped when the firmware lacks the
        /// feature, and in that case the fields keep their defaults.
        /// </summary>
        public override async Task InitializeAsync(DeviceComm comm)
        {
            // The cast throws if comm is not a ScannerComm. The stored reference is used later by
            // SetSettings for the high/low speed command, so that write depends on this method
            // having run.
            this.scannerComm = (ScannerComm)comm;
            ScannerComm iaComm = this.scannerComm;
            await base.InitializeAsync(iaComm);

            // These two counts are used only at the end of this method, to create one
            // ScannerModuleSettings per module slot and to number the channels.
            int maxModules = await iaComm.RepeatAsync(() => iaComm.ReadMaxModules());
            int numSensorsPerModule = await iaComm.RepeatAsync(() => iaComm.ReadNumSensorsPerModule());

            // Read default mode.
            this.mode = await iaComm.RepeatAsync(() => iaComm.ReadDefaultMode());
            
            // FutureMode acts as an upper bound on valid modes. Any value read at or above it is
            // replaced by Normal, and Normal is immediately written back to the device as the
            // default mode.
            if (this.mode >= ScannerMode.FutureMode)
            {
                // Mode read in error.  Try setting to normal mode.
                this.mode = ScannerMode.Normal;
                await iaComm.RepeatAsync(() => iaComm.SetDefaultMode(this.mode));
            }

            // Newer firmware reports its own list of pressure sampling rates. The second argument
            // is a callback that reconnects the stream. The high-speed flag is inferred from the
            // list: it is true when the first entry equals the first entry of either the Hi or the
            // HiEvery table.
            if (this.Firmware >= ScannerComm.MinSamplingListVersion)
            {
                this.SampleRates = await iaComm.RepeatAsync(() => iaComm.GetPressureSamplingRates(true, () => iaComm.Stream.ReconnectAsync()));
                this.highSpeedMode = (this.SampleRates[0] == ScannerComm.PressureSamplingRatesHi[0])
                    || (this.SampleRates[0] == ScannerComm.PressureSamplingRatesHiEvery[0]);
                var sampleRate = await iaComm.RepeatAsync(() => iaComm.ReadPressureSamplingRate(true));
                // IndexOf returns -1 when the device's current rate is not in the reported list.
                // In that case the index falls back to 0, the first listed rate, instead of
                // leaving an invalid index.
                this.sampleRateInd = this.SampleRates.IndexOf(sampleRate);
                if (this.sampleRateInd < 0)
                {
                    this.sampleRateInd = 0;
                }
            }
            else
            {
                // Older firmware has no rate list, so the fixed Hi table is used, and high-speed
                // mode is assumed to be on.
                this.SampleRates = ScannerComm.PressureSamplingRatesHi.ToList();
                this.highSpeedMode = true;
                // Read pressure sampling rate.
                var sampleRate = await iaComm.RepeatAsync(() => iaComm.ReadPressureSamplingRate(false));
                // Same fallback as above: a rate missing from the Hi table selects index 0.
                this.sampleRateInd = this.SampleRates.IndexOf(sampleRate);
                if (this.sampleRateInd < 0)
                {
                    this.sampleRateInd = 0;
                }
            }

            // Read temperature sampling time.
            this.temperatureSamplingTime = await iaComm.RepeatAsync(() => iaComm.ReadTemperatureSamplingTime());

            // Read format.
            this.streamFormat = await iaComm.RepeatAsync(() => iaComm.ReadFormat());

            // Sync and address stamp flags are read unconditionally, whatever the firmware.
            this.syncStamp = await iaComm.RepeatAsync(() => iaComm.ReadSyncStamp());
            this.addressStamp = await iaComm.RepeatAsync(() => iaComm.ReadAddressStamp());

            // Read time stamp.
            this.timestampFormat = await iaComm.RepeatAsync(() => iaComm.ReadTimeStamp());

            // Read strings.
            if (this.Firmware >= ScannerComm.MinScannerUserStringVersion)
            {
                // The four user strings are read by slot number 0 to 3 only on firmware that
                // supports them. On older firmware the fields stay null until the normalization
                // below.
                this.string0 = await iaComm.RepeatAsync(() => iaComm.ReadUserString(0));
                this.string1 = await iaComm.RepeatAsync(() => iaComm.ReadUserString(1));
                this.string2 = await iaComm.RepeatAsync(() => iaComm.ReadUserString(2));
                this.string3 = await iaComm.RepeatAsync(() => iaComm.ReadUserString(3));
            }
            // Each user string is normalized the same way: null becomes an empty string, and a
            // string whose first character has code 0xff is also cleared. After this block none of
            // the four fields is null, which the property comparisons and XML code can rely on.
            if (this.string0 == null)
            {
                this.string0 = "";
            }
            else if (this.string0.Length > 0 && this.string0[0] == 0xff)
            {
                this.string0 = "";
            }
            // Same null / 0xff normalization for slot 1.
            if (this.string1 == null)
            {
                this.string1 = "";
            }
            else if (this.string1.Length > 0 && this.string1[0] == 0xff)
            {
                this.string1 = "";
            }
            // Same null / 0xff normalization for slot 2.
            if (this.string2 == null)
            {
                this.string2 = "";
            }
            else if (this.string2.Length > 0 && this.string2[0] == 0xff)
            {
                this.string2 = "";
            }
            // Same null / 0xff normalization for slot 3.
            if (this.string3 == null)
            {
                this.string3 = "";
            }
            else if (this.string3.Length > 0 && this.string3[0] == 0xff)
            {
                this.string3 = "";
            }

            // Read modbus lock, if applicable.
            if (ScannerFirmwareVersion.HasModbus(this.Firmware))
            {
                // Any exception from reading the Modbus lock is swallowed, and the lock is treated
                // as off rather than failing the whole initialization.
                try
                {
                    this.modbusLock = await iaComm.RepeatAsync(() => iaComm.ReadModbusLock());
                }
                catch
                {
                    this.modbusLock = false;
                }
            }
            else
            {
                this.modbusLock = false;
            }

            // On firmware below MinIena64Version the last entry of AvailableFormats is removed, so
            // the formats offered depend on the firmware. This removes whatever format is last in
            // the list, so it relies on the ordering of ScannerComm.StreamFormats.
            if (this.Firmware < ScannerComm.MinIena64Version)
            {
                this.AvailableFormats.RemoveAt(this.AvailableFormats.Count - 1);
            }

            // Thermostat values are read only on heater firmware. Bake values are nested inside,
            // so they are read only when the firmware has both heater and bake support.
            if (this.Firmware.HasHeater)
            {
                // Read heater channel.
                this.thermostatChannel = await iaComm.RepeatAsync(() => iaComm.ReadThermostatRefChannel());

                // Read heater temperature.
                this.thermostatTemperature = await iaComm.RepeatAsync(() => iaComm.ReadThermostatTemperature());

                if (this.Firmware.HasBake)
                {
                    // Read bake temperature, if applicable.
                    this.bakeTemperature = await iaComm.RepeatAsync(() => iaComm.ReadBakeTemperature());

                    // Read bake time, if applicable.
                    this.bakeTime = await iaComm.RepeatAsync(() => iaComm.ReadBakeTime());
                }
            }

            // The purge pin state is read only when the firmware supports motor purge.
            if (this.Firmware.HasMotorPurge)
            {
                // Read purge pin state
                this.isPurgePinEnabled = await iaComm.RepeatAsync(() => iaComm.GetPurgePinEnable());
            }

            // The three pressures and the two flags in this group are read only when the firmware
            // has line pressure support. They are the same five values that SetSettings writes
            // under the same condition.
            if (this.Firmware.HasLinePressure)
            {
                this.maxLinePressure = await iaComm.RepeatAsync(() => iaComm.ReadMaxLinePressure());

                this.maxEncLinePressure = await iaComm.RepeatAsync(() => iaComm.ReadMaxLinePressureEnclosure());

                this.purgeSlidePressure = await iaComm.RepeatAsync(() => iaComm.ReadSolenoidSlidePressure());

                // Read enclosure vent
                this.enclosureVent = await iaComm.RepeatAsync(() => iaComm.ReadEnclosureVent());

                // Read cal input enable
                this.calInput = await iaComm.RepeatAsync(() => iaComm.ReadCalInput());
            }

            // A settings object is created and initialized for every module slot up to maxModules,
            // present or not. Whether a module actually exists is decided by that module's own
            // IsPresent.
            for (int module = 0; module < maxModules; ++module)
            {
                ScannerModuleSettings m = new ScannerModuleSettings(iaComm, module, this.Firmware);
                await m.InitializeAsync();
                this.Modules.Add(m);
            }

            // Build list of channels.
            this.Channels = new List<int>();
            // c counts every sensor slot, so absent modules leave gaps in the channel numbers.
            // Example with 3 modules of 16 sensors and module 1 absent: channels 0 to 15 are
            // added, 16 to 31 are skipped, and 32 to 47 are added.
            int c = 0;

            for (int m = 0; m < maxModules; ++m)
            {
                if (this.DoesModuleExist(m))
                {
                    for (int i = 0; i < numSensorsPerModule; ++i)
                    {
                        this.Channels.Add(c);
                        ++c;
                    }
                }
                else
                {
                    c += numSensorsPerModule;
                }
            }
        }

        /// <summary>
        /// Indexed by module number, in the same order InitializeAsync created the modules.
        /// </summary>
        public List<ScannerModuleSettings> Modules { get; private set; }

        /// <summary>
        /// Only valid after InitializeAsync has filled Modules. Any index outside 0 to
        /// Modules.Count - 1 throws from the list indexer.
        /// </summary>
        public bool DoesModuleExist(int module)
        {
            return this.Modules[module].IsPresent;
        }

        /// <summary>
        /// Global channel numbers of the sensors on present modules only, in ascending order, with
        /// gaps where modules are missing.
        /// </summary>
        public List<int> Channels { get; private set; }

        public bool HasNewTempSampling { get; private set; }

        /// <summary>
        /// Computed from Firmware on every read; nothing is cached.
        /// </summary>
        public bool HasModbus
        {
            get { return ScannerFirmwareVersion.HasModbus(this.Firmware); }
        }

        /// <summary>
        /// Mode has no dirty flag, because SetSettings writes the default mode on every call. The
        /// setter also notifies ModeIndex, since that property is derived from Mode.
        /// </summary>
        public ScannerMode Mode
        {
            get
            {
                return this.mode;
            }

            set
            {
                if (this.mode == value)
                {
                    return;
                }

                this.mode = value;
                this.NotifyPropertyChanged("Mode");
                this.NotifyPropertyChanged("ModeIndex");
            }
        }

        /// <summary>
        /// Integer view of Mode for index-based selection. The setter casts without a range check,
        /// so an out-of-range number is stored as an undefined enum value.
        /// </summary>
        public int ModeIndex
        {
            get
            {
                return (int)this.Mode;
            }

            set
            {
                this.Mode = (ScannerMode)value;
            }
        }

        /// <summary>
        /// Position in SampleRates, not a rate in Hz. SetSettings sends this index to the device.
        /// Setting it to the value it already has is ignored and does not mark a change.
        /// </summary>
        public int SampleRateInd
        {
            get
            {
                return this.sampleRateInd;
            }

            set
            {
                if (this.sampleRateInd == value)
                {
                    return;
                }

                this.sampleRateInd = value;
                this.sampleRateChanged = true;
                this.NotifyPropertyChanged("SampleRateInd");
            }
        }

        /// <summary>
        /// Rebuilt by GetSamplingRates when the speed mode or the temperature sampling choice
        /// changes on newer firmware.
        /// </summary>
        public List<int> SampleRates { get; private set; }

        /// <summary>
        /// On firmware with rate lists, changing the speed mode swaps SampleRates for the Hi or Lo
        /// table. SampleRateInd keeps its number, so it then points at the same position in the new
        /// table.
        /// </summary>
        public bool HighSpeedMode
        {
            get
            {
                return this.highSpeedMode;
            }

            set
            {
                if (this.highSpeedMode == value)
                {
                    return;
                }

                this.highSpeedMode = value;
                this.speedModeChanged = true;
                this.NotifyPropertyChanged("HighSpeedMode");

                if (this.Firmware >= ScannerComm.MinSamplingListVersion)
                {
                    this.GetSamplingRates();
                }
            }
        }

        /// <summary>
        /// On newer firmware, the rate table depends on whether temperature is sampled every
        /// sample. The table is therefore rebuilt only when the value moves into or out of
        /// EverySampleTime. A change between two other times keeps the current list.
        /// </summary>
        public ScannerTemperatureSamplingTime TemperatureSamplingTime
        {
            get
            {
                return this.temperatureSamplingTime;
            }

            set
            {
                if (this.temperatureSamplingTime == value)
                {
                    return;
                }

                // The old value is captured before the field is overwritten, so that a switch away
                // from EverySampleTime can also be detected.
                var old = this.temperatureSamplingTime;
                var newTime = value;

                this.temperatureSamplingTime = value;
                this.temperatureSamplingTimeChanged = true;
                this.NotifyPropertyChanged("TemperatureSamplingTime");
                this.NotifyPropertyChanged("TemperatureTimeIndex");

                // Both sides of the switch are checked. Example: going from EverySampleTime to
                // PerSecond matches on the old value, and the table changes from an Every variant
                // to a plain one.
                if (this.Firmware >= ScannerComm.MinSamplingListVersion)
                {
                    if (newTime == ScannerTemperatureSamplingTime.EverySampleTime
                        || old == ScannerTemperatureSamplingTime.EverySampleTime)
                    {
                        this.GetSamplingRates();
                    }
                }
            }
        }

        /// <summary>
        /// Integer view of TemperatureSamplingTime. Assignments go through that property's setter,
        /// so they get the same dirty flag and table rebuild.
        /// </summary>
        public int TemperatureTimeIndex
        {
            get
            {
                return (int)this.TemperatureSamplingTime; 
            }

            set
            {
                this.TemperatureSamplingTime = (ScannerTemperatureSamplingTime)value;
            }
        }

        /// <summary>
        /// The setter also notifies IsIena and FormatIndex, because both are derived from
        /// StreamFormat.
        /// </summary>
        public ScannerStreamFormat StreamFormat
        {
            get
            {
                return this.streamFormat;
            }

            set
            {
                if (this.streamFormat == value)
                {
                    return;
                }

                this.streamFormat = value;
                this.streamFormatChanged = true;
                this.NotifyPropertyChanged("StreamFormat");
                this.NotifyPropertyChanged("IsIena");
                this.NotifyPropertyChanged("FormatIndex");
            }
        }

        /// <summary>
        /// Integer view of StreamFormat. The cast does not check the range, and the index must
        /// match the order of ScannerComm.StreamFormats for ToXml to store the right string.
        /// </summary>
        public int FormatIndex
        {
            get
            {
                return (int)this.StreamFormat;
            }

            set
            {
                this.StreamFormat = (ScannerStreamFormat)value;
            }
        }

        /// <summary>
        /// True for both Iena and Iena8. Only Iena8 is subject to the 125 Hz limit in
        /// VerifySettings.
        /// </summary>
        public bool IsIena
        {
            get
            {
                return (this.StreamFormat == ScannerStreamFormat.Iena) || (this.StreamFormat == ScannerStreamFormat.Iena8);
            }
        }

        /// <summary>
        /// Format names offered for selection, possibly shortened by one entry in InitializeAsync
        /// on older firmware.
        /// </summary>
        public List<string> AvailableFormats { get; private set; }

        public bool SyncStamp
        {
            get
            {
                return this.syncStamp;
            }

            set
            {
                if (this.syncStamp == value)
                {
                    return;
                }

                this.syncStamp = value;
                this.syncStampChanged = true;
                this.NotifyPropertyChanged("SyncStamp");
            }
        }

        public bool AddressStamp
        {
            get
            {
                return this.addressStamp;
            }

            set
            {
                if (this.addressStamp == value)
                {
                    return;
                }

                this.addressStamp = value;
                this.addressStampChanged = true;
                this.NotifyPropertyChanged("AddressStamp");
            }
        }

        public TimestampFormat TimestampFormat
        {
            get
            {
                return this.timestampFormat;
            }

            set
            {
                if (this.timestampFormat == value)
                {
                    return;
                }

                this.timestampFormat = value;
                this.timestampFormatChanged = true;
                this.NotifyPropertyChanged("TimestampFormat");
                this.NotifyPropertyChanged("TimestampIndex");
            }
        }

        public int TimestampIndex
        {
            get
            {
                return (int)this.TimestampFormat;
            }
            
            set
            {
                this.TimestampFormat = (TimestampFormat)value;
            }
        }

        /// <summary>
        /// Each of the setters below follows the same pattern: an equal value returns early,
        /// otherwise the field is stored, its dirty flag is set and one notification is raised.
        /// Assigning an unchanged value never causes a device write.
        /// </summary>
        public int ThermostatChannel
        {
            get
            {
                return this.thermostatChannel;
            }

            set
            {
                if (this.thermostatChannel == value)
                {
                    return;
                }

                this.thermostatChannel = value;
                this.thermostatChannelChanged = true;
                this.NotifyPropertyChanged("ThermostatChannel");
            }
        }

        public int ThermostatTemperature
        {
            get
            {
                return this.thermostatTemperature;
            }

            set
            {
                if (this.thermostatTemperature == value)
                {
                    return;
                }

                this.thermostatTemperature = value;
                this.thermostatTemperatureChanged = true;
                this.NotifyPropertyChanged("ThermostatTemperature");
            }
        }

        public int BakeTemperature
        {
            get
            {
                return this.bakeTemperature;
            }

            set
            {
                if (this.bakeTemperature == value)
                {
                    return;
                }

                this.bakeTemperature = value;
                this.bakeTemperatureChanged = true;
                this.NotifyPropertyChanged("BakeTemperature");
            }
        }

        public int BakeTime
        {
            get
            {
                return this.bakeTime;
            }

            set
            {
                if (this.bakeTime == value)
                {
                    return;
                }

                this.bakeTime = value;
                this.bakeTimeChanged = true;
                this.NotifyPropertyChanged("BakeTime");
            }
        }

        /// <summary>
        /// The purge pin flag is written by SetSettings only on firmware with motor purge.
        /// </summary>
        public bool IsPurgePinEnabled
        {
            get
            {
                return this.isPurgePinEnabled;
            }

            set
            {
                if (this.isPurgePinEnabled == value)
                {
                    return;
                }

                this.isPurgePinEnabled = value;
                this.purgePinChanged = true;
                this.NotifyPropertyChanged("IsPurgePinEnabled");
            }
        }

        /// <summary>
        /// The line pressures are held as double in the current pressure unit. They are narrowed to
        /// float when sent to the device.
        /// </summary>
        public double MaxLinePressure
        {
            get
            {
                return this.maxLinePressure;
            }

            set
            {
                if (this.maxLinePressure == value)
                {
                    return;
                }

                this.maxLinePressure = value;
                this.maxLinePressureChanged = true;
                this.NotifyPropertyChanged("MaxLinePressure");
            }
        }

        public double MaxEncLinePressure
        {
            get
            {
                return this.maxEncLinePressure;
            }

            set
            {
                if (this.maxEncLinePressure == value)
                {
                    return;
                }

                this.maxEncLinePressure = value;
                this.maxEncLinePressureChanged = true;
                this.NotifyPropertyChanged("MaxEncLinePressure");
            }
        }

        public double PurgeSlidePressure
        {
            get
            {
                return this.purgeSlidePressure;
            }

            set
            {
                if (this.purgeSlidePressure == value)
                {
                    return;
                }

                this.purgeSlidePressure = value;
                this.purgeSlidePressureChanged = true;
                this.NotifyPropertyChanged("PurgeSlidePressure");
            }
        }

        public bool EnclosureVent
        {
            get
            {
                return this.enclosureVent;
            }

            set
            {
                if (this.enclosureVent == value)
                {
                    return;
                }

                this.enclosureVent = value;
                this.enclosureVentChanged = true;
                this.NotifyPropertyChanged("EnclosureVent");
            }
        }

        public bool CalInput
        {
            get
            {
                return this.calInput;
            }

            set
            {
                if (this.calInput == value)
                {
                    return;
                }

                this.calInput = value;
                this.calInputChanged = true;
                this.NotifyPropertyChanged("CalInput");
            }
        }

        public string String0
        {
            get
            {
                return this.string0;
            }

            set
            {
                if (this.string0 == value)
                {
                    return;
                }

                this.string0 = value;
                this.string0Changed = true;
                this.NotifyPropertyChanged("String0");
            }
        }

        public string String1
        {
            get
            {
                return this.string1;
            }

            set
            {
                if (this.string1 == value)
                {
                    return;
                }

                this.string1 = value;
                this.string1Changed = true;
                this.NotifyPropertyChanged("String1");
            }
        }

        public string String2
        {
            get
            {
                return this.string2;
            }

            set
            {
                if (this.string2 == value)
                {
                    return;
                }

                this.string2 = value;
                this.string2Changed = true;
                this.NotifyPropertyChanged("String2");
            }
        }

        public string String3
        {
            get
            {
                return this.string3;
            }

            set
            {
                if (this.string3 == value)
                {
                    return;
                }

                this.string3 = value;
                this.string3Changed = true;
                this.NotifyPropertyChanged("String3");
            }
        }

        public bool ModbusLock
        {
            get
            {
                return this.modbusLock;
            }

            set
            {
                if (this.modbusLock == value)
                {
                    return;
                }

                this.modbusLock = value;
                this.modbusLockChanged = true;
                this.NotifyPropertyChanged("ModbusLock");
            }
        }

        /// <summary>
        /// Switching units converts the three stored pressures from the previous unit to the new
        /// one. The assignments go through the setters, so any value that actually changes is
        /// flagged and will be written to the device. When the previous unit is null, nothing is
        /// converted.
        /// </summary>
        public override bool IsPsi
        {
            get
            {
                return base.IsPsi;
            }

            set
            {
                // The unit must be captured before base.IsPsi changes it; otherwise the conversion
                // would run from the new unit to itself.
                var old = this.PressureUnit;

                base.IsPsi = value;

                if (old != null)
                {
                    this.MaxLinePressure = new Pressure(this.MaxLinePressure, old).Convert(this.PressureUnit).Value;
                    this.MaxEncLinePressure = new Pressure(this.MaxEncLinePressure, old).Convert(this.PressureUnit).Value;
                    this.PurgeSlidePressure = new Pressure(this.PurgeSlidePressure, old).Convert(this.PressureUnit).Value;
                }
            }
        }

        /// <summary>
        /// Only ThermostatTemperature is converted here. The result is cast to int, which truncates
        /// toward zero, so a converted 77.9 is stored as 77 and repeated unit switches can drift
        /// the value.
        /// </summary>
        public override bool IsFarenheit
        {
            get
            {
                return base.IsFarenheit;
            }

            set
            {
                var old = this.TemperatureUnit;

                base.IsFarenheit = value;

                if (old != null)
                {
                    this.ThermostatTemperature = (int)new Temperature(this.ThermostatTemperature, old).Convert(this.TemperatureUnit).Value;
                }
            }
        }

        /// <summary>
        /// The base writes its part first. The scanner element is then appended to the document
        /// root, followed by the communication settings. Mode, temperature time, stream format and
        /// timestamp are stored as display strings looked up by enum index; the pressure rate is
        /// stored as SampleRateInd.
        /// </summary>
        public override void ToXml(XDocument doc)
        {
            base.ToXml(doc);
            // HighSpeed is written as true when the firmware has no high/low speed support,
            // whatever the field holds.
            var scannerOptions = new XElement(
                ScannerSettings.OptionsXName,
                new XElement(
                    ScannerSettings.ModeXName,
                    ScannerComm.Modes[(int)this.Mode]),
                new XElement(
                    ScannerSettings.PressureSamplingXName,
                    this.SampleRateInd),
                new XElement(
                    ScannerSettings.TemperatureSamplingXName,
                    ScannerComm.TemperatureSamplingTimes[(int)TemperatureSamplingTime]),
                new XElement(
                    ScannerSettings.FormatXName,
                    ScannerComm.StreamFormats[(int)StreamFormat]),
                new XElement(
                    ScannerSettings.SyncXName,
                    this.SyncStamp),
                new XElement(
                    ScannerSettings.AddressXName,
                    this.AddressStamp),
                new XElement(
                    ScannerSettings.TimestampXName,
                    Timestamp.TimestampFormats[(int)TimestampFormat]),
                new XElement(
                    ScannerSettings.ThermostatChannelXName,
                    this.ThermostatChannel),
                new XElement(
                    ScannerSettings.ThermostatTemperatureXName,
                    this.ThermostatTemperature),
                new XElement(
                    ScannerSettings.PurgePinXName,
                    this.IsPurgePinEnabled),
                new XElement(
                    ScannerSettings.MaxSolenoidName,
                    this.MaxLinePressure),
                new XElement(
                    ScannerSettings.MaxSolenoidEncName,
                    this.MaxEncLinePressure),
                new XElement(
                    ScannerSettings.PurgeSlideName,
                    this.PurgeSlidePressure),
                new XElement(
                    ScannerSettings.EncVentName,
                    this.EnclosureVent),
                new XElement(
                    ScannerSettings.CalInputName,
                    this.CalInput),
                new XElement(
                    ScannerSettings.BakeTempName,
                    this.BakeTemperature),
                new XElement(
                    ScannerSettings.BakeTimeName,
                    this.BakeTime),
                new XElement(
                    ScannerSettings.HighSpeedName,
                    this.Firmware.HasHiLoSpeed ? this.HighSpeedMode : true));

            // doc.Root must already exist, since Add is called on it. Here it is expected to come
            // from the base ToXml call above.
            doc.Root.Add(scannerOptions);
            this.CommSettings.ToXml(doc);
        }

        /// <summary>
        /// Returns the base result unchanged when it is false or null. Otherwise it applies the
        /// stored values through the property setters, so every loaded value that differs from the
        /// current one is flagged for the next SetSettings.
        /// </summary>
        public override bool? FromXml(XDocument doc)
        {
            bool? baseResult = base.FromXml(doc);

            if (baseResult != true)
            {
                return baseResult;
            }

            try
            {
                // A missing Scanner element leaves options null, and the next Element call throws
                // NullReferenceException, which the filtered catch at the end turns into false.
                var options = doc.Root.Element(ScannerSettings.OptionsXName);
                // Mode, temperature sampling, stream format and timestamp are stored as display
                // strings. A string that is not found makes the load fail with false. Earlier
                // properties may already have been assigned by then.
                int m = Array.IndexOf(ScannerComm.Modes, (string)options.Element(ScannerSettings.ModeXName));

                if (m < 0)
                {
                    return false;
                }

                this.Mode = (ScannerMode)m;

                // Pressure sampling rate may be stored as an index or as an absolute value in Hz.
                int rate = (int)options.Element(ScannerSettings.PressureSamplingXName);

                // A stored number smaller than the Hi table's length is taken as an index.
                // Anything larger is looked up as a rate value in the Hi table, and a value not
                // found selects the last index. Meanwhile SampleRateInd briefly holds -1, and a
                // notification is raised for it.
                if (rate < ScannerComm.PressureSamplingRatesHi.Length)
                {
                    // Legacy: stored as index.
                    this.SampleRateInd = rate;
                }
                else
                {
                    this.SampleRateInd = Array.IndexOf(ScannerComm.PressureSamplingRatesHi, rate);

                    if (this.SampleRateInd < 0)
                    {
                        this.SampleRateInd = ScannerComm.PressureSamplingRatesHi.Length - 1;
                    }
                }

                // The conversion helper returns null for an unknown string. That fails the load
                // the same way the other string lookups do.
                var time = ScannerComm.StringToTemperatureSamplingTime((string)options.Element(ScannerSettings.TemperatureSamplingXName));

                if (time == null)
                {
                    return false;
                }

                this.TemperatureSamplingTime = time.Value;

                int stream = Array.IndexOf(ScannerComm.StreamFormats, (string)options.Element(ScannerSettings.FormatXName));

                if (stream < 0)
                {
                    return false;
                }

                this.StreamFormat = (ScannerStreamFormat)stream;

                // An explicit cast from a missing XElement to bool throws ArgumentNullException,
                // an ArgumentException, so these required flags make the whole load return false
                // when absent.
                this.SyncStamp = (bool)options.Element(ScannerSettings.SyncXName);
                this.AddressStamp = (bool)options.Element(ScannerSettings.AddressXName);

                int format = Array.IndexOf(Timestamp.TimestampFormats, (string)options.Element(ScannerSettings.TimestampXName));

                if (format < 0)
                {
                    return false;
                }

                this.TimestampFormat = (TimestampFormat)format;

                // The value is parsed as uint and then truncated to byte. In the default unchecked
                // context a stored 300 becomes 44 (300 minus 256). A negative number fails to
                // parse as uint and throws FormatException.
                this.ThermostatChannel = (byte)(uint)options.Element(ScannerSettings.ThermostatChannelXName);
                this.ThermostatTemperature = (int)options.Element(ScannerSettings.ThermostatTemperatureXName);

                // HighSpeed is read only on firmware with high/low speed. A missing or unparsable
                // element is ignored, and the current mode is kept.
                if (this.Firmware.HasHiLoSpeed)
                {
                    try
                    {
                        this.HighSpeedMode = (bool)options.Element(ScannerSettings.HighSpeedName);
                    }
                    catch
                    {
                    }
                }

                // From here on every element is optional. Each read is wrapped separately, so a
                // file that lacks one element, or holds bad text in it, still loads the rest and
                // keeps the current value for that property.
                try
                {
                    this.IsPurgePinEnabled = (bool)options.Element(ScannerSettings.PurgePinXName);
                }
                catch
                {
                }

                try
                {
                    // Pressures are parsed as float and widened to double for the property. The
                    // saved value is assumed to be in the current pressure unit, since no
                    // conversion happens here.
                    this.MaxLinePressure = (float)options.Element(ScannerSettings.MaxSolenoidName);
                }
                catch
                {
                }

                try
                {
                    this.MaxEncLinePressure = (float)options.Element(ScannerSettings.MaxSolenoidEncName);
                }
                catch
                {
                }

                try
                {
                    this.PurgeSlidePressure = (float)options.Element(ScannerSettings.PurgeSlideName);
                }
                catch
                {
                }

                try
                {
                    this.EnclosureVent = (bool)options.Element(ScannerSettings.EncVentName);
                }
                catch
                {
                }

                try
                {
                    this.CalInput = (bool)options.Element(ScannerSettings.CalInputName);
                }
                catch
                {
                }

                try
                {
                    this.BakeTemperature = (int)options.Element(ScannerSettings.BakeTempName);
                }
                catch
                {
                }

                try
                {
                    this.BakeTime = (int)options.Element(ScannerSettings.BakeTimeName);
                }
                catch
                {
                }

                // Reaching this point means every required element was found and parsed. Optional
                // elements may have been skipped silently.
                return true;
            }
            catch (FormatException)
            {
                // Unparsable numeric or boolean text in a required element ends up here.
                // Properties assigned before the failure keep their new values.
                return false;
            }
            catch (Exception e) when (e is ArgumentException || e is NullReferenceException)
            {
                return false;
            }
        }

        /// <summary>
        /// Order matters. The device is put into program mode, the base and communication settings
        /// are written, and then each scanner value whose dirty flag is set. Next come the present
        /// modules, program mode again, user strings, the Modbus lock and the default mode. A reset
        /// is issued last, only if requested.
        /// </summary>
        public override async Task<bool> SetSettings(DeviceComm comm)
        {
            ScannerComm iaComm = (ScannerComm)comm;
            await iaComm.RepeatAsync(() => iaComm.SetProgramMode());
            bool reset = await base.SetSettings(iaComm);
            // The two results are OR-ed, so a reset happens if either the base or the
            // communication settings asked for one.
            reset |= await this.CommSettings.SetSettings(iaComm);

            if (this.sampleRateChanged)
            {
                // The device receives the index into the current rate list, not the rate in Hz.
                await iaComm.RepeatAsync(() => iaComm.SetPressureSamplingRate(this.SampleRateInd));
            }

            if (this.Firmware.HasHiLoSpeed && this.speedModeChanged)
            {
                // This write uses the ScannerComm stored by InitializeAsync rather than the comm
                // passed in, so InitializeAsync must have run on this instance.
                await iaComm.RepeatAsync(() => this.scannerComm.SetHiLoPressureSamplingRate(this.highSpeedMode));
            }

            if (this.temperatureSamplingTimeChanged)
            {
                await iaComm.RepeatAsync(() => iaComm.SetTemperatureSamplingTime(this.TemperatureSamplingTime));
            }

            if (this.streamFormatChanged)
            {
                await iaComm.RepeatAsync(() => iaComm.SetFormat(this.StreamFormat));
            }

            if (this.syncStampChanged)
            {
                await iaComm.RepeatAsync(() => iaComm.SetSyncStamp(this.SyncStamp));
            }

            if (this.addressStampChanged)
            {
                await iaComm.RepeatAsync(() => iaComm.SetAddressStamp(this.AddressStamp));
            }

            if (this.timestampFormatChanged)
            {
                await iaComm.RepeatAsync(() => iaComm.SetTimeStamp(this.TimestampFormat));
            }

            // Thermostat and bake writes are gated on the heater, and bake additionally on bake
            // support. This mirrors the reads in InitializeAsync, so values the device never
            // reported are not written.
            if (this.Firmware.HasHeater)
            {
                if (this.thermostatChannelChanged)
                {
                    await iaComm.RepeatAsync(() => iaComm.SetThermostatRefChannel(this.ThermostatChannel));
                }

                if (this.thermostatTemperatureChanged)
                {
                    await iaComm.RepeatAsync(() => iaComm.SetThermostatTemperature(this.ThermostatTemperature));
                }

                if (ScannerFirmwareVersion.HasBake(this.Firmware))
                {
                    if (this.bakeTemperatureChanged)
                    {
                        await iaComm.RepeatAsync(() => iaComm.SetBakeTemperature(this.BakeTemperature));
                    }

                    if (this.bakeTimeChanged)
                    {
                        await iaComm.RepeatAsync(() => iaComm.SetBakeTime(this.BakeTime));
                    }
                }
            }

            if (ScannerFirmwareVersion.HasMotorPurge(this.Firmware))
            {
                if (this.purgePinChanged)
                {
                    await iaComm.RepeatAsync(() => iaComm.SetPurgePinEnable(this.IsPurgePinEnabled));
                }
            }

            // The line pressure values are narrowed to float, the type the write methods take.
            // This can lose precision after a unit conversion.
            if (this.Firmware.HasLinePressure)
            {
                if (this.maxLinePressureChanged)
                {
                    await iaComm.RepeatAsync(() => iaComm.WriteMaxLinePressure((float)this.MaxLinePressure));
                }

                if (this.maxEncLinePressureChanged)
                {
                    await iaComm.RepeatAsync(() => iaComm.WriteMaxLinePressureEnclosure((float)this.MaxEncLinePressure));
                }

                if (this.purgeSlidePressureChanged)
                {
                    await iaComm.RepeatAsync(() => iaComm.WriteSolenoidSlidePressure((float)this.PurgeSlidePressure));
                }

                if (this.enclosureVentChanged)
                {
                    await iaComm.RepeatAsync(() => iaComm.WriteEnclosureVent(this.EnclosureVent));
                }

                if (this.calInputChanged)
                {
                    await iaComm.RepeatAsync(() => iaComm.WriteCalInput(this.CalInput));
                }
            }

            // Modules that are not present are skipped. Each present module decides for itself
            // what to write.
            foreach (ScannerModuleSettings m in this.Modules)
            {
                if (m.IsPresent)
                {
                    await m.SetSettings();
                }
            }

            // Program mode is requested again before the user strings and the Modbus lock are
            // written.
            await iaComm.RepeatAsync(() => iaComm.SetProgramMode());

            // User strings are written by slot, only when edited. A string restored from 0xff
            // during initialization is written as empty only if it was later changed.
            if (this.string0Changed)
            {
                await iaComm.RepeatAsync(() => iaComm.WriteUserString(0, this.String0));
            }

            if (this.string1Changed)
            {
                await iaComm.RepeatAsync(() => iaComm.WriteUserString(1, this.String1));
            }

            if (this.string2Changed)
            {
                await iaComm.RepeatAsync(() => iaComm.WriteUserString(2, this.String2));
            }

            if (this.string3Changed)
            {
                await iaComm.RepeatAsync(() => iaComm.WriteUserString(3, this.String3));
            }

            // The Modbus lock is sent only when it was edited and the firmware supports Modbus.
            if (this.modbusLockChanged && ScannerFirmwareVersion.HasModbus(this.Firmware))
            {
                await iaComm.RepeatAsync(() => iaComm.SetModbusLock(this.ModbusLock));
            }

            // Written on every call, because Mode has no dirty flag.
            await iaComm.RepeatAsync(() => iaComm.SetDefaultMode(this.Mode));

            // Reset will cause the reset of the settings to be lost.  Reset last.
            if (reset)
            {
                // A DeviceResultException from the reset is swallowed, and the method still
                // reports true. The 4000 is passed straight to Reset.
                try
                {
                    // Most sensor setting changes require a reset.
                    await iaComm.RepeatAsync(() => iaComm.Reset(4000));
                }
                catch (DeviceResultException)
                {
                }
            }

            // Tells the caller whether a reset was requested, and therefore attempted, on the
            // device.
            return reset;
        }

        /// <summary>
        /// Checks run in order, base, communication settings, then scanner rules, and the first
        /// failure returns false. Each scanner rule shows its own message before returning.
        /// </summary>
        public override bool VerifySettings()
        {
            if (!base.VerifySettings())
            {
                return false;
            }

            if (!this.CommSettings.VerifySettings())
            {
                return false;
            }

            // For IENA-8, the chosen rate in Hz is checked against the limit.
            if ((this.StreamFormat == ScannerStreamFormat.Iena8) && (this.SampleRates[this.SampleRateInd] > 125))
            {
                // The rate is looked up in Hz through SampleRates[SampleRateInd], so an index
                // outside the list throws here instead of failing the check. Example: IENA-8 with
                // a selected rate of 250 shows this error, while 125 passes.
                string message = string.Format("The maximum supported sampling rate in IENA-8 format is {0}.{1}Please lower the sampling rate or select a different packet format.", 125, Environment.NewLine);
                WindowController.Show(new MessageViewModel(message, "Error", MessageButtons.OK, MessageIcon.Error));
                return false;
            }

            // Firmware older than MinNewTempSamplingVersion accepts neither EverySampleTime nor
            // PerSecond. The message names the rejected choice through its display string.
            if (this.Firmware < ScannerComm.MinNewTempSamplingVersion)
            {
                if ((this.TemperatureSamplingTime == ScannerTemperatureSamplingTime.EverySampleTime) || (this.TemperatureSamplingTime == ScannerTemperatureSamplingTime.PerSecond))
                {
                    string message = string.Format("The temperature sampling time of {0} is not supported on this version of the scanner firmware.{1} To access this feature, please upgrade your firmware to the latest version", ScannerComm.TemperatureSamplingTimes[(int)this.TemperatureSamplingTime], Environment.NewLine);
                    WindowController.Show(new MessageViewModel(message, "Error", MessageButtons.OK, MessageIcon.Error));
                    return false;
                }
            }

            // Analog mode is rejected when the firmware lacks it. This message uses the warning
            // icon, unlike the two errors above.
            if (this.Mode == ScannerMode.Analog && !ScannerFirmwareVersion.HasAnalogMode(this.Firmware))
            {
                WindowController.Show(new MessageViewModel("This KMPS hardware does not support analog mode", "Error", MessageButtons.OK, MessageIcon.Warning));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tells the base which kind of device configuration this object represents.
        /// </summary>
        protected override ConfigDeviceType SettingsType
        {
            get { return ConfigDeviceType.Scanner; }
        }

        /// <summary>
        /// Picks one of four fixed tables: Hi or Lo by HighSpeedMode, and the Every variant when
        /// temperature is sampled every sample. The old index is then reapplied as-is. Because the
        /// setter ignores an equal value, this neither flags a change nor raises a SampleRateInd
        /// notification, and the index now selects the entry at the same position in the new table.
        /// </summary>
        private void GetSamplingRates()
        {
            if (this.Firmware < ScannerComm.MinSamplingListVersion)
            {
                return;
            }

            int index = this.SampleRateInd;
            // SampleRates is null until one of the branches below assigns a table, and the four
            // branches cover every combination.
            this.SampleRates = null;

            if (this.HighSpeedMode)
            {
                if (this.TemperatureSamplingTime != ScannerTemperatureSamplingTime.EverySampleTime)
                {
                    this.SampleRates = ScannerComm.PressureSamplingRatesHi.ToList();
                }
                else
                {
                    this.SampleRates = ScannerComm.PressureSamplingRatesHiEvery.ToList();
                }
            }
            else
            {
                if (this.TemperatureSamplingTime != ScannerTemperatureSamplingTime.EverySampleTime)
                {
                    this.SampleRates = ScannerComm.PressureSamplingRatesLo.ToList();
                }
                else
                {
                    this.SampleRates = ScannerComm.PressureSamplingRatesLoEvery.ToList();
                }
            }

            this.NotifyPropertyChanged("SampleRates");
            this.SampleRateInd = index;
        }

        /// <summary>
        /// Set by InitializeAsync and used by SetSettings for the high/low speed command.
        /// </summary>
        private ScannerComm scannerComm;
        private ScannerMode mode;
        /// <summary>
        /// Each Changed flag is set only by its property setter, including setters called from
        /// FromXml and the unit conversions. SetSettings reads the flags to decide which commands
        /// to send.
        /// </summary>
        private bool sampleRateChanged;
        private int sampleRateInd;
        private bool speedModeChanged;
        private bool highSpeedMode;
        private bool temperatureSamplingTimeChanged;
        private ScannerTemperatureSamplingTime temperatureSamplingTime;
        private bool streamFormatChanged;
        private ScannerStreamFormat streamFormat;
        private bool syncStampChanged;
        private bool syncStamp;
        private bool addressStampChanged;
        private bool addressStamp;
        private bool timestampFormatChanged;
        private TimestampFormat timestampFormat;
        private bool thermostatChannelChanged;
        private int thermostatChannel;
        private bool thermostatTemperatureChanged;
        private int thermostatTemperature;
        private bool bakeTemperatureChanged;
        private int bakeTemperature;
        private bool bakeTimeChanged;
        private int bakeTime;
        private bool purgePinChanged;
        private bool isPurgePinEnabled;
        private bool maxLinePressureChanged;
        private double maxLinePressure;
        private bool maxEncLinePressureChanged;
        private double maxEncLinePressure;
        private bool purgeSlidePressureChanged;
        private double purgeSlidePressure;
        private bool enclosureVentChanged;
        private bool enclosureVent;
        private bool calInputChanged;
        private bool calInput;
        private bool string0Changed;
        private string string0;
        private bool string1Changed;
        private string string1;
        private bool string2Changed;
        private string string2;
        private bool string3Changed;
        private string string3;
        private bool modbusLockChanged;
        private bool modbusLock;

        /// <summary>
        /// XML element names used by both ToXml and FromXml. Renaming one stops previously saved
        /// documents from loading that value; for required elements the whole load then returns
        /// false.
        /// </summary>
        private static readonly XName ThermostatChannelXName = "ThermostatChan";
        private static readonly XName ThermostatTemperatureXName = "ThermostatTemp";
        private static readonly XName OptionsXName = "Scanner";
        private static readonly XName ModeXName = "Mode";
        private static readonly XName PressureSamplingXName = "PressureRate";
        private static readonly XName TemperatureSamplingXName = "TemperatureTime";
        private static readonly XName FormatXName = "StreamFormat";
        private static readonly XName SyncXName = "SyncStamp";
        private static readonly XName AddressXName = "AddressStamp";
        private static readonly XName TimestampXName = "TimeStamp";
        private static readonly XName PurgePinXName = "PurgePin";
        private static readonly XName MaxSolenoidName = "MaxSolenoidPressure";
        private static readonly XName MaxSolenoidEncName = "MaxSolenoidEnclosurePressure";
        private static readonly XName PurgeSlideName = "PurgeSlidePressure";
        private static readonly XName EncVentName = "EnclosureVent";
        private static readonly XName CalInputName = "CalibrationInput";
        private static readonly XName BakeTempName = "BakeTemp";
        private static readonly XName BakeTimeName = "BakeTime";
        private static readonly XName HighSpeedName = "HighSpeed";
    }
}
