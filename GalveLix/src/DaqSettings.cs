/*
 * Holds the KDAQ-specific settings of a DAQ device on top of the general DeviceSettings: the
 * default mode, an index into the device's pressure sampling rates and the stream format.
 * InitializeAsync reads these from the device through a DaqComm, and ToXml and FromXml save and
 * load them under a KDAQ element. SetSettings writes them back in program mode and may then reset
 * the unit. Setters raise property-change notifications and mark the sample rate and format as
 * changed only when the value differs, so SetSettings sends just those, while the mode is sent
 * every time. The comm passed to InitializeAsync and SetSettings must be a DaqComm.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using Ixbelio.DevicesAsync;

namespace GalveLix
{
    public class DaqSettings : DeviceSettings
    {
        #region Fields

        private const float Kilo = 1000.0f;
        /// <summary>
        /// Element names used by ToXml and FromXml: the options go in a KDAQ element appended to
        /// the document root, with Mode, PressureRate and StreamFormat children.
        /// </summary>
        private static readonly XName OptionsXName = "KDAQ";
        private static readonly XName ModeXName = "Mode";
        private static readonly XName PressureSamplingXName = "PressureRate";
        private static readonly XName FormatXName = "StreamFormat";
        private DaqMode _mode;

        /// <summary>
        /// Set by the SampleRateInd and StreamFormat setters when the value actually changes,
        /// including when FromXml loads a different value, so SetSettings sends the rate and format
        /// only in those cases.
        /// </summary>
        private bool _sampleRateChanged;
        private int _sampleRateInd;
        private bool _streamFormatChanged;
        private DaqStreamFormat _streamFormat;

        #endregion

        #region Constructor/Initializer

        public DaqSettings(IDeviceSettings commSettings)
            : base(commSettings, new DaqInfo())
        {
        }

        public override async Task InitializeAsync(DeviceComm comm)
        {
            // The cast throws InvalidCastException for any other DeviceComm; the base settings are
            // read before the KDAQ options.
            var daqComm = (DaqComm) comm;
            // general settings
            await base.InitializeAsync(daqComm);

            // KDAQ options
            _mode = await daqComm.RepeatAsync(() => daqComm.ReadDefaultMode());
            if (
                // firmware is an older version that lacks mode
                _mode > DaqMode.HostControlled)
            {
                // The replacement Normal mode is also written to the device as its default mode.
                _mode = DaqMode.Normal;
                await daqComm.RepeatAsync(() => daqComm.SetDefaultMode(_mode));
            }

            SampleRates_kHz = await daqComm.GetPressureSamplingRates(() => daqComm.Stream.ReconnectAsync());
            // An empty list gets a single 0 entry so index 0 always exists for SampleRateInd.
            if (SampleRates_kHz.Count == 0)
                SampleRates_kHz.Add(0.0f); // around an older bug

            var sampleRate_kHz = await daqComm.RepeatAsync(() => daqComm.ReadPressureSamplingRate_kHz());
            // The device reports a rate, but the settings keep its position in the list, found by
            // exact float equality: with rates 1, 2 and 5 kHz a reading of 2 gives index 1, and a
            // reading of 3 gives -1, which falls back to 0.
            _sampleRateInd = SampleRates_kHz.IndexOf(sampleRate_kHz);
            if (_sampleRateInd < 0)
                _sampleRateInd = 0;
            _streamFormat = await daqComm.RepeatAsync(() => daqComm.ReadFormat());

            MaxChannels = await daqComm.RepeatAsync(() => daqComm.ReadMaxChannels());
        }

        public int MaxChannels { get; private set; }

        #endregion

        #region Values

        public DaqMode Mode
        {
            get { return _mode; }
            set
            {
                if (_mode == value)
                    return;
                _mode = value;
                NotifyPropertyChanged(nameof(Mode));
                // ModeIndex is derived from Mode, so both notifications are raised.
                NotifyPropertyChanged(nameof(ModeIndex));
            }
        }

        public int ModeIndex
        {
            get { return (int) Mode; }
            // Setting the integer goes through Mode, so an equal value raises no notification.
            set { Mode = (DaqMode) value; }
        }

        /// <summary>
        /// A position in SampleRates_kHz, not a rate; SetSettings sends this index to the device.
        /// </summary>
        public int SampleRateInd
        {
            get { return _sampleRateInd; }
            set
            {
                if (_sampleRateInd == value)
                    return;
                _sampleRateInd = value;
                _sampleRateChanged = true;

                NotifyPropertyChanged(nameof(SampleRateInd));
            }
        }

        /// <summary>
        /// Filled by InitializeAsync and null before it, which FromXml checks before bounding
        /// SampleRateInd.
        /// </summary>
        public List<float> SampleRates_kHz { get; private set; }

        public DaqStreamFormat StreamFormat
        {
            get { return _streamFormat; }
            set
            {
                if (_streamFormat == value)
                    return;
                _streamFormat = value;
                _streamFormatChanged = true;

                NotifyPropertyChanged(nameof(StreamFormat));
                // FormatIndex and IsIena derive from StreamFormat, so each is notified too.
                NotifyPropertyChanged(nameof(FormatIndex));
                NotifyPropertyChanged(nameof(IsIena));
            }
        }

        public int FormatIndex
        {
            get { return (int) StreamFormat; }
            set { StreamFormat = (DaqStreamFormat) value; }
        }

        public bool IsIena => StreamFormat == DaqStreamFormat.Iena;

        #endregion

        #region I/O

        public override void ToXml(XDocument doc)
        {
            base.ToXml(doc);

            // Mode and format are stored as names looked up by enum value in TransducerComm's
            // arrays, while the sample rate is stored as its list index.
            var xmlSettings = new XElement(OptionsXName,
                new XElement(ModeXName, TransducerComm.Modes[(int) Mode]),
                new XElement(PressureSamplingXName, SampleRateInd),
                new XElement(FormatXName, TransducerComm.StreamFormats[(int) StreamFormat])
                );
            doc.Root.Add(xmlSettings);

            CommSettings.ToXml(doc);
        }

        public override bool? FromXml(XDocument doc)
        {
            // A base result of false or null is returned as is, and the KDAQ options are not read.
            bool? valid = base.FromXml(doc);
            if (valid != true)
                return valid;

            try
            {
                // A missing KDAQ element or child gives false: the string casts of a missing child
                // yield null and IndexOf returns -1, a missing KDAQ element throws
                // NullReferenceException and a missing PressureRate element throws from the int
                // cast.
                XElement options = doc.Root.Element(OptionsXName);
                int modeInd = Array.IndexOf(TransducerComm.Modes, (string) options.Element(ModeXName));
                if (modeInd < 0)
                    return false;
                // The name's position in TransducerComm.Modes becomes the Mode value, e.g. the
                // name at index 1 gives (DaqMode)1.
                Mode = (DaqMode) modeInd;
                // Once the unit's rates are read, an index beyond its list gives false.
                SampleRateInd = (int) options.Element(PressureSamplingXName);
                if (SampleRates_kHz != null && (SampleRateInd < 0 || SampleRateInd >= SampleRates_kHz.Count))
                    return false;
                int formatInd = Array.IndexOf(DaqComm.StreamFormats, (string) options.Element(FormatXName));
                if (formatInd < 0)
                    return false;
                StreamFormat = (DaqStreamFormat) formatInd;
            }
            catch (FormatException)
            {
                // PressureRate text that is not an integer makes the int cast throw
                // FormatException, which is read as invalid settings.
                return false;
            }
            catch (Exception e) when (e is ArgumentException || e is NullReferenceException)
            {
                return false;
            }

            return true;
        }

        public override async Task<bool> SetSettings(DeviceComm comm)
        {
            var daqComm = (DaqComm) comm;
            await daqComm.RepeatAsync(() => daqComm.SetProgramMode());
            bool reset = await base.SetSettings(daqComm);
            // The bool |= operator evaluates its right side regardless, so the comm settings are
            // written even when the base already asked for a reset.
            reset |= await CommSettings.SetSettings(daqComm);

            if (_sampleRateChanged)
                await daqComm.RepeatAsync(() => daqComm.SetPressureSamplingRate(SampleRateInd));
            if (_streamFormatChanged)
                await daqComm.RepeatAsync(() => daqComm.SetFormat(StreamFormat));
            // Unlike the rate and format, the default mode is written on every call.
            await daqComm.RepeatAsync(() => daqComm.SetDefaultMode(Mode));

            if (reset)
            {
                try
                {
                    // Reset is requested when the address or the comm settings need one; the
                    // value returned tells the caller a reset was attempted.
                    await daqComm.RepeatAsync(() => daqComm.Reset(4000));
                }
                catch (DeviceResultException)
                {
                    // it may respond in time
                }
            }
            return reset;
        }

        public override bool VerifySettings()
        {
            // Base settings are checked first; CommSettings is consulted only when they pass.
            if (!base.VerifySettings())
                return false;

            if (!CommSettings.VerifySettings())
                return false;

            return true;
        }

        #endregion

        protected override ConfigDeviceType SettingsType => ConfigDeviceType.KDaq;
    }
}
