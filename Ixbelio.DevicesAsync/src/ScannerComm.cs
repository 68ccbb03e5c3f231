using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.Measurement;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The commands of a pressure scanner (KMPS) and of its modules. Module items take the module
    /// number (0 for module A) as their first index. Pressures are answered as "value unit" (for
    /// example "15 psi"), the form Pressure.ToString prints.
    /// </summary>
    public class ScannerComm : DeviceComm
    {
        #region Firmware versions

        /// <summary>
        /// Firmware from this version on has the scanner's four user strings.
        /// </summary>
        public static readonly FirmwareVersion MinScannerUserStringVersion = new FirmwareVersion(1, 1, 0);

        /// <summary>
        /// Firmware from this version on has the IENA status word.
        /// </summary>
        public static readonly FirmwareVersion MinIenaStatusVersion = new FirmwareVersion(1, 3, 0);

        /// <summary>
        /// Firmware from this version on can stream to a fixed MAC address.
        /// </summary>
        public static readonly FirmwareVersion MinStreamingMacVersion = new FirmwareVersion(1, 6, 0);

        /// <summary>
        /// Firmware from this version on reports and takes the PTP options.
        /// </summary>
        public static readonly FirmwareVersion MinPtpOptionsVersion = new FirmwareVersion(1, 7, 0);

        /// <summary>
        /// Firmware from this version on samples the temperature every sample or once per second.
        /// </summary>
        public static readonly FirmwareVersion MinNewTempSamplingVersion = new FirmwareVersion(1, 8, 0);

        /// <summary>
        /// Firmware from this version on answers its list of pressure sampling rates (which
        /// depends on its speed and temperature sampling) and has the high and low speeds; older
        /// firmware has only PressureSamplingRatesHi.
        /// </summary>
        public static readonly FirmwareVersion MinSamplingListVersion = new FirmwareVersion(2, 0, 0);

        /// <summary>
        /// Firmware from this version on streams ScannerStreamFormat.Iena64.
        /// </summary>
        public static readonly FirmwareVersion MinIena64Version = new FirmwareVersion(2, 1, 0);

        /// <summary>
        /// Firmware from this version on reports a module's ranges and which one is in use; older
        /// firmware reports one full-scale pressure (ReadFS).
        /// </summary>
        public static readonly FirmwareVersion MinDualRangeVersion = new FirmwareVersion(2, 4, 0);

        #endregion

        #region Tables

        /// <summary>
        /// The length of each pressure sampling rate table. All four are this long, so a rate index
        /// stays valid when the table changes; IENA-8 takes the indexes up to 125.
        /// </summary>
        private const int RateCount = 256;

        /// <summary>
        /// The names of the start-up modes, indexed by ScannerMode (FutureMode has none); a saved
        /// settings file holds these.
        /// </summary>
        public static readonly string[] Modes = { "Normal", "Analog" };

        /// <summary>
        /// The names of the stream formats, indexed by ScannerStreamFormat; a saved settings file
        /// holds these. The last needs MinIena64Version.
        /// </summary>
        public static readonly string[] StreamFormats = { "Binary", "IENA", "IENA-8", "IENA-64" };

        /// <summary>
        /// The names of the temperature sampling times, indexed by ScannerTemperatureSamplingTime;
        /// a saved settings file holds these.
        /// </summary>
        public static readonly string[] TemperatureSamplingTimes = { "Every sample", "Once per second", "Once per minute" };

        /// <summary>
        /// The pressure sampling rates in Hz at high speed, by rate index: index i is (i + 1) * 10.
        /// Old firmware has only this table.
        /// </summary>
        public static readonly int[] PressureSamplingRatesHi = Rates(10);

        /// <summary>
        /// The rates at high speed when the temperature is sampled every sample: (i + 1) * 5 Hz.
        /// </summary>
        public static readonly int[] PressureSamplingRatesHiEvery = Rates(5);

        /// <summary>
        /// The rates at low speed: (i + 1) * 2 Hz.
        /// </summary>
        public static readonly int[] PressureSamplingRatesLo = Rates(2);

        /// <summary>
        /// The rates at low speed when the temperature is sampled every sample: (i + 1) Hz.
        /// </summary>
        public static readonly int[] PressureSamplingRatesLoEvery = Rates(1);

        /// <summary>
        /// The temperature sampling time named s in TemperatureSamplingTimes (any case), or null.
        /// </summary>
        public static ScannerTemperatureSamplingTime? StringToTemperatureSamplingTime(string s)
        {
            if (s == null)
            {
                return null;
            }
            for (var i = 0; i < TemperatureSamplingTimes.Length; ++i)
            {
                if (string.Equals(TemperatureSamplingTimes[i], s.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return (ScannerTemperatureSamplingTime)i;
                }
            }
            return null;
        }

        #endregion

        protected ScannerComm(LineStream stream, byte address, DeviceType type)
            : base(stream, address, type)
        {
        }

        #region Modules and mode

        public async Task<int> ReadMaxModules()
        {
            return Protocol.ParseInt(await this.GetAsync("MAXMOD"));
        }

        public async Task<int> ReadNumSensorsPerModule()
        {
            return Protocol.ParseInt(await this.GetAsync("SENSPERMOD"));
        }

        /// <summary>
        /// The mode the scanner starts in, answered by name or number. An answer this program does
        /// not know reads as ScannerMode.FutureMode.
        /// </summary>
        public async Task<ScannerMode> ReadDefaultMode()
        {
            var text = (await this.GetAsync("DEFMODE")).Trim();
            ScannerMode mode;
            if (!Enum.TryParse(text, true, out mode) || mode < ScannerMode.Normal || mode > ScannerMode.FutureMode)
            {
                return ScannerMode.FutureMode;
            }
            return mode;
        }

        public Task SetDefaultMode(ScannerMode mode)
        {
            return this.SetAsync("DEFMODE", mode);
        }

        #endregion

        #region Sampling

        /// <summary>
        /// The unit's pressure sampling rates in Hz, by rate index: the list for its present speed
        /// and temperature sampling (one of the PressureSamplingRates tables), answered as
        /// "10,20,30,...". Needs MinSamplingListVersion. The reply is long: with
        /// reconnectOnTimeout, a timeout first reopens the link through reconnect and is then
        /// passed on, so that the caller's RepeatAsync asks again on a fresh link.
        /// </summary>
        public async Task<List<int>> GetPressureSamplingRates(bool reconnectOnTimeout, Func<Task> reconnect)
        {
            string text;
            try
            {
                text = await this.GetAsync("RATES");
            }
            catch (TimeoutException)
            {
                if (reconnectOnTimeout && reconnect != null)
                {
                    await reconnect();
                }
                throw;
            }
            return ParseRates(text);
        }

        /// <summary>
        /// The pressure sampling rate in use, in Hz. Firmware with rate lists (fromUnitList, needs
        /// MinSamplingListVersion) answers the rate in Hz, the entry of its list that
        /// SetPressureSamplingRate selected; older firmware answers the index, which is looked up
        /// in PressureSamplingRatesHi. An index outside the table gives 0, which is no rate.
        /// </summary>
        public async Task<int> ReadPressureSamplingRate(bool fromUnitList)
        {
            var value = Protocol.ParseInt(await this.GetAsync("RATE"));
            if (fromUnitList)
            {
                return value;
            }
            return value >= 0 && value < PressureSamplingRatesHi.Length ? PressureSamplingRatesHi[value] : 0;
        }

        /// <summary>
        /// Selects the pressure sampling rate by its index in the unit's rate list.
        /// </summary>
        public Task SetPressureSamplingRate(int index)
        {
            return this.SetAsync("RATE", index);
        }

        /// <summary>
        /// Selects the high (true) or low speed; this changes the unit's rate list. There is no
        /// reader: the speed shows in the first rate of GetPressureSamplingRates.
        /// </summary>
        public Task SetHiLoPressureSamplingRate(bool highSpeed)
        {
            return this.SetAsync("HILO", highSpeed);
        }

        /// <summary>
        /// Answered by name or number.
        /// </summary>
        public async Task<ScannerTemperatureSamplingTime> ReadTemperatureSamplingTime()
        {
            return ParseTableIndex<ScannerTemperatureSamplingTime>(await this.GetAsync("TSAMPLE"), TemperatureSamplingTimes);
        }

        public Task SetTemperatureSamplingTime(ScannerTemperatureSamplingTime time)
        {
            return this.SetAsync("TSAMPLE", time);
        }

        #endregion

        #region Stream

        /// <summary>
        /// Answered by name or number.
        /// </summary>
        public async Task<ScannerStreamFormat> ReadFormat()
        {
            return ParseTableIndex<ScannerStreamFormat>(await this.GetAsync("FORMAT"), StreamFormats);
        }

        public Task SetFormat(ScannerStreamFormat format)
        {
            return this.SetAsync("FORMAT", format);
        }

        public async Task<bool> ReadSyncStamp()
        {
            return Protocol.ParseBool(await this.GetAsync("SYNCSTAMP"));
        }

        public Task SetSyncStamp(bool on)
        {
            return this.SetAsync("SYNCSTAMP", on);
        }

        public async Task<bool> ReadAddressStamp()
        {
            return Protocol.ParseBool(await this.GetAsync("ADDRSTAMP"));
        }

        public Task SetAddressStamp(bool on)
        {
            return this.SetAsync("ADDRSTAMP", on);
        }

        /// <summary>
        /// The time stamp format, answered as its index in Timestamp.TimestampFormats.
        /// </summary>
        public async Task<TimestampFormat> ReadTimeStamp()
        {
            return ParseTableIndex<TimestampFormat>(await this.GetAsync("TIMESTAMP"), Timestamp.TimestampFormats);
        }

        public Task SetTimeStamp(TimestampFormat format)
        {
            return this.SetAsync("TIMESTAMP", format);
        }

        #endregion

        #region Modbus

        /// <summary>
        /// Needs ScannerFirmwareVersion.HasModbus.
        /// </summary>
        public async Task<bool> ReadModbusLock()
        {
            return Protocol.ParseBool(await this.GetAsync("MBLOCK"));
        }

        public Task SetModbusLock(bool locked)
        {
            return this.SetAsync("MBLOCK", locked);
        }

        #endregion

        #region Heater and bake

        /// <summary>
        /// The channel whose temperature the heater regulates. Needs FirmwareVersion.HasHeater, like
        /// the thermostat temperature.
        /// </summary>
        public async Task<int> ReadThermostatRefChannel()
        {
            return Protocol.ParseInt(await this.GetAsync("THCHAN"));
        }

        public Task SetThermostatRefChannel(int channel)
        {
            return this.SetAsync("THCHAN", channel);
        }

        /// <summary>
        /// The temperature the heater holds, in whole degrees of the unit's temperature unit.
        /// </summary>
        public async Task<int> ReadThermostatTemperature()
        {
            return Protocol.ParseInt(await this.GetAsync("THTEMP"));
        }

        public Task SetThermostatTemperature(int temperature)
        {
            return this.SetAsync("THTEMP", temperature);
        }

        /// <summary>
        /// The bake temperature, in whole degrees of the unit's temperature unit. Needs
        /// FirmwareVersion.HasBake, like the bake time.
        /// </summary>
        public async Task<int> ReadBakeTemperature()
        {
            return Protocol.ParseInt(await this.GetAsync("BAKETEMP"));
        }

        public Task SetBakeTemperature(int temperature)
        {
            return this.SetAsync("BAKETEMP", temperature);
        }

        public async Task<int> ReadBakeTime()
        {
            return Protocol.ParseInt(await this.GetAsync("BAKETIME"));
        }

        public Task SetBakeTime(int time)
        {
            return this.SetAsync("BAKETIME", time);
        }

        #endregion

        #region Purge and line pressure

        /// <summary>
        /// Needs FirmwareVersion.HasMotorPurge.
        /// </summary>
        public async Task<bool> GetPurgePinEnable()
        {
            return Protocol.ParseBool(await this.GetAsync("PURGEPIN"));
        }

        public Task SetPurgePinEnable(bool enable)
        {
            return this.SetAsync("PURGEPIN", enable);
        }

        /// <summary>
        /// The maximum line pressure, in the unit's pressure unit. Needs
        /// FirmwareVersion.HasLinePressure, like the rest of this region.
        /// </summary>
        public async Task<float> ReadMaxLinePressure()
        {
            return (float)Protocol.ParseDouble(await this.GetAsync("MAXLINEP"));
        }

        public Task WriteMaxLinePressure(float pressure)
        {
            return this.SetAsync("MAXLINEP", pressure);
        }

        /// <summary>
        /// The maximum line pressure of the enclosure, in the unit's pressure unit.
        /// </summary>
        public async Task<float> ReadMaxLinePressureEnclosure()
        {
            return (float)Protocol.ParseDouble(await this.GetAsync("MAXENCP"));
        }

        public Task WriteMaxLinePressureEnclosure(float pressure)
        {
            return this.SetAsync("MAXENCP", pressure);
        }

        /// <summary>
        /// The pressure that moves the purge solenoid slide, in the unit's pressure unit.
        /// </summary>
        public async Task<float> ReadSolenoidSlidePressure()
        {
            return (float)Protocol.ParseDouble(await this.GetAsync("SLIDEP"));
        }

        public Task WriteSolenoidSlidePressure(float pressure)
        {
            return this.SetAsync("SLIDEP", pressure);
        }

        public async Task<bool> ReadEnclosureVent()
        {
            return Protocol.ParseBool(await this.GetAsync("ENCVENT"));
        }

        public Task WriteEnclosureVent(bool vent)
        {
            return this.SetAsync("ENCVENT", vent);
        }

        /// <summary>
        /// Whether the calibration input is enabled.
        /// </summary>
        public async Task<bool> ReadCalInput()
        {
            return Protocol.ParseBool(await this.GetAsync("CALIN"));
        }

        public Task WriteCalInput(bool enable)
        {
            return this.SetAsync("CALIN", enable);
        }

        #endregion

        #region Module identity

        /// <summary>
        /// The module's serial number. A slot without a module answers text containing "missing";
        /// an unprogrammed number starts with character 255.
        /// </summary>
        public Task<string> ReadModuleSerialNum(int module)
        {
            return this.GetAsync("MODSN", module);
        }

        #endregion

        #region Module ranges

        /// <summary>
        /// The module's pressure ranges, answered as "15 psi,30 psi". Two equal pressures mean
        /// ranges that differ by compensation temperature (ReadAllCompensationTemperatures).
        /// Needs MinDualRangeVersion, like the rest of this region but ReadFS.
        /// </summary>
        public async Task<List<Pressure>> ReadAllRanges(int module)
        {
            return ParsePressures(await this.GetAsync("RANGES", module));
        }

        /// <summary>
        /// The index of the range in use (SetCurrentRange) and its pressure, answered as
        /// "index,pressure", e.g. "1,30 psi".
        /// </summary>
        public async Task<Tuple<int, Pressure>> ReadCurrentRange(int module)
        {
            var parts = (await this.GetAsync("RANGE", module)).Split(new[] { ',' }, 2);
            if (parts.Length != 2)
            {
                throw new FormatException("Not a range: " + string.Join(",", parts));
            }
            return Tuple.Create(Protocol.ParseInt(parts[0]), Protocol.ParsePressure(parts[1]));
        }

        /// <summary>
        /// Selects the range in use by its index in ReadAllRanges.
        /// </summary>
        public Task SetCurrentRange(int module, int index)
        {
            return this.SetAsync("RANGE", module, index);
        }

        /// <summary>
        /// The compensated temperature span (low, high) of each of the module's ranges, in the
        /// unit's temperature unit, answered as "low,high,low,high,...".
        /// </summary>
        public async Task<List<Tuple<double, double>>> ReadAllCompensationTemperatures(int module)
        {
            var text = await this.GetAsync("COMPTEMPS", module);
            var values = Protocol.ParseDoubles(text);
            if (values.Length % 2 != 0)
            {
                throw new FormatException("Not pairs of temperatures: " + text);
            }
            var spans = new List<Tuple<double, double>>();
            for (var i = 0; i < values.Length; i += 2)
            {
                spans.Add(Tuple.Create(values[i], values[i + 1]));
            }
            return spans;
        }

        /// <summary>
        /// The full-scale pressure at a channel (module * 16 for a module's own), answered as
        /// "15 psi". Firmware older than MinDualRangeVersion has this instead of the ranges.
        /// </summary>
        public async Task<Pressure> ReadFS(int channel)
        {
            return Protocol.ParsePressure(await this.GetAsync("FS", channel));
        }

        #endregion

        #region Parsing

        private static int[] Rates(int step)
        {
            return Enumerable.Range(1, RateCount).Select((i) => i * step).ToArray();
        }

        private static List<int> ParseRates(string text)
        {
            return text.Trim().Length == 0 ? new List<int>() : text.Split(',').Select(Protocol.ParseInt).ToList();
        }

        /// <summary>
        /// Reads an enum answered by name or number, which must index table.
        /// </summary>
        private static T ParseTableIndex<T>(string text, string[] table) where T : struct
        {
            T value;
            if (!Enum.TryParse(text.Trim(), true, out value))
            {
                throw new FormatException(string.Format("Not a {0}: {1}", typeof(T).Name, text));
            }
            var index = Convert.ToInt32(value);
            if (index < 0 || index >= table.Length)
            {
                throw new FormatException(string.Format("Not a {0}: {1}", typeof(T).Name, text));
            }
            return value;
        }

        private static List<Pressure> ParsePressures(string text)
        {
            return text.Trim().Length == 0 ? new List<Pressure>() : text.Split(',').Select(Protocol.ParsePressure).ToList();
        }

        #endregion
    }
}
