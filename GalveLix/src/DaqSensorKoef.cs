/*
 * Copies a DAQ smart sensor's calibration between the device and an XML document. GetValues reads
 * the sensor type, temperature unit, coefficients and four user strings with the device in program
 * mode. For pressure sensors it also reads units, compensation temperatures, order and
 * pressure/voltage ranges, and SetValues writes the same fields back. ToXml and FromXml move these
 * fields to and from child elements of the document root, and FromRtdParams fills them for an RTD
 * sensor directly. The coefficient count depends on Type, so Type must be set by GetValues,
 * FromXml or FromRtdParams before coefficients are read, written or serialized.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using NLog;

namespace GalveLix
{
    /// <summary>
    /// Holds all parameters for a DAQ smart sensor
    /// </summary>
    public class DaqSensorKoef : Koef<int>
    {
        /// <summary>
        /// Coefficient counts per sensor class and map; NumCoefs picks one of these.
        /// </summary>
        public const int NumCoefsP0 = 66;
        public const int NumCoefsP1 = 74;
        public const int NumCoefsRtd0 = 7;
        /// <summary>
        /// Number of user strings read, written and serialized for each sensor.
        /// </summary>
        public const int NumUserStrings = 4;

        /// <summary>
        /// Element names used in the XML template.
        /// </summary>
        static readonly XName _sensorTypeXName = "SensorType";
        static readonly XName _pressureTypeXName = "PressureType";
        static readonly XName _mapXName = "Map";
        static readonly XName _pUnitXName = "PressureUnit";
        static readonly XName _tUnitXName = "TemperatureUnit";
        static readonly XName _orderXName = "Order";
        static readonly XName _highTempXName = "HighCompTemp";
        static readonly XName _lowTempXName = "LowCompTemp";

        /// <summary>
        /// Prefixes combined with an index by GetIndexXName to name indexed elements such as each
        /// coefficient or range bound.
        /// </summary>
        const string _coefPrefix = "Co";
        const string _userPrefix = "User";
        const string _vMinPrefix = "VMin";
        const string _vMaxPrefix = "VMax";
        const string _pMinPrefix = "PMin";
        const string _pMaxPrefix = "PMax";

        /// <summary>
        /// The compensation, range and pressure-unit fields are filled only when Type.Class is
        /// Pressure; for RTD sensors they keep their defaults.
        /// </summary>
        ushort _compOrder;
        int _lowTemp;
        int _highTemp;
        FSRangeList _pRanges;
        FSRangeList _vRanges;
        TemperatureUnit _tUnit;
        PressureUnit _pUnit;
        /// <summary>
        /// Filled with NumCoefs entries for the Type in effect at load time, except that
        /// FromRtdParams stores the caller's array as given.
        /// </summary>
        double[] _coefs;
        string[] _user;

        public SensorType Type { get; private set; }

        public override string Device { get { return "DAQSensor"; } }

        /// <summary>
        /// The as-casts in these four overrides yield null for a non-DaqComm, and the call then
        /// throws NullReferenceException.
        /// </summary>
        public override Task<string> ReadPartNumber(DeviceComm comm, int chan)
        {
            return (comm as DaqComm).ReadChannelPartNum(chan);
        }

        public override Task<string> ReadSerialNumber(DeviceComm comm, int chan)
        {
            return (comm as DaqComm).ReadChannelSerialNum(chan);
        }

        public override Task WritePartNumber(DeviceComm comm, int chan)
        {
            return (comm as DaqComm).WriteChannelPartNum(chan, _partNum);
        }

        public override Task WriteSerialNumber(DeviceComm comm, int chan)
        {
            return (comm as DaqComm).WriteChannelSerialNum(chan, _serialNum, false);
        }

        /// <summary>
        /// Puts the device in program mode before the reads and back in normal mode after them; the
        /// switch back is reached only when every read succeeds.
        /// </summary>
        public override async Task GetValues(DeviceComm comm, int chan)
        {
            var daq = (DaqComm)comm;
            await comm.RepeatAsync(() => { return daq.SetProgramMode(); });
            await base.GetValues(comm, chan);
            // Type must be read before the coefficients because NumCoefs depends on it.
            Type = (await comm.RepeatAsync(() => { return daq.ReadDetailedSensorType(chan); })).Value;
            _tUnit = await comm.RepeatAsync(() => { return daq.ReadSensorInternalTemperatureUnit(chan); });

            _coefs = await comm.RepeatAsync(() => { return daq.ReadSensorCoeffs(chan, NumCoefs); });

            _user = new string[NumUserStrings];
            for (int i = 0; i < NumUserStrings; i++)
            {
                // The lambda captures the loop variable i, but each call is awaited before i
                // changes, so every read uses the current index.
                _user[i] = await comm.RepeatAsync(() => { return daq.ReadUserString(chan, i); });
            }

            if (Type.Class == SensorClass.Pressure)
                await GetPressureSensorValues(daq, chan);
           
            await comm.RepeatAsync(() => { return daq.SetNormalMode(); });
        }

        async Task GetPressureSensorValues(DaqComm comm, int chan)
        {

            _pUnit = await comm.RepeatAsync(() => { return comm.ReadSensorInternalPressureUnit(chan); });
            _compOrder = await comm.RepeatAsync(() => { return comm.ReadSensorOrder(chan); });
            _highTemp = await comm.RepeatAsync(() => { return comm.ReadHighCompensationTemperature(chan); });
            _lowTemp = await comm.RepeatAsync(() => { return comm.ReadLowCompensationTemperature(chan); });
            _pRanges = await comm.RepeatAsync(() => { return comm.ReadSensorPRanges(chan); });
            _vRanges = await comm.RepeatAsync(() => { return comm.ReadSensorVRanges(chan); });
        }

        /// <summary>
        /// Writes the sensor type first, resets the device and re-enters program mode, then writes
        /// the base fields, units, coefficients and user strings. The final normal-mode switch and
        /// reset are called directly rather than through RepeatAsync.
        /// </summary>
        public override async Task SetValues(DeviceComm comm, int chan)
        {
            var daq = (DaqComm)comm;
            await comm.RepeatAsync(() => { return daq.SetProgramMode(); });

            await comm.RepeatAsync(() => { return daq.WriteSensorType(chan, Type, false); });
            await comm.RepeatAsync(() => { return daq.Reset(20000); });
            await comm.RepeatAsync(() => { return daq.SetProgramMode(); });
            await base.SetValues(comm, chan);
            await comm.RepeatAsync(() => { return daq.SetTemperatureUnit(_tUnit); });
            await comm.RepeatAsync(() => { return daq.WriteSensorInternalTemperatureUnit(chan, _tUnit); });
            // Also written for RTD sensors, where FromXml and FromRtdParams set the pressure type
            // to Humidity.
            await comm.RepeatAsync(() => { return daq.WritePressureType(chan, Type.PressureType); });

            // Indexes _coefs up to NumCoefs. For example, an RTD array of 5 values from
            // FromRtdParams throws IndexOutOfRangeException at index 5, since RTD uses 7.
            for (int i = 0; i < NumCoefs; i++)
                await comm.RepeatAsync(() => { return daq.WriteSensorCoef(chan, i, _coefs[i]); });
        
            // Entries may be null when FromXml found no element for them.
            for (int i = 0; i < NumUserStrings; i++)
                await comm.RepeatAsync(() => { return daq.WriteUserString(chan, i, _user[i]); });

            if (Type.Class == SensorClass.Pressure)
                await SetPressureSensorValues(daq, chan);

            await comm.SetNormalMode();
            await comm.Reset(20000);
        }

        async Task SetPressureSensorValues(DaqComm comm, int chan)
        {

            await comm.RepeatAsync(() => { return comm.SetPressureUnit(_pUnit); });
            await comm.RepeatAsync(() => { return comm.WriteSensorInternalPressureUnit(chan, _pUnit, false); });
            await comm.RepeatAsync(() => { return comm.WriteHighCompensationTemperature(chan, _highTemp); });
            await comm.RepeatAsync(() => { return comm.WriteLowCompensationTemperature(chan, _lowTemp); });
            await comm.RepeatAsync(() => { return comm.WriteSensorOrder(chan, _compOrder); });

            // Range writes here are awaited directly, without RepeatAsync.
            foreach (var p in _pRanges.Spans)
                await comm.WriteSensorPRange(chan, p, false);

            foreach (var v in _vRanges.Spans)
                await comm.WriteSensorVRange(chan, v, false);
        }

        /// <summary>
        /// Appends elements to the existing root after the base fields. Temperature unit is written
        /// as C or F and pressure unit as bar or psi, matching what FromXml parses.
        /// </summary>
        public override void ToXml(XDocument doc)
        {
            base.ToXml(doc);
            doc.Root.Add(new XElement(_sensorTypeXName, Type.Class.ToString()));
            if (Type.Class == SensorClass.Pressure)
                doc.Root.Add(new XElement(_pressureTypeXName, Type.PressureType.ToString()));
            doc.Root.Add(new XElement(_mapXName, Type.Map));
            if (_tUnit.Equals(TemperatureUnit.C))
                doc.Root.Add(new XElement(_tUnitXName, "C"));
            else
                doc.Root.Add(new XElement(_tUnitXName, "F"));

            if (Type.Class == SensorClass.Pressure)
            {
                if (_pUnit.Equals(PressureUnit.Bar))
                    doc.Root.Add(new XElement(_pUnitXName, "bar"));
                else
                    doc.Root.Add(new XElement(_pUnitXName, "psi"));
            }

            for (int i = 0; i < NumCoefs; i++)
                doc.Root.Add(new XElement(GetIndexXName(_coefPrefix, i), _coefs[i]));

            // Null or empty user strings are skipped; FromXml then leaves those entries null.
            for (int i = 0; i < NumUserStrings; i++)
                if (!string.IsNullOrEmpty(_user[i]))
                    doc.Root.Add(new XElement(GetIndexXName(_userPrefix, i), _user[i]));

            if (Type.Class == SensorClass.Pressure)
                ToPressureSensorXml(doc);
        }

        /// <summary>
        /// Range elements are indexed by each span's Num, which must have a value.
        /// FromPressureSensorXml expects pressure index 0, consecutive indices after it, and one
        /// voltage pair per pressure pair.
        /// </summary>
        void ToPressureSensorXml(XDocument doc)
        {
            doc.Root.Add(new XElement(_highTempXName, _highTemp));
            doc.Root.Add(new XElement(_lowTempXName, _lowTemp));
            doc.Root.Add(new XElement(_orderXName, _compOrder));

            foreach (var pSpan in _pRanges.Spans)
            {
                doc.Root.Add(new XElement(GetIndexXName(_pMinPrefix, pSpan.Num.Value), pSpan.Min));
                doc.Root.Add(new XElement(GetIndexXName(_pMaxPrefix, pSpan.Num.Value), pSpan.Max));
            }

            foreach (var vSpan in _vRanges.Spans)
            {
                doc.Root.Add(new XElement(GetIndexXName(_vMinPrefix, vSpan.Num.Value), vSpan.Min));
                doc.Root.Add(new XElement(GetIndexXName(_vMaxPrefix, vSpan.Num.Value), vSpan.Max));
            }
        }

        /// <summary>
        /// Returns the base result unchanged unless it is true. It then returns null for a class
        /// other than Pressure or Rtd, and false for a Humidity pressure type or a missing or
        /// malformed element. It returns true once all fields are loaded; fields set before a
        /// failure keep their new values.
        /// </summary>
        public override bool? FromXml(XDocument doc)
        {
            bool? result = base.FromXml(doc);
            if (result != true)
                return result;

            try
            {
                // Casting a missing element to int or parsing a null enum name throws
                // ArgumentNullException, caught below as ArgumentException. A missing string
                // element later throws NullReferenceException on the case conversion, also caught.
                int map = (int)doc.Root.Element(_mapXName);
                SensorClass sensorClass = (SensorClass)System.Enum.Parse(typeof(SensorClass), (string)doc.Root.Element(_sensorTypeXName));
                if (sensorClass == SensorClass.Pressure)
                {
                    PressureType pType = (PressureType)System.Enum.Parse(typeof(PressureType), (string)doc.Root.Element(_pressureTypeXName));
                    if (pType == PressureType.Humidity)
                        return false;
                    Type = new SensorType(SensorClass.Pressure, pType, SensorIntelligence.PC, map);
                }
                else if (sensorClass == SensorClass.Rtd)
                    Type = new SensorType(SensorClass.Rtd, PressureType.Humidity, SensorIntelligence.PC, map);
                else
                    return null;

                // Any text other than c or C yields Fahrenheit.
                if (((string)doc.Root.Element(_tUnitXName)).ToUpperInvariant().Equals("C"))
                    _tUnit = TemperatureUnit.C;
                else
                    _tUnit = TemperatureUnit.F;

                if (Type.Class == SensorClass.Pressure)
                    FromPressureSensorXml(doc);
    
                if (NumCoefs == 0)
                    return false;

                _coefs = new double[NumCoefs];
                for (int i = 0; i < NumCoefs; i++)
                {
                    // Each coefficient is parsed as float and widened to double, so it keeps only
                    // single precision; for example, 0.1 is stored as about 0.100000001.
                    _coefs[i] = (float)doc.Root.Element(GetIndexXName(_coefPrefix, i));
                }
                _user = new string[NumUserStrings];
                for (int i = 0; i < NumUserStrings; i++)
                {
                    // A missing user element leaves that entry null rather than empty.
                    var e = doc.Root.Element(GetIndexXName(_userPrefix, i));
                    if (e != null)
                        _user[i] = (string)e;
                }
                return true;
            }
            catch (System.FormatException)
            {
                return false;
            }
            catch (System.Exception e) when (e is System.ArgumentException || e is System.NullReferenceException)
            {
                return false;
            }
        }

        void FromPressureSensorXml(XDocument doc)
        {
            // Any text other than bar, in any case, yields Psi.
            if (((string)doc.Root.Element(_pUnitXName)).ToLowerInvariant().Equals("bar"))
                _pUnit = PressureUnit.Bar;
            else
                _pUnit = PressureUnit.Psi;

            _highTemp = (int)doc.Root.Element(_highTempXName);
            _lowTemp = (int)doc.Root.Element(_lowTempXName);
            // Parsed as int and then narrowed; in the default unchecked context a value above
            // 65535 wraps, so 65536 becomes 0.
            _compOrder = (ushort)(int)doc.Root.Element(_orderXName);

            var pSpans = new System.Collections.Generic.List<FSRange>();
            // Pressure range 0 is required. Ranges 1 to 3 are added until the first missing PMin,
            // so at most four are kept, and a present PMin with a missing PMax throws and fails
            // the load.
            pSpans.Add(new FSRange((double)doc.Root.Element(GetIndexXName(_pMinPrefix, 0)), (double)doc.Root.Element(GetIndexXName(_pMaxPrefix, 0)), 0));
            for (int i = 1; i < 4; i++)
            {
                if (doc.Root.Element(GetIndexXName(_pMinPrefix, i)) == null)
                    break;

                var pMin = (double)doc.Root.Element(GetIndexXName(_pMinPrefix, i));
                var pMax = (double)doc.Root.Element(GetIndexXName(_pMaxPrefix, i));
                var fsr = new FSRange(pMin, pMax, i);
                pSpans.Add(fsr);
            }

            _pRanges = new FSRangeList(default(int?), pSpans);

            var vSpans = new System.Collections.Generic.List<FSRange>();
            // Reads one voltage range per pressure range found. For example, with PMin0 and PMin1
            // present, VMin0, VMax0, VMin1 and VMax1 are all required.
            for (int i = 0; i < pSpans.Count; i++)
            {
                var vMin = (double)doc.Root.Element(GetIndexXName(_vMinPrefix, i));
                var vMax = (double)doc.Root.Element(GetIndexXName(_vMaxPrefix, i));
                var fsr = new FSRange(vMin, vMax, i);
                vSpans.Add(fsr);
            }
            _vRanges = new FSRangeList(default(int?), vSpans);
        }

        /// <summary>
        /// Sets up an RTD sensor in Celsius with the given map and coefficients without touching
        /// the device. The user strings start null, so ToXml writes none of them.
        /// </summary>
        public void FromRtdParams(string serialNum, double[] coefs, int map)
        {
            Type = new SensorType(SensorClass.Rtd, PressureType.Humidity, SensorIntelligence.PC, map);
            _tUnit = TemperatureUnit.C;
            _coefs = coefs;
            _serialNum = serialNum;
            _user = new string[NumUserStrings];
        }

        /// <summary>
        /// Pressure map 0 gives 66 coefficients and any other map 74; RTD gives 7 regardless of
        /// map, and any other class gives 0.
        /// </summary>
        int NumCoefs
        {
            get
            {
                switch (Type.Class)
                {
                    case SensorClass.Pressure:
                        switch (Type.Map)
                        {
                            case 0: return NumCoefsP0;
                            case 1: return NumCoefsP1;
                        }
                        return NumCoefsP1;
                    case SensorClass.Rtd:
                        return NumCoefsRtd0;
                }
                return 0;
            }
        }
    }
}
