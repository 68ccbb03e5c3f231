/*
 * Holds the settings of one DAQ channel's sensor for the UI and syncs them with the device through
 * _comm. InitializeAsync reads the sensor type first; the class it finds decides which other reads
 * run (serial and part numbers, dates, slope, offset, four user strings, ranges) and what
 * placeholders fill the rest. Property setters store edits, set a per-field changed flag and raise
 * change notifications. SetSettings then writes only the flagged fields, inside program mode. The
 * commands save, load or replace coefficients; after a confirmed load they rerun InitializeAsync
 * and raise KoefLoaded with the channel number.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.WpfControls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Linq;
using System.IO;
using GalveLix.ViewModel;

namespace GalveLix
{
	public class DaqSensorSettings : BaseViewModel
	{
		/// <summary>
		/// Compared against DaqComm.MinDetailedTypeVersion to choose between the detailed and the
		/// plain type read.
		/// </summary>
		private FirmwareVersion _firmware;
		/// <summary>
		/// Stays null before InitializeAsync, and after it when the detailed read returns null;
		/// ToString relies on catching that case.
		/// </summary>
		private SensorType? _type;
		protected DaqComm _comm;

		private bool _isMultiRange;
		private bool _isSingleRange;
		/// <summary>
		/// Set by every RangeNum assignment, including the one InitializeAsync makes from the
		/// device's active range, so a later SetSettings writes that range back.
		/// </summary>
		private bool _rangeChanged;
		private int _rangeNum;

		/// <summary>
		/// SetSettings in this class never writes the serial number, part number or manufacture
		/// date, although their setters raise these flags.
		/// </summary>
		protected bool _serialNumberChanged;
		private string _serialNumber;
		protected bool _partNumberChanged;
		private string _partNumber;
		protected bool _manDateChanged;
		private DateTime _manDate;
		private bool _calDateChanged;
		private DateTime _calDate;
		private bool _dueDateChanged;
		private DateTime _dueDate;

		/// <summary>
		/// Only the Slope and Offset setters raise these flags; InitializeAsync writes the backing
		/// fields directly, so a fresh read is never marked as changed.
		/// </summary>
		public bool _slopeChanged;
		public double _slope;
		public bool _offsetChanged;
		public double _offset;

		/// <summary>
		/// The four user strings map to device string slots 0 to 3, in both the reads and the
		/// writes.
		/// </summary>
		private bool _string0Changed;
		private string _string0;
		private bool _string1Changed;
		private string _string1;
		private bool _string2Changed;
		private string _string2;
		private bool _string3Changed;
		private string _string3;

		/// <summary>
		/// Only stores its arguments and does no device I/O; the device-backed properties stay
		/// unset until InitializeAsync runs.
		/// </summary>
		public DaqSensorSettings(DaqComm comm, int channelNum, PressureUnit unit, FirmwareVersion version)
		{
			_comm = comm;
			ChannelNum = channelNum;
			Unit = unit;
			_firmware = version;
		}

		public bool SupportsIntelligence
		{
			get { return _firmware >= DaqComm.MinDetailedTypeVersion; }
		}

		public async Task InitializeAsync()
		{
			if (SupportsIntelligence)
			{
				// The detailed read carries class, intelligence and map, so all three are taken
				// from it here.
				_type = await _comm.RepeatAsync(() => (_comm.ReadDetailedSensorType(ChannelNum)));

				// A null detailed type is treated as a plain, non-smart voltage channel with map
				// 1.
				if (_type == null)
				{
					SensorClass = SensorClass.Voltage;
					IsSmart = false;
					Map = 1;
				}
				else
				{
					SensorClass = _type.Value.Class;
					// IsSmart is true only when Intelligence equals Intelligent; a null
					// Intelligence gives false.
					IsSmart = _type.Value.Intelligence != null && _type.Value.Intelligence == SensorIntelligence.Intelligent;
					Map = _type.Value.Map ?? 1;
				}
			}
			else
			{
				// The plain read has no intelligence field, so every class except Pressure counts
				// as smart. _type.Value is used without a null check on this path.
				_type = await _comm.RepeatAsync(() => (_comm.ReadSensorType(ChannelNum)));

				SensorClass = _type.Value.Class;
				IsSmart = SensorClass != SensorClass.Pressure;
				Map = 1;
			}

			IsReady = SensorClass != SensorClass.NotReady;
			// Voltage and NotReady channels are not sensors; every other class takes the full
			// sensor read below.
			IsSensor = SensorClass != SensorClass.Voltage && SensorClass != SensorClass.NotReady;
		    if (IsSensor)
		    {
		        _serialNumber = await _comm.RepeatAsync(() => (_comm.ReadChannelSerialNum(ChannelNum)));
		        IsPresent = true;
                // Each of these five reads swallows its exception and leaves the field as it was.
                // On a first run that is default(DateTime) or 0.
                try { _manDate = await _comm.RepeatAsync(() => (_comm.ReadManufactureDate(ChannelNum))); } catch { }
                try { _calDate = await _comm.RepeatAsync(() => (_comm.ReadCalibrationDate(ChannelNum))); } catch { }
                try { _dueDate = await _comm.RepeatAsync(() => (_comm.ReadCalibrationDueDate(ChannelNum))); } catch { }
                try { _slope = await _comm.RepeatAsync(() => (_comm.ReadSensorSlope(ChannelNum))); } catch { }
                try { _offset = await _comm.RepeatAsync(() => (_comm.ReadSensorOffset(ChannelNum))); } catch { }
		        // The user-string reads are not wrapped, so a failure here ends InitializeAsync.
		        // Name, part number and ranges are then left unset.
		        _string0 = await _comm.RepeatAsync(() => (_comm.ReadUserString(ChannelNum, 0)));
                _string1 = await _comm.RepeatAsync(() => (_comm.ReadUserString(ChannelNum, 1)));
                _string2 = await _comm.RepeatAsync(() => (_comm.ReadUserString(ChannelNum, 2)));
                _string3 = await _comm.RepeatAsync(() => (_comm.ReadUserString(ChannelNum, 3)));

                // A string whose first character has code 255 is replaced by an empty string; any
                // other content is kept unchanged.
                if (_string0.Length > 0 && _string0[0] == 255) { _string0 = ""; }
                if (_string1.Length > 0 && _string1[0] == 255) { _string1 = ""; }
                if (_string2.Length > 0 && _string2[0] == 255) { _string2 = ""; }
                if (_string3.Length > 0 && _string3[0] == 255) { _string3 = ""; }

                // Goes through the SerialNumber setter, unlike the field assignments above.
                // Clearing it therefore sets _serialNumberChanged and raises a notification.
                if (SerialNumber.Length > 0 && SerialNumber[0] == 255) { SerialNumber = ""; }

                // With an empty serial number, Pressure and Rtd sensors get a class label; other
                // classes keep the empty name.
                Name = SerialNumber;
		        if (string.IsNullOrEmpty(Name))
		        {
		            switch (SensorClass)
		            {
		                case SensorClass.Pressure:
		                    Name = "Pressure Sensor";
                            break;
                        case SensorClass.Rtd:
                            Name = "RTD";
                            break;
		            }
		        }

		        _partNumber = await _comm.RepeatAsync(() => (_comm.ReadChannelPartNum(ChannelNum)));

		        // A new list on each run, so a reload after loading coefficients does not keep
		        // ranges from the old sensor.
		        Ranges = new List<string>();
		        if (SensorClass == SensorClass.Pressure)
		        {
		            var ranges = await _comm.RepeatAsync(() => (_comm.ReadSensorPRanges(ChannelNum)));
		            // More than one span gives multi-range. Zero or one span gives single-range.
		            // The fields are set directly, so no IsMultiRange or IsSingleRange
		            // notification is raised.
		            _isMultiRange = ranges.Spans.Count > 1;
		            _isSingleRange = !_isMultiRange;
                    foreach (var r in ranges.Spans)
                    {
                        // The unit suffix is the unit's name followed by the character
                        // Pressure.TypeChar returns for this sensor's pressure type.
                        Ranges.Add(GetRangeDisplay(r, _isMultiRange, string.Format("{0}{1}", Unit.Name, Pressure.TypeChar(_type.Value.PressureType))));
                    }

		            var activeRange = await _comm.RepeatAsync(() => (_comm.ReadSensorActivePRange(ChannelNum)));
		            // RangeNum's setter indexes Ranges, so the device's active range number has to
		            // be below the number of spans read above.
		            if (ranges.Spans.Count > 0 && activeRange.Num != null)
		            {
                        RangeNum = activeRange.Num.Value;
		            }
		        }
		        else
		        {
                    _isMultiRange = false;
                    _isSingleRange = false;
                }
		    }
		    else if (!IsReady)
		    {
		        IsSmart = false;
		        Name = "Pending";
		        _serialNumber = "Pending";
		        _partNumber = "";
		        _isMultiRange = false;
		        _isSingleRange = false;
		    }
		    else if (_comm.Type == DeviceType.Unknown)
		    {
		        IsSmart = false;
		        Name = "Missing";
		        _serialNumber = "Missing";
		        _partNumber = "Missing";

		        Ranges = new List<string>();
            }
		    else
		    {
		        IsSmart = false;
		        Name = "Voltage Channel";
		        _serialNumber = string.Format("Voltage Channel {0}", ChannelNum);
		        _partNumber = "";

		        Ranges = new List<string>();
		        // Voltage ranges are read only on firmware with detailed types. Otherwise Ranges
		        // stays empty and the range flags keep their earlier values.
		        if (SupportsIntelligence)
		        {
		            var ranges = await _comm.RepeatAsync(() => (_comm.ReadChanVRanges(ChannelNum)));
		            _isMultiRange = ranges.Spans.Count > 1;
		            _isSingleRange = !_isMultiRange;
		            foreach (var r in ranges.Spans)
		            {
                        Ranges.Add(GetRangeDisplay(r, _isMultiRange, "V"));
                    }

		            if (Ranges.Count > 0)
		            {
		                var activeRange = await _comm.RepeatAsync(() => (_comm.ReadChanActiveVRange(ChannelNum)));
		                if (ranges.Spans.Count > 0 && activeRange.Num != null)
		                {
		                    RangeNum = activeRange.Num.Value;
		                }
		            }
		        }
		    }
		}

		public int ChannelNum { get; private set; }
		public SensorClass SensorClass { get; private set; }
		public bool IsReady { get; private set; }
		public bool IsSensor { get; private set; }
		public bool IsSmart { get; private set; }
		public int Map { get; private set; }
		public List<string> Ranges { get; private set; }
		/// <summary>
		/// Changes only through the RangeNum setter, which copies the matching entry of Ranges.
		/// </summary>
		public string Range { get; private set; }

		public bool IsMultiRange
		{
			get { return _isMultiRange; }
			set
			{
				_isMultiRange = value;
				NotifyPropertyChanged("IsMultiRange");
			}
		}
		public bool IsSingleRange
		{
			get { return _isSingleRange; }
			set
			{
				_isSingleRange = value;
				NotifyPropertyChanged("IsSingleRange");
			}
		}
		/// <summary>
		/// The setter stores the value and notifies before indexing Ranges. An out-of-range value
		/// therefore throws after RangeNum has changed but before Range and _rangeChanged are
		/// updated. Assigning the same number again still marks the range as changed.
		/// </summary>
		public int RangeNum
		{
			get { return _rangeNum; }
			set
			{
				_rangeNum = value;
				NotifyPropertyChanged("RangeNum");
				Range = Ranges[_rangeNum];
				NotifyPropertyChanged("Range");
				_rangeChanged = true;
			}
		}
		public PressureUnit Unit { get; private set; }
		public bool IsPresent { get; private set; }

		/// <summary>
		/// This setter and those below skip equal values, so setting a value the field already
		/// holds neither flags it nor notifies.
		/// </summary>
		public string SerialNumber
		{
			get { return _serialNumber; }
			set
			{
				if (_serialNumber == value)
				{
					return;
				}

				_serialNumber = value;
				_serialNumberChanged = true;
				NotifyPropertyChanged("SerialNumber");
			}
		}
		public string PartNumber
		{
			get { return _partNumber; }
			set
			{
				if (_partNumber == value)
				{
					return;
				}

				_partNumber = value;
				_partNumberChanged = true;
				NotifyPropertyChanged("PartNumber");
			}
		}
		public DateTime ManDate
		{
			get { return _manDate; }
			set
			{
				if (_manDate == value)
				{
					return;
				}

				_manDate = value;
				_manDateChanged = true;
				NotifyPropertyChanged("ManDate");
			}
		}
		public string ManDateDisplay
		{
			// Formatted with the current culture's short date pattern.
			get { return ManDate.ToShortDateString(); }
		}
		public DateTime CalDate
		{
			get { return _calDate; }
			set
			{
				if (_calDate == value)
				{
					return;
				}

				_calDate = value;
				_calDateChanged = true;
				NotifyPropertyChanged("CalDate");
			}
		}
		public DateTime DueDate
		{
			get { return _dueDate; }
			set
			{
				if (_dueDate == value)
				{
					return;
				}

				_dueDate = value;
				_dueDateChanged = true;
				NotifyPropertyChanged("DueDate");
			}
		}
		public double Slope
		{
			get { return _slope; }
			set
			{
				if (_slope == value)
				{
					return;
				}

				_slope = value;
				_slopeChanged = true;
				NotifyPropertyChanged("Slope");
			}
		}
		public double Offset
		{
			get { return _offset; }
			set
			{
				if (_offset == value)
				{
					return;
				}

				_offset = value;
				_offsetChanged = true;
				NotifyPropertyChanged("Offset");
			}
		}
		public string String0
		{
			get { return _string0; }
			set
			{
				if (_string0 == value)
				{
					return;
				}

				_string0 = value;
				_string0Changed = true;
				NotifyPropertyChanged("String0");
			}
		}
		public string String1
		{
			get { return _string1; }
			set
			{
				if (_string1 == value)
				{
					return;
				}

				_string1 = value;
				_string1Changed = true;
				NotifyPropertyChanged("String1");
			}
		}
		public string String2
		{
			get { return _string2; }
			set
			{
				if (_string2 == value)
				{
					return;
				}

				_string2 = value;
				_string2Changed = true;
				NotifyPropertyChanged("String2");
			}
		}
		public string String3
		{
			get { return _string3; }
			set
			{
				if (_string3 == value)
				{
					return;
				}

				_string3 = value;
				_string3Changed = true;
				NotifyPropertyChanged("String3");
			}
		}

		private RelayCommand _extractCommand;
		public ICommand ExtractCommand
		{
			get
			{
				// Created once and cached. It can execute only for sensors that are not smart.
				return _extractCommand ?? (_extractCommand = new RelayCommand(
					async x =>
					{
						await MakeKoef();
					},
					x =>
					{
						return !IsSmart && IsSensor;
					}));
			}
		}
		private RelayCommand _setPressureKoefCommand;
		public ICommand SetPressureKoefCommand
		{
			get
			{
				// The load commands below check only !IsSmart, so they are also available for
				// voltage and not-ready channels.
				return _setPressureKoefCommand ?? (_setPressureKoefCommand = new RelayCommand(
					async x =>
					{
						await SetKoef(SensorClass.Pressure);
					},
					x =>
					{
						return !IsSmart;
					}));
			}
		}
	    private RelayCommand _setRtdKoefCommand;
	    public ICommand SetRtdKoefCommand
	    {
	        get
	        {
	            return _setRtdKoefCommand ?? (_setRtdKoefCommand = new RelayCommand(
	                async x =>
	                {
	                    await SetKoef(SensorClass.Rtd);
	                },
	                x =>
	                {
	                    return !IsSmart;
	                }));
	        }
	    }
        private RelayCommand _setPressureParamCommand;
        public ICommand SetPressureParamCommand
        {
            get
            {
                return _setPressureParamCommand ?? (_setPressureParamCommand = new RelayCommand(
                    async x =>
                    {
                        await SetParam(SensorClass.Pressure);
                    },
                    x =>
                    {
                        return !IsSmart;
                    }));
            }
        }
	    private RelayCommand _setRtdParamCommand;
	    public ICommand SetRtdParamCommand
	    {
	        get
	        {
	            return _setRtdParamCommand ?? (_setRtdParamCommand = new RelayCommand(
	                async x =>
	                {
	                    await SetParam(SensorClass.Rtd);
	                },
	                x =>
	                {
	                    return !IsSmart;
	                }));
	        }
	    }
        private RelayCommand _setVoltageCommand;
		public ICommand SetVoltageCommand
		{
			get
			{
				return _setVoltageCommand ?? (_setVoltageCommand = new RelayCommand(
					async x =>
					{
						await SetVoltage();
					},
					x =>
					{
						return !IsSmart && IsSensor;
					}));
			}
		}
        /// <summary>
        /// The unit is put in program mode before any write and returned to normal mode afterwards,
        /// also when a write throws. The changed flags are not cleared here, so calling this again
        /// rewrites the same fields.
        /// </summary>
        public virtual async Task SetSettings()
        {
            // Called before the try block, so if entering program mode fails, SetNormalMode is not
            // attempted.
            await _comm.RepeatAsync(() => (_comm.SetProgramMode()));

            try
            {
                // Fields are written in a fixed order: dates, offset, slope, the four strings,
                // then the range.
                if (_calDateChanged)
                {
                    await _comm.RepeatAsync(() => (_comm.WriteCalibrationDate(ChannelNum, CalDate)));
                }
                if (_dueDateChanged)
                {
                    await _comm.RepeatAsync(() => (_comm.WriteCalibrationDueDate(ChannelNum, DueDate)));
                }
                if (_offsetChanged)
                {
                    await _comm.RepeatAsync(() => (_comm.SetSensorOffset(ChannelNum, Offset)));
                }
                if (_slopeChanged)
                {
                    await _comm.RepeatAsync(() => (_comm.SetSensorSlope(ChannelNum, Slope)));
                }
                if (_string0Changed)
                {
                    await _comm.RepeatAsync(() => (_comm.WriteUserString(ChannelNum, 0, String0)));
                }
                if (_string1Changed)
                {
                    await _comm.RepeatAsync(() => (_comm.WriteUserString(ChannelNum, 1, String1)));
                }
                if (_string2Changed)
                {
                    await _comm.RepeatAsync(() => (_comm.WriteUserString(ChannelNum, 2, String2)));
                }
                if (_string3Changed)
                {
                    await _comm.RepeatAsync(() => (_comm.WriteUserString(ChannelNum, 3, String3)));
                }
                if (_rangeChanged)
                {
                    // Every class other than Pressure takes the voltage-range command.
                    if (SensorClass == SensorClass.Pressure)
                    {
                        await _comm.RepeatAsync(() => (_comm.SetSensorActivePRange(ChannelNum, RangeNum)));
                    }
                    else
                    {
                        await _comm.RepeatAsync(() => (_comm.SetChanActiveVRange(ChannelNum, RangeNum)));
                    }
                }
            }
            finally
            {
                await _comm.RepeatAsync(() => (_comm.SetNormalMode()));
            }
		}

		public override string ToString()
		{
			try
			{
			    // Drops the last three characters of the type's string form. For a 10-character
			    // string this keeps the first 7. A null _type or a string shorter than three
			    // characters throws and falls through to the catch.
			    var type = _type.Value.ToString().Remove(_type.Value.ToString().Length - 3);
			    // The whole nullable is converted to text here, while the line above uses its
			    // Value.
			    if (_type.ToString() == "Voltage")
			    {
                    return string.Format("Channel {0}: {1} - Voltage", ChannelNum, Name);
			    }
                return string.Format("Channel {0}: {1} - {2} - {3}", ChannelNum, Name, type, _type.Value.Intelligence);
			}
			catch (Exception)
			{
				// Fallback when the type cannot be formatted, for example before InitializeAsync
				// or after a null detailed read.
				return string.Format("Channel {0}: {1}", ChannelNum, Name);
			}
		}

        /// <summary>
        /// In multi-range mode the label is a letter counted from 'A' by range.Num: Num 1, Min 0
        /// and Max 15.5 with unit "V" gives "B: 0 - 15.5 V". Values show up to three decimals. A
        /// null Num throws in this mode only.
        /// </summary>
        private string GetRangeDisplay(FSRange range, bool rangeChar, string unit)
        {
            if (rangeChar)
            {
                return string.Format("{0}: {1:0.###} - {2:0.###} {3}", (char)(65 + range.Num.Value), range.Min, range.Max, unit);
            }

            return string.Format("{0:0.###} - {1:0.###} {2}", range.Min, range.Max, unit);
        }

		/// <summary>
		/// Carries the channel number. It is raised only after a confirmed load and the reload that
		/// follows it.
		/// </summary>
		public event EventHandler<int> KoefLoaded;
		private void OnKoefLoaded()
		{
            KoefLoaded?.Invoke(this, ChannelNum);
		}

        /// <summary>
        /// Cancelling the dialog does nothing. Otherwise the chosen folder is stored in the
        /// settings before the device is read, so it is kept even if reading or saving fails.
        /// </summary>
        private async Task MakeKoef()
        {
			var diag = WindowController.CreateFileDialog(FileDialogType.Save);
			diag.DefaultExt = ".koef";
			diag.Filter = "Ixbelio coefficient file|*.koef|All files|*.*";
			diag.FilterIndex = 1;
			if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.KoefPath))
			{
				diag.InitialDirectory = Properties.Settings.Default.KoefPath;
			}

			var result = WindowController.ShowFileDialog(diag);
			if (result == true)
			{
				Properties.Settings.Default.KoefPath = Path.GetDirectoryName(diag.FileName);
				Properties.Settings.Default.Save();

			    var doc = new XDocument();
				var koef = new DaqSensorKoef();
                // The coefficients are read from the device into a DaqSensorKoef, then serialized
                // into the new document and written to the chosen path.
                await koef.GetValues(_comm, ChannelNum);
                koef.ToXml(doc);
                doc.Save(diag.FileName);
            }
        }
        private async Task SetKoef(SensorClass cl)
        {
			var diag = WindowController.CreateFileDialog(FileDialogType.Open);
			diag.DefaultExt = ".koef";
			diag.Filter = "Ixbelio coefficient file|*.koef|All files|*.*";
			diag.FilterIndex = 1;
			if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.KoefPath))
			{
				diag.InitialDirectory = Properties.Settings.Default.KoefPath;
			}

			var result = WindowController.ShowFileDialog(diag);
			if (result == true)
			{
				Properties.Settings.Default.KoefPath = Path.GetDirectoryName(diag.FileName);
				Properties.Settings.Default.Save();

				// Exceptions from loading the file are not caught in this method.
				var doc = XDocument.Load(diag.FileName);
				var koef = new DaqSensorKoef();
				var read = koef.FromXml(doc);
			    // A null result or a class that does not match the requested one reports a wrong
			    // device type. With a null result, the || stops before koef.Type is read.
			    if (read == null || cl != koef.Type.Class)
			    {
			        WindowController.Show(new MessageViewModel("The coefficient file is not the correct device type", "Error", MessageButtons.OK, MessageIcon.Error, false), true);
			    }
			    else if (read == false)
			    {
			        WindowController.Show(new MessageViewModel("The coefficient file is corrupt or unreadable", "Error", MessageButtons.OK, MessageIcon.Error, false), true);
			    }
			    else
			    {
			        string message = string.Format("Are you sure you want to load new coefficents onto channel {0}?", ChannelNum);
			        string caption = string.Format("Loading coefficients onto channel {0}.", ChannelNum);
			        // The write is handed to the confirmation dialog as a delegate. This method
			        // reloads the channel and raises KoefLoaded only when cvm.OK is true after the
			        // modal dialog closes.
			        var cvm = new SensorLoadViewModel(() => (koef.SetValues(_comm, ChannelNum)), message, caption);
			        WindowController.Show(cvm, true);
			        if (cvm.OK)
			        {
			            await InitializeAsync();
			            OnKoefLoaded();
			        }
			    }
			}
        }
        private async Task SetParam(SensorClass cl)
        {
            // Each class gets its own editor view model, initialized before it is shown; any class
            // other than Rtd or Pressure does nothing.
            if (cl == SensorClass.Rtd)
            {
                var vm = new RtdParamsViewModel(_comm, ChannelNum);

                await vm.InitializeAsync();
                WindowController.Show(vm, true);

                if (vm.OK)
                {
                    string message = string.Format("Are you sure you want to load new coefficents onto channel {0}?", ChannelNum);
                    string caption = string.Format("Loading coefficients onto channel {0}.", ChannelNum);
                    var cvm = new SensorLoadViewModel(() => (vm.Koef.SetValues(_comm, ChannelNum)), message, caption);
                    WindowController.Show(cvm, true);
                    if (cvm.OK)
                    {
                        await InitializeAsync();
                        OnKoefLoaded();
                    }
                }
            }
            else if (cl == SensorClass.Pressure)
            {
                var vm = new ScaledPressureViewModel(_comm, ChannelNum);

                await vm.InitializeAsync();
                WindowController.Show(vm, true);

                if (vm.OK)
                {
                    string message = string.Format("Are you sure you want to load new coefficents onto channel {0}?", ChannelNum);
                    string caption = string.Format("Loading coefficients onto channel {0}.", ChannelNum);
                    // Unlike the Rtd path, the write is the pressure view model's own SetValues,
                    // not a call on a coefficient object.
                    var cvm = new SensorLoadViewModel(() => (vm.SetValues()), message, caption);
                    WindowController.Show(cvm, true);
                    if (cvm.OK)
                    {
                        await InitializeAsync();
                        OnKoefLoaded();
                    }
                }
            }
        }
        private async Task SetVoltage()
		{
			// The confirmation dialog runs ClearKoef; the channel is reloaded so the UI reflects
			// the new voltage class.
			string message = string.Format("Are you sure you want to clear all coefficents from channel {0} and set it to voltage mode?", ChannelNum);
			string caption = string.Format("Setting channel {0} to voltage mode", ChannelNum);
			var cvm = new SensorLoadViewModel(() => (ClearKoef()), message, caption);
			WindowController.Show(cvm, true);
			if (cvm.OK)
			{
                await InitializeAsync();
                OnKoefLoaded();
			}
		}
        /// <summary>
        /// Sets program mode, writes a Voltage sensor type with PressureType.Unknown, then calls
        /// Reset(20000). None of these calls go through RepeatAsync, so a single failure ends the
        /// sequence.
        /// </summary>
        private async Task ClearKoef()
		{
			await _comm.SetProgramMode();
			await _comm.WriteSensorType(ChannelNum, new SensorType(SensorClass.Voltage, PressureType.Unknown), false);
			await _comm.Reset(20000);
		}
    }
}
