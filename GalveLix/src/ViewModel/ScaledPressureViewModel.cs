/*
 * Reads and writes the scaling of an intelligent analog pressure channel. InitializeAsync loads
 * the unit, type, sensitivity, offset, full scale, minimum pressure and serial number from the
 * device, or uses defaults when the channel is not that kind. Continue only sets OK and closes,
 * and SetValues then writes the edited values back. Sensitivity and offset are shown inverted from
 * the device's stored form, and SetValues undoes that conversion.
 */
using System;
using System.Threading.Tasks;

namespace GalveLix.ViewModel
{
	using Ixbelio.DevicesAsync;
	using Ixbelio.Framework;
	using Ixbelio.WpfControls;
	using Ixbelio.Measurement;
	
	public class ScaledPressureViewModel : OkCancelViewModel
	{
		private int _chan;
		private DaqComm _comm;
		private string _serialNum;
		private PressureUnit _pUnit;
		private PressureType _pType;
		private double _offset;
		private double _sensitivity;
		private double _fullScale;
		private double _minP;

		public ScaledPressureViewModel(DaqComm comm, int chan)
		{
			_comm = comm;
			_chan = chan;
			this.OK = false;
		}

		public async Task InitializeAsync()
		{
			SensorType type = (await _comm.RepeatAsync(() => { return _comm.ReadDetailedSensorType(_chan); })).Value;
			this.PUnit = PressureUnit.Psi;
			if (type.Class == SensorClass.Analog && type.Intelligence == SensorIntelligence.Intelligent)
			{
				await _comm.RepeatAsync(() => { return _comm.SetProgramMode(); });

				this.PUnit = await _comm.RepeatAsync<PressureUnit>(() => { return _comm.ReadSensorInternalPressureUnit(_chan); });
				this.PType = type.PressureType;
				float sens = await _comm.RepeatAsync<float>(() => { return _comm.ReadScaledSensitivity(_chan); });
				// The stored value is inverted for display, and the offset is then scaled by the
				// result. A stored sensitivity of 2 shows as 500, and a stored offset of 0.1 then
				// shows as 50.
				Sensitivity = 1000 / sens;
				float offset = await _comm.RepeatAsync<float>(() => { return _comm.ReadScaledOffset(_chan); });
				Offset = offset * Sensitivity;
				FullScale = await _comm.RepeatAsync<float>(() => { return _comm.ReadScaledFullScale(_chan); });
				MinP = await _comm.RepeatAsync<float>(() => { return _comm.ReadScaledMinPressure(_chan, false); });
				SerialNum = await _comm.RepeatAsync<string>(() => { return _comm.ReadChannelSerialNum(_chan); });

				await _comm.RepeatAsync(() => { return _comm.SetNormalMode(); });
			}
			else
			{
				SerialNum = "";
				this.PUnit = PressureUnit.Psi;
				this.PType = PressureType.Gauge;
				Offset = 0;
				// A zero sensitivity would make SetValues divide by zero, so OK waits until the
				// user enters a value.
				Sensitivity = 0;
				FullScale = 0;
			}
		}

		public string SerialNum
		{
			get { return _serialNum; }
			set
			{
				_serialNum = value;
				NotifyPropertyChanged("SerialNum");
			}
		}

		public PressureUnit PUnit
		{
			get { return _pUnit; }
			set
			{
				_pUnit = value;
				NotifyPropertyChanged("PUnit");
			}
		}

		public PressureType PType
		{
			get { return _pType; }
			set
			{
				_pType = value;
				NotifyPropertyChanged("PType");
			}
		}

		public double Offset
		{
			get { return _offset; }
			set
			{
				_offset = value;
				NotifyPropertyChanged("Offset");
			}
		}

		public double Sensitivity
		{
			get { return _sensitivity; }
			set
			{
				_sensitivity = value;
				NotifyPropertyChanged("Sensitivity");
			}
		}

		public double FullScale
		{
			get { return _fullScale; }
			set
			{
				_fullScale = value;
				NotifyPropertyChanged("FullScale");
			}
		}

		public double MinP
		{
			get { return _minP; }
			set
			{
				_minP = value;
				NotifyPropertyChanged("MinP");
			}
		}

		public bool OK { get; private set; }

		protected override bool CanContinue
		{
			get { return Sensitivity != 0; }
		}

		protected override void Continue()
		{
			OK = true;
			this.CloseViewCommand.Execute(null);
		}

		public async Task SetValues()
		{
			// This reverses InitializeAsync: a Sensitivity of 500 gives 1000/500 = 2, and an
			// Offset of 50 gives 50/500 = 0.1. The voltage range uses the same factor, so MinP 0
			// and FullScale 100 at Sensitivity 50 give a range of 0 to 5.
			double sensToWrite = 1000/Sensitivity;
			double offsetToWrite = Offset/Sensitivity;
			double vMin = MinP*Sensitivity/1000;
			double vMax = FullScale*Sensitivity/1000;
			FSRange vRange = new FSRange(vMin, vMax, 0);
			FSRange pRange = new FSRange(MinP, FullScale, null);
			await _comm.RepeatAsync(() => { return _comm.SetProgramMode(); });
			// The current sensor type is read in program mode to decide whether it has to change.
			SensorType type = await _comm.RepeatAsync<SensorType>(() => { return _comm.ReadSensorType(_chan); });
			// If the stored type is not an intelligent analog type with the chosen pressure type
			// and map 0, it is rewritten and the device is reset. Program mode is then entered
			// again before the remaining writes.
			if (type.Class != SensorClass.Analog || type.PressureType != PType || type.Intelligence != SensorIntelligence.Intelligent || type.Map != 0)
			{
				await _comm.RepeatAsync(() => { return _comm.WriteSensorType(_chan, new SensorType(SensorClass.Analog, PType, SensorIntelligence.Intelligent, 0), false); });
				await _comm.RepeatAsync(() => { return _comm.Reset(20000); });
				await _comm.RepeatAsync(() => { return _comm.SetProgramMode(); });
			}
			await _comm.RepeatAsync(() => { return _comm.WriteSensorInternalPressureUnit(_chan, PUnit, false); });
			await _comm.RepeatAsync(() => { return _comm.WriteScaledOffset(_chan, offsetToWrite, false); });
			await _comm.RepeatAsync(() => { return _comm.WriteScaledSensitivity(_chan, sensToWrite, false); });
			await _comm.RepeatAsync(() => { return _comm.WriteScaledFullScale(_chan, FullScale, false); });
			await _comm.RepeatAsync(() => { return _comm.WriteScaledMinPressure(_chan, MinP, false); });
			await _comm.RepeatAsync(() => { return _comm.WriteChannelSerialNum(_chan, SerialNum, false); });
			// A failure writing the pressure range is swallowed, so the voltage range write and
			// the final reset still run.
			try
			{
				await _comm.RepeatAsync(() => { return _comm.WriteSensorPRange(_chan, pRange, false); });
			}
			catch
			{ }
			await _comm.RepeatAsync(() => { return _comm.WriteSensorVRange(_chan, vRange, false); });
			// This final reset is called once, not through RepeatAsync like the steps before it.
			await _comm.Reset(20000);
		}
	}
}
