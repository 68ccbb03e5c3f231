/*
 * Edits the parameters of an RTD sensor channel. InitializeAsync reads the stored coefficients
 * when the channel is already an RTD, or fills fixed defaults otherwise. The user then edits the
 * properties. Continue packs them into a DaqSensorKoef in Koef, sets OK and closes without writing
 * anything to the device.
 */
using System;
using System.Threading.Tasks;

namespace GalveLix.ViewModel
{
	using Ixbelio.DevicesAsync;
	using Ixbelio.Framework;
	using Ixbelio.WpfControls;
	
	public class RtdParamsViewModel : OkCancelViewModel
	{
		private int _chan;
		private DaqComm _comm;
		private string _serialNum;
		private bool _is4Wire;
		private float _r0;
		private float _a;
		private float _b;
		private float _rsh;
		private float _rsl;
		private float _rlh;
		private float _rll;

		public RtdParamsViewModel(DaqComm comm, int chan)
		{
			_comm = comm;
			_chan = chan;
			this.OK = false;
		}

		public bool OK { get; private set; }

		public async Task InitializeAsync()
		{
			SensorType type = (await _comm.RepeatAsync(() => { return _comm.ReadDetailedSensorType(_chan); })).Value;
			if (type.Class == SensorClass.Rtd)
			{
				// The coefficients are read in program mode, and normal mode is restored before
				// the properties are filled.
				await _comm.RepeatAsync(() => { return _comm.SetProgramMode(); });

				double[] coefs = await _comm.RepeatAsync<double[]>(() => { return _comm.ReadSensorCoeffs(_chan, DaqSensorKoef.NumCoefsRtd0); });

				await _comm.RepeatAsync(() => { return _comm.SetNormalMode(); });
				// The array layout is 0 R0, 1 A, 2 B, 3 Rlh, 4 Rll, 5 Rsh, 6 Rsl. Continue writes
				// the same layout back.
				R0 = (float)coefs[0];
				A = (float)coefs[1];
				B = (float)coefs[2];
				Rll = (float)coefs[4];
				Rlh = (float)coefs[3];
				Rsl = (float)coefs[6];
				Rsh = (float)coefs[5];
				// Zero lead resistances on both sides mark a four-wire sensor, which matches how
				// Continue saves one.
				Is4Wire = ((Rll == 0f) && (Rlh == 0f));
				SerialNum = await _comm.RepeatAsync<string>(() => { return _comm.ReadChannelSerialNum(_chan); });
			}
			else
			{
				SerialNum = "";
				R0 = 1000f;
				A = 3.9083e-3f;
				B = 5.7750e-7f;
				Rll = 0f;
				Rlh = 0f;
				Rsl = 40000f;
				Rsh = 40000f;
				Is4Wire = true;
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

		public bool Is4Wire
		{
			get { return _is4Wire; }
			set
			{
				_is4Wire = value;
				NotifyPropertyChanged("Is4Wire");
			}
		}

		public DaqSensorKoef Koef { get; private set; }

		public float R0
		{
			get { return _r0; }
			set
			{
				_r0 = value;
				NotifyPropertyChanged("R0");
			}
		}

		public float A
		{
			get { return _a; }
			set
			{
				_a = value;
				NotifyPropertyChanged("A");
			}
		}

		public float B
		{
			get { return _b; }
			set
			{
				_b = value;
				NotifyPropertyChanged("B");
			}
		}

		public float Rsh
		{
			get { return _rsh; }
			set
			{
				_rsh = value;
				NotifyPropertyChanged("Rsh");
			}
		}

		public float Rsl
		{
			get { return _rsl; }
			set
			{
				_rsl = value;
				NotifyPropertyChanged("Rsl");
			}
		}

		public float Rlh
		{
			get { return _rlh; }
			set
			{
				_rlh = value;
				NotifyPropertyChanged("Rlh");
			}
		}

		public float Rll
		{
			get { return _rll; }
			set
			{
				_rll = value;
				NotifyPropertyChanged("Rll");
			}
		}
		
		protected override void Continue()
		{
			Koef = new DaqSensorKoef();

			// Indices up to 6 are filled, so NumCoefsRtd0 must be at least 7. Any other entries
			// stay 0.
			double[] coefs = new double[DaqSensorKoef.NumCoefsRtd0];
			coefs[0] = this.R0;
			coefs[1] = this.A;
			coefs[2] = this.B;
			coefs[6] = this.Rsl;
			coefs[5] = this.Rsh;
			// In four-wire mode the lead entries are forced to 0 whatever the fields hold, so the
			// saved values satisfy the four-wire test in InitializeAsync.
			if (this.Is4Wire)
			{
				coefs[4] = coefs[3] = 0;
			}
			else
			{
				coefs[4] = this.Rll;
				coefs[3] = this.Rlh;
			}

			Koef.FromRtdParams(SerialNum, coefs, 0);
			OK = true;
			this.CloseViewCommand.Execute(null);
		}
	}
}
