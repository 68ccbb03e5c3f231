/*
 * Holds a device's serial settings: baud rate, stop bits and parity for the main port, the same
 * three for an auxiliary port on dual-serial devices, and a Modbus address. It reads them from the
 * device, saves them to XML, loads them back and sends only edited values to the device.
 * InitializeAsync must run first, because the DualSerial and SerialModbus flags it sets decide
 * which ports ToXml, FromXml and SetSettings use. Property setters mark each edited value, and
 * SetSettings reads those marks.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;

namespace GalveLix {
	public class SerialSettings : BaseViewModel, IDeviceSettings {
		static readonly XName OptionsXName = "Serial";
		static readonly XName BaudXName = "Baud";
		static readonly XName StopXName = "StopBits";
		static readonly XName ParityXName = "Parity";

		static readonly XName BaudBXName = "BaudB";
		static readonly XName StopBXName = "StopBitsB";
		static readonly XName ParityBXName = "ParityB";

		/// <summary>
		/// A changed flag is set only by a property setter that receives a different value.
		/// InitializeAsync writes the fields directly, so values loaded from the device do not
		/// count as edits.
		/// </summary>
		bool _modbusAddrChanged;
		byte _modbusAddr;
		bool _baudChanged;
		int _baud;
		bool _baudBChanged;
		int _baudB;
		bool _stopBitsChanged;
		StopBits _stopBits;
		bool _stopBitsBChanged;
		StopBits _stopBitsB;
		bool _parityChanged;
		Parity _parity;
		bool _parityBChanged;
		Parity _parityB;

		public SerialSettings() {

		}

		public async Task InitializeAsync(DeviceComm comm) {
			// The cast throws InvalidCastException when comm does not implement ISerialDeviceComm.
			var serialComm = (ISerialDeviceComm)comm;
			try {
				// Any exception from this read is taken to mean the device has no serial Modbus,
				// and the address falls back to 0.
				_modbusAddr = await serialComm.Stream.RepeatAsync(comm.ReadModbusAddress);
				SerialModbus = true;
			}
			catch {
				_modbusAddr = 0;
				SerialModbus = false;
			}
			try {
				// Reading the auxiliary baud rate also serves as the dual-port probe. Success
				// stores BaudB and sets DualSerial, while failure leaves _baudB untouched.
				_baudB = await serialComm.Stream.RepeatAsync(() => serialComm.GetBaudRate(PortSelection.Aux));
				DualSerial = true;
			}
			catch {
				DualSerial = false;
			}
			// Dual devices address the main port as A, and single-port devices use Default. These
			// reads are not wrapped, so a failure here propagates to the caller.
			if (DualSerial) {
				_stopBitsB = await serialComm.Stream.RepeatAsync(() => serialComm.GetStopBits(PortSelection.Aux));
				_parityB = await serialComm.Stream.RepeatAsync(() => serialComm.GetParity(PortSelection.Aux));
				_baud = await serialComm.Stream.RepeatAsync(() => serialComm.GetBaudRate(PortSelection.A));
				_stopBits = await serialComm.Stream.RepeatAsync(() => serialComm.GetStopBits(PortSelection.A));
				_parity = await serialComm.Stream.RepeatAsync(() => serialComm.GetParity(PortSelection.A));
			}
			else {
				_baud = await serialComm.Stream.RepeatAsync(() => serialComm.GetBaudRate(PortSelection.Default));
				_stopBits = await serialComm.Stream.RepeatAsync(() => serialComm.GetStopBits(PortSelection.Default));
				_parity = await serialComm.Stream.RepeatAsync(() => serialComm.GetParity(PortSelection.Default));
			}
		}

		public bool DualSerial { get; private set; }

		public bool SerialModbus { get; private set; }

		/// <summary>
		/// Assigning the current value returns early, so no flag is set and no event is raised. For
		/// example, if ModbusAddr is already 5, setting it to 5 leaves _modbusAddrChanged false.
		/// </summary>
		public byte ModbusAddr {
			get { return _modbusAddr; }
			set {
				if (_modbusAddr == value) {
					return;
				}
				_modbusAddr = value;
				_modbusAddrChanged = true;
				NotifyPropertyChanged("ModbusAddr");
			}
		}

		public int Baud {
			get { return _baud; }
			set {
				if (_baud == value) {
					return;
				}
				_baud = value;
				_baudChanged = true;
				NotifyPropertyChanged("Baud");
			}
		}

		public int BaudB {
			get { return _baudB; }
			set {
				if (_baudB == value) {
					return;
				}
				_baudB = value;
				_baudBChanged = true;
				NotifyPropertyChanged("BaudB");
			}
		}

		public StopBits StopBits {
			get { return _stopBits; }
			set {
				if (_stopBits == value) {
					return;
				}
				_stopBits = value;
				_stopBitsChanged = true;
				NotifyPropertyChanged("StopBits");
			}
		}

		public StopBits StopBitsB {
			get { return _stopBitsB; }
			set {
				if (_stopBitsB == value) {
					return;
				}
				_stopBitsB = value;
				_stopBitsBChanged = true;
				NotifyPropertyChanged("StopBitsB");
			}
		}

		public Parity Parity {
			get { return _parity; }
			set {
				if (_parity == value) {
					return;
				}
				_parity = value;
				_parityChanged = true;
				NotifyPropertyChanged("Parity");
			}
		}


		public Parity ParityB {
			get { return _parityB; }
			set {
				if (_parityB == value) {
					return;
				}
				_parityB = value;
				_parityBChanged = true;
				NotifyPropertyChanged("ParityB");
			}
		}



		/// <summary>
		/// The B elements are written only when DualSerial is true. Enum values are written by
		/// name, which FromXml parses back with Enum.Parse.
		/// </summary>
		public void ToXml(XDocument doc) {
			XElement element;
			if (DualSerial) {
				element = new XElement(OptionsXName, new XElement(BaudXName, Baud), new XElement(StopXName, StopBits), new XElement(ParityXName, Parity),
					new XElement(BaudBXName, BaudB), new XElement(StopBXName, StopBitsB), new XElement(ParityBXName, ParityB));

			}
			else {
				element = new XElement(OptionsXName, new XElement(BaudXName, Baud), new XElement(StopXName, StopBits), new XElement(ParityXName, Parity));
			}
			doc.Root.Add(element);
		}

		/// <summary>
		/// Returns false when the Serial element is missing or any value fails, and true otherwise;
		/// it never returns null. Values go through the properties as they are read, so values read
		/// before a failure are already stored and flagged.
		/// </summary>
		public bool? FromXml(XDocument doc) {
			XElement element = doc.Root.Element(OptionsXName);
			if (element == null) {
				return false;
			}
			try {
				// If the element is missing, the cast throws ArgumentNullException, an
				// ArgumentException, so the method returns false. A baud rate outside
				// SerialCommands.BaudRates also returns false, although it is already assigned.
				Baud = (int)element.Element(BaudXName);
				if (!(SerialCommands.BaudRates.Contains(Baud))) {
					return false;
				}
				StopBits = (StopBits)Enum.Parse(typeof(StopBits), (string)element.Element(StopXName));
				Parity = (Parity)Enum.Parse(typeof(Parity), (string)element.Element(ParityXName));
				// B values are read only when InitializeAsync found a second port. On a
				// single-port device, saved B elements are ignored.
				if (DualSerial) {
					BaudB = (int)element.Element(BaudBXName);
					if (!(SerialCommands.BaudRates.Contains(BaudB))) {
						return false;
					}
					StopBitsB = (StopBits)Enum.Parse(typeof(StopBits), (string)element.Element(StopBXName));
					ParityB = (Parity)Enum.Parse(typeof(Parity), (string)element.Element(ParityBXName));
				}
				return true;
			}
			catch (FormatException) {
				return false;
			}
			catch (ArgumentException) {
				return false;
			}
		}

		/// <summary>
		/// Returns true if any port parameter was sent, meaning the port settings changed. A Modbus
		/// address change alone leaves the result false. Send failures propagate to the caller.
		/// </summary>
		public async Task<bool> SetSettings(DeviceComm comm) {
			var serialComm = (ISerialDeviceComm)comm;
			bool reset = false;
			if (_modbusAddrChanged) {
				await comm.Stream.RepeatAsync(() => comm.SetModbusAddress(ModbusAddr));
			}
			// Uses the same port choice as InitializeAsync, so the main-port values go back to the
			// port they were read from.
			PortSelection portSelA = DualSerial ? PortSelection.A : PortSelection.Default;
			if (_baudChanged) {
				reset = true;
				await serialComm.Stream.RepeatAsync(() => serialComm.SetBaudRate(Baud, portSelA));
			}
			if (_parityChanged) {
				reset = true;
				await serialComm.Stream.RepeatAsync(() => serialComm.SetParity(Parity, portSelA));
			}
			if (_stopBitsChanged) {
				reset = true;
				await serialComm.Stream.RepeatAsync(() => serialComm.SetStopBits(StopBits, portSelA));
			}
			if (DualSerial) {
				if (_baudBChanged) {
					reset = true;
					await serialComm.Stream.RepeatAsync(() => serialComm.SetBaudRate(BaudB, PortSelection.Aux));
				}
				if (_parityBChanged) {
					reset = true;
					await serialComm.Stream.RepeatAsync(() => serialComm.SetParity(ParityB, PortSelection.Aux));
				}
				if (_stopBitsBChanged) {
					reset = true;
					await serialComm.Stream.RepeatAsync(() => serialComm.SetStopBits(StopBitsB, PortSelection.Aux));
				}
			}
			return reset;
		}

		/// <summary>
		/// Does no checks and always reports success.
		/// </summary>
		public bool VerifySettings() {
			return true;
		}
	}
}
