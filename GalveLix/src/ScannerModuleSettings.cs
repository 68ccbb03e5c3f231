/*
 * Holds the settings of one scanner module, identified by its number, and moves them between the
 * device and bindable properties. InitializeAsync must run before the properties hold device
 * values: it reads the serial number first and stops there, marking the module absent, when the
 * reply reports it missing, unsupported or invalid; otherwise it reads the dates, four user
 * strings and the pressure ranges. Each setter raises a change notification and sets a flag only
 * when the value differs, and SetSettings writes just the flagged range, calibration dates and
 * user strings inside program mode. All device calls go through RepeatAsync on the shared
 * ScannerComm.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;

namespace GalveLix
{
    public class ScannerModuleSettings : BaseViewModel
    {
        #region Fields

        protected ScannerComm _comm;
        /// <summary>
        /// Zero-based: 0 shows as Module A and 2 as Module C, and the number is passed unchanged to
        /// each per-module comm call except ReadFS.
        /// </summary>
        protected int _moduleNum;
        /// <summary>
        /// Compared with ScannerComm.MinDualRangeVersion to choose how InitializeAsync reads the
        /// ranges.
        /// </summary>
        protected FirmwareVersion _firmware;

        /// <summary>
        /// Each ...Changed flag is set by its setter only when the new value differs; SetSettings
        /// consults the range, calibration date, due date and user string flags.
        /// </summary>
        protected bool _serialNumberChanged;
        private string _serialNumber;

        protected bool _rangeChanged;
        private int _rangeNum;

        protected bool _manDateChanged;
        private DateTime _manDate;
        private bool _calDateChanged;
        private DateTime _calDate;
        private bool _dueDateChanged;
        private DateTime _dueDate;
        private bool _string0Changed;
        private string _string0;
        private bool _string1Changed;
        private string _string1;
        private bool _string2Changed;
        private string _string2;
        private bool _string3Changed;
        private string _string3;

        #endregion

        #region Constructor/Initializer

        public ScannerModuleSettings(ScannerComm comm, int moduleNum, FirmwareVersion firmware)
        {
            _comm = comm;
            _moduleNum = moduleNum;
            _firmware = firmware;
            // Starts empty so Range returns null and IsMultiRange false for a module that is
            // absent or not yet initialized.
            Ranges = new List<string>();
        }

        public async Task InitializeAsync()
        {
            _serialNumber = await _comm.RepeatAsync(() => _comm.ReadModuleSerialNum(_moduleNum));
            // Lowercasing makes the three checks case-insensitive: a reply such as "Module
            // Missing" clears the serial number, marks the module absent and returns before
            // anything else is read, leaving the dates at their defaults and Ranges empty.
            string lowSerial = _serialNumber.ToLowerInvariant();
            if (lowSerial.Contains("missing") || lowSerial.Contains("unsupported") || lowSerial.Contains("invalid"))
            {
                _serialNumber = "";
                IsPresent = false;
                return;
            }
            IsPresent = true;

            // Only DeviceResultException is caught for each date, so one rejected read does not
            // stop the others, while any other exception still propagates.
            try
            {
                _manDate = await _comm.RepeatAsync(() => _comm.ReadManufactureDate(_moduleNum));
            }
            catch (DeviceResultException)
            {
                // not supported. default value will be used
            }
            try
            {
                _calDate = await _comm.RepeatAsync(() => _comm.ReadCalibrationDate(_moduleNum));
            }
            catch (DeviceResultException)
            {
                // not supported. default value will be used
            }
            try
            {
                _dueDate = await _comm.RepeatAsync(() => _comm.ReadCalibrationDueDate(_moduleNum));
            }
            catch (DeviceResultException)
            {
                // not supported. default value will be used
            }
            // NOTE: the calibration settings above use catch blocks because the older firmware versions
            // do not support them and will reply with an error. This isn't ideal because it bypasses
            // the check for a response, but it's a quick fix to support all firmware versions.

            _string0 = await _comm.RepeatAsync(() => _comm.ReadUserString(_moduleNum, 0));
            _string1 = await _comm.RepeatAsync(() => _comm.ReadUserString(_moduleNum, 1));
            _string2 = await _comm.RepeatAsync(() => _comm.ReadUserString(_moduleNum, 2));
            _string3 = await _comm.RepeatAsync(() => _comm.ReadUserString(_moduleNum, 3));
            // A user string whose first character has code 0xFF is cleared; the length test keeps
            // an empty reply from being indexed.
            if (_string0.Length > 0 && _string0[0] == 0xFF)
                _string0 = "";
            if (_string1.Length > 0 && _string1[0] == 0xFF)
                _string1 = "";
            if (_string2.Length > 0 && _string2[0] == 0xFF)
                _string2 = "";
            if (_string3.Length > 0 && _string3[0] == 0xFF)
                _string3 = "";

            // Firmware at or above MinDualRangeVersion reports every range and the active one;
            // older firmware gives one value from ReadFS, so Ranges then holds a single entry.
            if (_firmware >= ScannerComm.MinDualRangeVersion)
            {
                List<Pressure> pressures = await _comm.RepeatAsync(() => _comm.ReadAllRanges(_moduleNum));
                Tuple<int, Pressure> activeRange = await _comm.RepeatAsync(() => _comm.ReadCurrentRange(_moduleNum));
                // Equal first two pressures are told apart by their compensation temperatures, and
                // only indices 0 and 1 of both lists are used: equal pressures with temperature
                // spans 0→25 and 25→50 give two entries ending in those spans and the temperature
                // unit.
                if (pressures.Count > 1 && pressures[0].Equals(pressures[1]))
                {
                    // if same pressure, then temp compensation applies
                    List<Tuple<double, double>> compRanges = await _comm.RepeatAsync(() => _comm.ReadAllCompensationTemperatures(_moduleNum));
                    TemperatureUnit tempUnit = await _comm.RepeatAsync(() => _comm.ReadTemperatureUnit());
                    Ranges.Add($"{pressures[0]}: {compRanges[0].Item1}→{compRanges[0].Item2} °{tempUnit}");
                    Ranges.Add($"{pressures[1]}: {compRanges[1].Item1}→{compRanges[1].Item2} °{tempUnit}");
                }
                else
                {
                    // Otherwise each pressure becomes one entry in device order, so RangeNum
                    // indexes this list.
                    foreach (Pressure pressure in pressures)
                        Ranges.Add(pressure.ToString());
                }
                // The first item of the device's current range is taken as the index into Ranges;
                // the second item is not used here.
                _rangeNum = activeRange.Item1;
            }
            else
            {
                // The argument is the module number times 16, e.g. module 2 reads with 32.
                Pressure pressure = await _comm.RepeatAsync(() => _comm.ReadFS(_moduleNum*16));
                Ranges = new List<string> {pressure.ToString()};
                // With a single entry, IsMultiRange is false and RangeNum is 0.
                _rangeNum = 0;
            }

            // treat the remaining whitespace FF's as empty/null strings
            if (SerialNumber.Length > 0 && SerialNumber[0] == 0xFF)
                SerialNumber = "";
        }

        #endregion

        #region UI

        /// <summary>
        /// Adds the module number to 'A', e.g. 1 gives "Module B".
        /// </summary>
        public string ModuleName => $"Module {(char)(_moduleNum + 'A')}";

        /// <summary>
        /// Set by InitializeAsync; the setter raises no change notification.
        /// </summary>
        public bool IsPresent { get; set; }

        /// <summary>
        /// 65 is the code of 'A', so this is the same letter ModuleName shows.
        /// </summary>
        public char Letter => (char) (65 + _moduleNum);

        public string SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                if (_serialNumber == value)
                    return;
                _serialNumber = value;
                _serialNumberChanged = true;
                NotifyPropertyChanged(nameof(SerialNumber));
            }
        }

        public List<string> Ranges { get; private set; }

        public int RangeNum
        {
            get { return _rangeNum; }
            set
            {
                if (_rangeNum == value)
                    return;
                _rangeNum = value;
                _rangeChanged = true;

                NotifyPropertyChanged(nameof(RangeNum));
                // Range is derived from RangeNum, so it is notified as well.
                NotifyPropertyChanged(nameof(Range));
            }
        }

        /// <summary>
        /// Null while Ranges is empty; otherwise the entry at RangeNum.
        /// </summary>
        public string Range => (Ranges.Count > 0) ? Ranges[RangeNum] : null;

        /// <summary>
        /// True only with two or more entries.
        /// </summary>
        public bool IsMultiRange => Ranges.Count > 1;

        #region Manufacture

        public DateTime ManDate
        {
            get
            {
                return _manDate;
            }
            set
            {
                if (_manDate == value)
                    return;
                _manDate = value;
                _manDateChanged = true;
                NotifyPropertyChanged(nameof(ManDate));
            }
        }

        /// <summary>
        /// Formatted with the current culture's short date pattern.
        /// </summary>
        public string ManDateDisplay => ManDate.ToShortDateString();

        #endregion

        #region Calibration

        public DateTime CalDate
        {
            get
            {
                return _calDate;
            }
            set
            {
                if (_calDate == value)
                    return;
                _calDate = value;
                _calDateChanged = true;
                NotifyPropertyChanged(nameof(CalDate));
            }
        }

        public DateTime DueDate
        {
            get { return _dueDate; }
            set
            {
                if (_dueDate == value)
                    return;
                _dueDate = value;
                _dueDateChanged = true;
                NotifyPropertyChanged(nameof(DueDate));
            }
        }

        /// <summary>
        /// String0 to String3 map to user string slots 0 to 3 in the ReadUserString and
        /// WriteUserString calls.
        /// </summary>
        public string String0
        {
            get { return _string0; }
            set
            {
                if (_string0 == value)
                    return;
                _string0 = value;
                _string0Changed = true;
                NotifyPropertyChanged(nameof(String0));
            }
        }

        public string String1
        {
            get { return _string1; }
            set
            {
                if (_string1 == value)
                    return;
                _string1 = value;
                _string1Changed = true;
                NotifyPropertyChanged(nameof(String1));
            }
        }

        public string String2
        {
            get { return _string2; }
            set
            {
                if (_string2 == value)
                    return;
                _string2 = value;
                _string2Changed = true;
                NotifyPropertyChanged(nameof(String2));
            }
        }

        public string String3
        {
            get { return _string3; }
            set
            {
                if (_string3 == value)
                    return;
                _string3 = value;
                _string3Changed = true;
                NotifyPropertyChanged(nameof(String3));
            }
        }

        #endregion

        #endregion

        /// <summary>
        ///     Writes this object's settings to the hardware.
        /// </summary>
        public virtual async Task SetSettings()
        {
            // Every write happens between program mode and the return to normal mode, which
            // follows even when a write throws.
            await _comm.RepeatAsync(() => _comm.SetProgramMode());

            try
            {
                // Writes run in a fixed order, range, calibration date, due date, then strings 0
                // to 3, and a throw skips every write after it.
                if (_rangeChanged)
                {
                    await _comm.RepeatAsync(() => _comm.SetCurrentRange(_moduleNum, RangeNum));
                }
                if (_calDateChanged)
                {
                    await _comm.RepeatAsync(() => _comm.WriteCalibrationDate(_moduleNum, CalDate));
                }
                if (_dueDateChanged)
                {
                    await _comm.RepeatAsync(() => _comm.WriteCalibrationDueDate(_moduleNum, DueDate));
                }
                if (_string0Changed)
                {
                    await _comm.RepeatAsync(() => _comm.WriteUserString(_moduleNum, 0, String0));
                }
                if (_string1Changed)
                {
                    await _comm.RepeatAsync(() => _comm.WriteUserString(_moduleNum, 1, String1));
                }
                if (_string2Changed)
                {
                    await _comm.RepeatAsync(() => _comm.WriteUserString(_moduleNum, 2, String2));
                }
                if (_string3Changed)
                {
                    await _comm.RepeatAsync(() => _comm.WriteUserString(_moduleNum, 3, String3));
                }
            }
            finally
            {
                await _comm.RepeatAsync(() => _comm.SetNormalMode());
            }
        }
    }
}
