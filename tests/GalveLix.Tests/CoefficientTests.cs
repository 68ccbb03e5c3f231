/*
 * Runs DaqSensorKoef and the RTD and scaled pressure view models against a simulated eight-channel
 * KDaq unit with serial 70010, reached over Ethernet through its DaqComm. A coefficient round trip
 * runs GetValues on one channel, then ToXml, a text round trip, FromXml, and finally SetValues on
 * another channel. It is checked both through the editor's view (ShowAsync) and through the unit's
 * raw items. Each test starts its own Simulation in a using block, so no unit state carries from
 * one test to the next. The Units collection keeps these tests from running alongside the others
 * that share it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DeviceSimulator;
using GalveLix.ViewModel;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using Xunit;

namespace GalveLix.Tests
{
    /// <summary>
    /// Sensor coefficients of DAQ channels, against the device stand-in: .koef files extracted and
    /// loaded, and the RTD and scaled pressure editors. The steps run are those below the file
    /// dialogs and confirmation windows of DaqSensorSettings (MakeKoef, SetKoef, SetParam).
    /// </summary>
    [Collection(Units.Name)]
    public class CoefficientTests
    {
        /// <summary>
        /// Serial number that is both written into the simulated unit's text and used by FindAsync
        /// to locate it, so the two must match.
        /// </summary>
        private const string Sn = "70010";

        /// <summary>
        /// Channel 0 extras for a pressure sensor: 74 coefficients i × 0.25 for i = 1..74 (0.25,
        /// 0.5, … 18.5), F and bar units, order 4, a temperature span, one user string, and
        /// pressure and voltage ranges. Each key is followed by the channel number, and Start
        /// appends the lines after MAXCH.
        /// </summary>
        private static readonly string PressureSensor = "CHCOEF 0 = " + string.Join(",", Enumerable.Range(1, 74).Select((i) => (i * 0.25).ToString(CultureInfo.InvariantCulture)))
            + "\nCHTUNIT 0 = F\nCHPUNIT 0 = bar\nCHORDER 0 = 4\nCHHITEMP 0 = 70\nCHLOTEMP 0 = -10\nMUSTR 0 1 = batch 7\nCHPRANGE 0 = 0;0,15,0;0,30,1\nCHVRANGE 0 = 0;0,5,0;0,10,1";

        /// <summary>
        /// Returns the running simulation, which the caller must dispose; extra is appended after
        /// the MAXCH = 8 line, so it can add or set channel items.
        /// </summary>
        private static Simulation Start(string extra = "")
        {
            return Simulation.Start(Units.Text(Units.Ethernet("kdaq", 23, "KDaq 2.1.0", Sn, "MAXCH = 8\n" + extra)));
        }

        /// <summary>
        /// Finds the unit by its serial number; the cast to DaqComm throws if the found device's
        /// comm is of another kind.
        /// </summary>
        private static async Task<DaqComm> FindAsync()
        {
            return (DaqComm)(await Units.FindEthernetAsync(Sn)).Comm;
        }

        /// <summary>
        /// The channel as the DAQ editors show it after a load (DaqSensorSettings re-reads it),
        /// without its number.
        /// </summary>
        private static async Task<string> ShowAsync(DaqComm comm, int channel)
        {
            // Builds the editor's channel view with psi as its pressure unit and the firmware the
            // unit reports, then loads the channel from the unit.
            var sensor = new DaqSensorSettings(comm, channel, PressureUnit.Psi, await comm.ReadFirmwareVersion());
            await sensor.InitializeAsync();
            // Substring(2) drops the leading channel number and its separator, e.g. "5|Pressure|…"
            // becomes "Pressure|…", so two channels can be compared; this holds only for
            // single-digit channels, which all eight here are.
            return DaqEditorTests.Show(sensor).Substring(2);
        }

        /// <summary>
        /// What MakeKoef saves for a channel, read back as SetKoef reads the file.
        /// </summary>
        private static async Task<XDocument> ExtractAsync(DaqComm comm, int channel)
        {
            // GetValues reads the channel's coefficients and settings from the unit into the koef
            // object.
            var koef = new DaqSensorKoef();
            await koef.GetValues(comm, channel);
            var doc = new XDocument();
            koef.ToXml(doc);
            // Serializing to text and parsing again leaves only what a saved file would carry, so
            // FromXml sees what SetKoef would read from disk.
            return XDocument.Parse(doc.ToString());
        }

        /// <summary>
        /// Channel 0 carries the PressureSensor extras and channel 1 only the unit's own values;
        /// each is copied to a higher-numbered channel.
        /// </summary>
        [Theory]
        [InlineData(0, 5)]
        [InlineData(1, 6)]
        public async Task CoefficientsExtractedFromOneChannelGiveAnotherTheSameSensor(int from, int to)
        {
            using (var sim = Start(PressureSensor))
            {
                var comm = await FindAsync();
                var koef = new DaqSensorKoef();
                // The extracted document must be accepted before anything is written.
                Assert.True(koef.FromXml(await ExtractAsync(comm, from)));

                // Writes what FromXml loaded to the target channel; the source channel is not
                // touched.
                await koef.SetValues(comm, to);

                Assert.Equal(await ShowAsync(comm, from), await ShowAsync(comm, to));
                var unit = sim.Find(Sn);
                // Items a .koef carries that the editor view does not all show, such as order,
                // temperature span and ranges, are compared raw on the unit.
                foreach (var item in new[] { "CHTYPE", "CHSN", "CHPN", "CHTUNIT", "CHPUNIT", "CHORDER", "CHHITEMP", "CHLOTEMP", "CHPRANGE", "CHVRANGE", "MUSTR {0} 1" })
                {
                    // Items without a placeholder take the channel number at the end: "CHTYPE"
                    // becomes "CHTYPE 0" and "CHTYPE 5", while "MUSTR {0} 1" becomes "MUSTR 0 1"
                    // and "MUSTR 5 1".
                    var key = item.Contains('{') ? item : item + " {0}";
                    Assert.Equal(unit.GetItem(string.Format(key, from)), unit.GetItem(string.Format(key, to)));
                }
                // A .koef holds the coefficients at single precision.
                Func<int, float[]> coefs = (ch) => unit.GetItem("CHCOEF " + ch).Split(',').Select((c) => (float)double.Parse(c, CultureInfo.InvariantCulture)).ToArray();
                Assert.Equal(coefs(from), coefs(to));
            }
        }

        [Fact]
        public async Task RtdParametersAreReadAndWriteTheirCoefficients()
        {
            using (var sim = Start())
            {
                var comm = await FindAsync();
                var rtd = new RtdParamsViewModel(comm, 1);
                await rtd.InitializeAsync();
                // Channel 1 of the simulated unit already holds an RTD, read back as serial
                // RT2001, R0 100, A 0.385, B 0, 4-wire.
                Assert.Equal("RT2001|100|0.385|0|True", string.Join("|", rtd.SerialNum, rtd.R0, rtd.A, rtd.B, rtd.Is4Wire));

                rtd = new RtdParamsViewModel(comm, 6);
                await rtd.InitializeAsync();
                // Channel 6 holds no RTD values: the serial is empty, R0 loads as 1000 and the
                // sensor as 4-wire; A and B are not checked here.
                Assert.Equal("|1000|True", string.Join("|", rtd.SerialNum, rtd.R0, rtd.Is4Wire));
                rtd.SerialNum = "RT77";
                rtd.R0 = 500;
                rtd.A = 0.004f;
                rtd.Is4Wire = false;
                // Lead and series resistances are typed while Is4Wire is false, so OK keeps them
                // (compare RtdParametersGiveLeadResistancesOnlyToA3WireSensor).
                rtd.Rlh = 1.5f;
                rtd.Rll = 2.5f;
                rtd.Rsh = 30000;
                rtd.Rsl = 20000;
                // OK builds Koef from the typed values; nothing reaches the unit until SetValues
                // below.
                rtd.OkCommand.Execute(null);
                Assert.True(rtd.OK);
                await rtd.Koef.SetValues(comm, 6);

                // Writing the RTD coefficients also sets the channel's type to an RTD one.
                Assert.Equal("Rtd,Humidity,PC,0", sim.Find(Sn).GetItem("CHTYPE 6"));
                var back = new RtdParamsViewModel(comm, 6);
                await back.InitializeAsync();
                // B was never typed, yet it reads back as 5.775E-07, so it comes from the view
                // model or the unit rather than from this test; every other value comes back as
                // typed.
                Assert.Equal("RT77|500|0.004|5.775E-07|False|1.5|2.5|30000|20000",
                             string.Join("|", back.SerialNum, back.R0, back.A, back.B, back.Is4Wire, back.Rlh, back.Rll, back.Rsh, back.Rsl));
            }
        }

        [Fact]
        public async Task ScaledPressureIsWrittenAsTheUnitStoresItAndReadBack()
        {
            using (var sim = Start())
            {
                var comm = await FindAsync();
                var scaled = new ScaledPressureViewModel(comm, 2);
                await scaled.InitializeAsync();
                // Channel 2 loads with no serial, psi, gauge and zero sensitivity, and in that
                // state OK cannot run.
                Assert.Equal("|psi|Gauge|0", string.Join("|", scaled.SerialNum, scaled.PUnit.Name, scaled.PType, scaled.Sensitivity));
                Assert.False(scaled.OkCommand.CanExecute(null));
                scaled.SerialNum = "AN9";
                scaled.PUnit = PressureUnit.Bar;
                scaled.PType = PressureType.Absolute;
                scaled.Sensitivity = 500;
                scaled.Offset = 250;
                scaled.FullScale = 10;
                scaled.MinP = 1;
                scaled.OkCommand.Execute(null);
                Assert.True(scaled.OK);
                await scaled.SetValues();

                var unit = sim.Find(Sn);
                // The unit stores some values in its own form: typed sensitivity 500 and offset
                // 250 appear as CHSENS 2 and CHSOFFSET 0.5, while full scale 10 and minimum 1
                // appear unchanged and inside the pressure range.
                Assert.Equal("Analog,Absolute,Intelligent,0|bar|2|0.5|10|1|0;1,10,|0;0.5,5,0",
                             string.Join("|", new[] { "CHTYPE", "CHPUNIT", "CHSENS", "CHSOFFSET", "CHSFS", "CHSMINP", "CHPRANGE", "CHVRANGE" }.Select((i) => unit.GetItem(i + " 2"))));
                var back = new ScaledPressureViewModel(comm, 2);
                await back.InitializeAsync();
                // Reading back turns the stored form into the typed values again.
                Assert.Equal("AN9|bar|Absolute|500|250|10|1", string.Join("|", back.SerialNum, back.PUnit.Name, back.PType, back.Sensitivity, back.Offset, back.FullScale, back.MinP));
            }
        }

        /// <summary>
        /// SetKoef loads a file only when FromXml gives true and the file's class is the one the
        /// user chose (pressure or RTD); null or another class is "not the correct device type".
        /// </summary>
        [Theory]
        [InlineData(null, null, "True|Pressure")]
        [InlineData("SensorType", "Rtd", "True|Rtd")]
        [InlineData("SensorType", "Analog", "|")]
        [InlineData("Device", "Scanner", "|")]
        [InlineData("PressureType", "Humidity", "False|")]
        [InlineData("Map", null, "False|")]
        [InlineData("Co73", null, "False|")]
        [InlineData("VMax1", null, "False|")]
        public async Task AKoefFileLoadsOnlyAsTheSensorClassItNames(string element, string value, string expected)
        {
            // Each case edits one element of a freshly extracted channel 0 pressure file before
            // loading it.
            using (Start(PressureSensor))
            {
                var doc = await ExtractAsync(await FindAsync(), 0);
                if (element != null)
                {
                    // Remove throws on a missing element, so each named element must be one the
                    // extracted file contains; with a null value the element stays removed,
                    // otherwise it is added back with the new text.
                    doc.Root.Element(element).Remove();
                    if (value != null)
                    {
                        doc.Root.Add(new XElement(element, value));
                    }
                }
                var koef = new DaqSensorKoef();
                var read = koef.FromXml(doc);
                // A null result concatenates as empty text, so "|" means FromXml gave null, as for
                // an Analog SensorType. The class is read only on true. "False|" marks a file it
                // refused, as with Map removed.
                Assert.Equal(expected, read + "|" + (read == true ? koef.Type.Class.ToString() : ""));
            }
        }

        /// <summary>
        /// The class and map of the channel's type decide how many coefficients a .koef holds, and
        /// only a pressure sensor's holds units, compensation and ranges.
        /// </summary>
        [Theory]
        [InlineData("Pressure,Absolute,PC,0", "66|True")]
        [InlineData("Pressure,Gauge,PC,1", "74|True")]
        [InlineData("Pressure,Gauge,PC,4", "74|True")]
        [InlineData("Rtd,Humidity,PC,0", "7|False")]
        [InlineData("Analog,Gauge,PC,", "0|False")]
        public async Task TheChannelsTypeDecidesWhatAKoefFileHolds(string type, string expected)
        {
            // PressureSensor has no CHTYPE line, so the appended one sets channel 0's type while
            // the 74 coefficients stay in place.
            using (Start(PressureSensor + "\nCHTYPE 0 = " + type))
            {
                var root = (await ExtractAsync(await FindAsync(), 0)).Root;
                // Counts the elements whose names start with "Co" and checks for PMin1. Map 0 of a
                // pressure sensor gives 66 and maps 1 and 4 give 74; an RTD gives 7 and an Analog
                // type with an empty map gives none, although the unit holds 74 values in each
                // case.
                Assert.Equal(expected, root.Elements().Count((e) => e.Name.LocalName.StartsWith("Co", StringComparison.Ordinal)) + "|" + (root.Element("PMin1") != null));
            }
        }

        /// <summary>
        /// A 4-wire RTD has no lead resistances: OK drops what was typed for them.
        /// </summary>
        [Theory]
        [InlineData(true, "1000|0|0|0|40000|40000")]
        [InlineData(false, "1000|0|2|3|40000|40000")]
        public void RtdParametersGiveLeadResistancesOnlyToA3WireSensor(bool is4Wire, string expected)
        {
            // With a null comm and no InitializeAsync, every value comes from the initializer and
            // OK only builds Koef.
            var rtd = new RtdParamsViewModel(null, 0) { R0 = 1000, Rlh = 2, Rll = 3, Rsh = 40000, Rsl = 40000, Is4Wire = is4Wire };
            rtd.OkCommand.Execute(null);
            var doc = new XDocument();
            rtd.Koef.ToXml(doc);
            // Reads Co0 and Co2 to Co6. R0 1000 is Co0, and Co3 and Co4 hold the lead resistances
            // 2 and 3 only for a 3-wire sensor, 0 for a 4-wire one. The series values 40000 are
            // kept in both.
            Assert.Equal(expected, string.Join("|", new[] { 0, 2, 3, 4, 5, 6 }.Select((i) => (string)doc.Root.Element("Co" + i))));
        }
    }
}
