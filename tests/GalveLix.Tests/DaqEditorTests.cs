/*
 * Loads the transducer, Ethernet DAQ, serial Kips and user string editors from simulated units,
 * changes some values in the editor and others directly on the unit, saves, then reads the unit's
 * raw items. A value changed on the unit after the load that survives the save shows the save
 * wrote only what the editor changed. Saving goes through SaveAsync or OkAsync, which run the
 * steps an editor window's OK takes without opening a window. The serial case reaches its unit
 * through a PtyPair and SerialDeviceFinder. Show flattens one channel into pipe-separated text and
 * is shared with CoefficientTests, so every expected channel string follows its field order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DeviceSimulator;
using GalveLix.ViewModel;
using Ixbelio.CommAsync;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Xunit;

namespace GalveLix.Tests
{
    /// <summary>
    /// The transducer, DAQ and KIPS editors and the unit user strings, against the device
    /// stand-in: what they load and what their OK writes.
    /// </summary>
    [Collection(Units.Name)]
    public class DaqEditorTests
    {
        /// <summary>
        /// A channel as the editor shows it.
        /// </summary>
        internal static string Show(DaqSensorSettings s)
        {
            // Dates are written invariantly, and a date the channel never had shows as DateTime's
            // default 0001-01-01, as in the voltage channel strings.
            Func<DateTime, string> day = (d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Null Ranges give empty text rather than throwing; the first field is the channel
            // number, which CoefficientTests strips.
            return string.Join("|", s.ChannelNum, s.SensorClass, s.Name, s.SerialNumber, s.PartNumber, s.IsSmart, string.Join(",", s.Ranges ?? new List<string>()),
                               s.Range, day(s.ManDate), day(s.CalDate), day(s.DueDate), s.Slope, s.Offset, s.String0, s.String1, s.String2, s.String3);
        }

        /// <summary>
        /// What the DAQ editors' ContinueAsync runs below the window: each channel's SetSettings,
        /// then EditViewModel.ContinueAsync's VerifySettings and Settings.SetSettings.
        /// </summary>
        private static async Task<bool> SaveAsync(EditViewModel editor, IEnumerable<DaqSensorSettings> sensors)
        {
            // Each channel's values are written before the device settings are verified and
            // written, in the same order the window's ContinueAsync uses.
            foreach (var sensor in sensors)
            {
                await sensor.SetSettings();
            }
            Assert.True(editor.Settings.VerifySettings());
            // Returns SetSettings' result, which is true when the unit was reset (see
            // AChangedAddressOrNetworkSettingResetsTheUnit); the editor tests expect false.
            return await editor.Settings.SetSettings(editor.Device.Comm);
        }

        /// <summary>
        /// Clicks OK and waits until the view closes itself.
        /// </summary>
        private static async Task OkAsync(OkCancelAsyncViewModel vm)
        {
            var closed = new TaskCompletionSource<bool>();
            // Subscribing before Execute catches a Closed raised while Execute is still running.
            vm.Closed += (s, e) => closed.TrySetResult(true);
            vm.OkCommand.Execute(null);
            // WhenAny returns whichever task ends first; if the 10 s delay wins, Assert.Same fails
            // instead of the test hanging.
            Assert.Same(closed.Task, await Task.WhenAny(closed.Task, Task.Delay(10000)));
        }

        /// <summary>
        /// The Ethernet DAQ window; OK runs ContinueAsync.
        /// </summary>
        private sealed class EthernetDaqWindow : EditEthernetDaqViewModel
        {
            public EthernetDaqWindow(DeviceViewModel device) : base(device)
            {
            }

            /// <summary>
            /// Exposes the protected ContinueAsync so the test awaits all of OK's work and sees its
            /// exceptions directly.
            /// </summary>
            public Task OkAsync() => ContinueAsync();
        }

        [Fact]
        public async Task TransducerEditorWritesOnlyTheChangedSettings()
        {
            // The transducer starts with IENAKEY 3 and a 50 bar full scale.
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("transducer", 20, "Transducer 1.4.0", "70001", "IENAKEY = 3\nFS = 50 bar"))))
            {
                var editor = new EditEthernetTransducerViewModel(await Units.FindEthernetAsync("70001"));
                await editor.InitializeAsync();
                var settings = editor.TransducerSettings;
                var ethernet = (EthernetSettings)settings.CommSettings;
                // The 20 given to Units.Ethernet shows up as the last part of the unit's IP; the
                // editor's pressure unit loads as psi while the full scale is reported in bar.
                Assert.Equal("1|psi|C|3|50 bar|127.0.0.20|7001",
                             string.Join("|", settings.Address, settings.PressureUnit.Name, settings.TemperatureUnit.Name, settings.IenaKey,
                                         ((TransducerInfo)settings.DeviceInfo).FullScale, ethernet.IP, ethernet.StreamPort));

                // IsPsi false switches the pressure unit to bar, as PUNIT shows below.
                settings.IsPsi = false;
                settings.IenaKey = 12;
                ethernet.StreamPort = 7010;
                // These three items change on the unit after the load, and the editor touches none
                // of them.
                var unit = sim.Find("70001");
                unit.SetItem("TUNIT", "F");
                unit.SetItem("IENAEND", "9");
                unit.SetItem("LPORT", "7100");

                Assert.True(settings.VerifySettings());
                Assert.True(await settings.SetSettings(editor.Device.Comm));

                // The editor's three changes are written, TUNIT stays F although the editor loaded
                // C, and IENAEND and LPORT keep the unit's new values.
                Assert.Equal("bar|12|7010|F|9|7100", string.Join("|", new[] { "PUNIT", "IENAKEY", "STREAMPORT", "TUNIT", "IENAEND", "LPORT" }.Select(unit.GetItem)));
            }
        }

        [Fact]
        public async Task EthernetDaqEditorLoadsEveryChannelAndWritesTheChangedSensorValues()
        {
            // Channel 1 gets user string 2 and channel 2 a slope of 1.25 on top of the unit's
            // other values.
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("kdaq", 21, "KDaq 2.1.0", "70002", "MAXCH = 8\nMUSTR 1 2 = left wing\nCHSLOPE 2 = 1.25"))))
            {
                var editor = new EthernetDaqWindow(await Units.FindEthernetAsync("70002"));
                await editor.InitializeAsync();

                var daq = editor.DaqSettings;
                // Eight channels, four sample rates with index 1 chosen, normal mode and binary
                // stream format.
                Assert.Equal("8|1,2,5,10|1|Normal|Binary", string.Join("|", daq.MaxChannels, string.Join(",", daq.SampleRates_kHz), daq.SampleRateInd, daq.Mode, daq.StreamFormat));
                var dates = "2023-05-10|2024-01-15|2025-01-15";
                // Template for voltage channels 3 to 7; string.Format puts the channel number into
                // "Voltage Channel {0}", so channel 3 reads "Voltage Channel 3".
                var voltage = "|Voltage|Voltage Channel|Voltage Channel {0}||False|A: -10 - 10 V,B: -5 - 5 V|A: -10 - 10 V|0001-01-01|0001-01-01|0001-01-01|0|0||||";
                Assert.Equal(new[]
                {
                    "0|Pressure|PS1001|PS1001|P-100A|False|0 - 100 psia|0 - 100 psia|" + dates + "|1|0||||",
                    "1|Rtd|RT2001|RT2001|RTD-100|False|||" + dates + "|1|0|||left wing|",
                    "2|Analog|AN3001|AN3001|AT-50G|False|||" + dates + "|1.25|0||||"
                }.Concat(Enumerable.Range(3, 5).Select((c) => c + string.Format(voltage, c))), editor.Sensors.Select(Show));
                // The first channel is the one the editor selects after loading.
                Assert.Same(editor.Sensors[0], editor.Sensor);

                var pressure = editor.Sensors[0];
                pressure.CalDate = new DateTime(2024, 6, 1);
                pressure.DueDate = new DateTime(2025, 6, 1);
                pressure.Slope = 1.5;
                pressure.Offset = -0.25;
                pressure.String3 = "rig 3";
                editor.Sensors[1].String0 = "probe";
                // Choosing range 1 (B) on voltage channel 4 is written as CHINACTIVE 4 = 1.
                editor.Sensors[4].RangeNum = 1;
                daq.SampleRateInd = 2;
                // Changed on the unit after the load: a slope and a user string on channels the
                // editor loaded, plus the stream format.
                var unit = sim.Find("70002");
                unit.SetItem("CHSLOPE 1", "2");
                unit.SetItem("MUSTR 0 0", "kept");
                unit.SetItem("DFORMAT", "Iena");

                // False means the unit was not reset.
                Assert.False(await SaveAsync(editor, editor.Sensors));

                // Every editor change lands, including DRATE 2 from SampleRateInd 2, while the
                // three values changed on the unit keep them.
                Assert.Equal("2024-06-01|2025-06-01|1.5|-0.25|rig 3|probe|1|2|2|kept|Iena",
                             string.Join("|", new[] { "CALDATE 0", "DUEDATE 0", "CHSLOPE 0", "CHOFFSET 0", "MUSTR 0 3", "MUSTR 1 0", "CHINACTIVE 4", "DRATE",
                                                      "CHSLOPE 1", "MUSTR 0 0", "DFORMAT" }.Select(unit.GetItem)));

                // A channel write the unit refuses leaves OK enabled for another try.
                unit.SetItem("CALDATE 0", null);
                // OkAsync runs ContinueAsync without a window, so the refused write surfaces here
                // as DeviceResultException.
                await Assert.ThrowsAsync<DeviceResultException>(editor.OkAsync);
                Assert.True(editor.OkCommand.CanExecute(null));
            }
        }

        [Fact]
        public async Task SerialKipsEditorLoadsEveryChannelAndWritesTheChangedSensorValues()
        {
            // The simulated unit opens end A of the pseudo-terminal pair and the finder opens end
            // B; both are disposed when the test ends, the simulation first.
            using (var pty = new PtyPair())
            using (var sim = Simulation.Start(Units.Text(string.Format("unit kips\nlink serial {0}\nfirmware Kips 2.1.0\nSN = 70003\nMAXCH = 4\n"
                                                                       + "CHPRANGE 0 = 1;0,100,0;0,500,1\nCHPACTIVE 0 = 1\nMUSTR 3 0 = spare\n", pty.A))))
            {
                // Searches end B and takes the first device found, the only one there.
                var finder = new SerialDeviceFinder(pty.B);
                await finder.FindDevicesAsync();
                var comm = (DeviceComm)finder.Devices.First();
                // The DeviceViewModel is made from the comm and the configuration type its device
                // type maps to.
                var editor = new EditSerialDaqViewModel(await DeviceViewModel.Create(comm, DeviceViewModel.ConfigType(comm.Type), false));
                await editor.InitializeAsync();

                var serial = (SerialSettings)editor.Settings.CommSettings;
                // The unit reports type Kips and four channels, and the serial link loads as
                // 115200 baud, no parity and one stop bit.
                Assert.Equal("Kips|4|115200|None|One", string.Join("|", editor.Device.DeviceType, editor.DaqSettings.MaxChannels, serial.Baud, serial.Parity, serial.StopBits));
                // CHPACTIVE 0 = 1 makes range B the loaded choice for channel 0, and both of its
                // ranges are offered.
                Assert.Equal(new[]
                {
                    "0|Pressure|PS1001|PS1001|P-100A|False|A: 0 - 100 psia,B: 0 - 500 psia|B: 0 - 500 psia|2023-05-10|2024-01-15|2025-01-15|1|0||||",
                    "1|Rtd|RT2001|RT2001|RTD-100|False|||2023-05-10|2024-01-15|2025-01-15|1|0||||",
                    "2|Analog|AN3001|AN3001|AT-50G|False|||2023-05-10|2024-01-15|2025-01-15|1|0||||",
                    "3|Voltage|Voltage Channel|Voltage Channel 3||False|A: -10 - 10 V,B: -5 - 5 V|A: -10 - 10 V|0001-01-01|0001-01-01|0001-01-01|0|0||||"
                }, editor.Sensors.Select(Show));

                // Choosing range A is written as CHPACTIVE 0 = 0.
                editor.Sensors[0].RangeNum = 0;
                editor.Sensors[2].Offset = 0.5;
                editor.Sensors[2].String1 = "tank";
                var unit = sim.Find("70003");
                // Channel 2's slope changes on the unit while the editor changes only its offset
                // and string 1.
                unit.SetItem("CHSLOPE 2", "3");

                Assert.False(await SaveAsync(editor, editor.Sensors));

                // Offset 0.5 and string "tank" land on channel 2, its slope keeps the unit's 3,
                // and channel 3's "spare" string, untouched in the editor, stays.
                Assert.Equal("0|0.5|tank|3|spare", string.Join("|", new[] { "CHPACTIVE 0", "CHOFFSET 2", "MUSTR 2 1", "CHSLOPE 2", "MUSTR 3 0" }.Select(unit.GetItem)));
            }
        }

        [Fact]
        public async Task UserStringsEditorWritesOnlyTheChangedStrings()
        {
            // Only user strings 0 and 2 are set; 1 and 3 load as empty.
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("kdaq", 22, "KDaq 2.1.0", "70004", "MAXCH = 8\nUSTR 0 = north\nUSTR 2 = bay 4"))))
            {
                var strings = new UserStringsViewModel(await Units.FindEthernetAsync("70004"));
                await strings.InitializeAsync();
                Assert.Equal("north||bay 4|", string.Join("|", strings.String0, strings.String1, strings.String2, strings.String3));

                strings.String1 = "line 2";
                // Clearing string 2 to empty text is a change and must be written.
                strings.String2 = "";
                var unit = sim.Find("70004");
                // String 0 changes on the unit after the load, while the editor leaves it as
                // loaded.
                unit.SetItem("USTR 0", "south");
                await OkAsync(strings);

                Assert.Equal("south|line 2||", string.Join("|", Enumerable.Range(0, 4).Select((i) => unit.GetItem("USTR " + i))));
            }
        }

        /// <summary>
        /// A channel's type decides what the editor loads: ranges for pressure sensors and (from
        /// DaqComm.MinDetailedTypeVersion on) voltage channels, identity, dates, slope, offset and
        /// strings for sensors; older firmware reports only the basic type, and every sensor but a
        /// pressure sensor counts as smart then.
        /// </summary>
        [Theory]
        [InlineData("KDaq 2.1.0", "Pressure,Gauge,Intelligent,0", "True|0|Pressure|PS1001|PS1001|P-100A|True|0 - 100 psig|0 - 100 psig|2023-05-10|2024-01-15|2025-01-15|1|0||||")]
        [InlineData("KDaq 2.1.0", "Rtd,Humidity,PC,0", "True|0|Rtd|PS1001|PS1001|P-100A|False|||2023-05-10|2024-01-15|2025-01-15|1|0||||")]
        [InlineData("KDaq 2.1.0", "Voltage,Unknown,,", "True|1|Voltage|Voltage Channel|Voltage Channel 0||False|A: -10 - 10 V,B: -5 - 5 V|A: -10 - 10 V|0001-01-01|0001-01-01|0001-01-01|0|0||||")]
        [InlineData("KDaq 2.1.0", "NONE", "True|1|Voltage|Voltage Channel|Voltage Channel 0||False|A: -10 - 10 V,B: -5 - 5 V|A: -10 - 10 V|0001-01-01|0001-01-01|0001-01-01|0|0||||")]
        [InlineData("KDaq 2.1.0", "NotReady,Unknown,,", "False|1|NotReady|Pending|Pending||False|||0001-01-01|0001-01-01|0001-01-01|0|0||||")]
        [InlineData("KDaq 1.9.0", "Voltage,Unknown", "True|1|Voltage|Voltage Channel|Voltage Channel 0||False|||0001-01-01|0001-01-01|0001-01-01|0|0||||")]
        [InlineData("KDaq 1.9.0", "Rtd,Humidity", "True|1|Rtd|PS1001|PS1001|P-100A|True|||2023-05-10|2024-01-15|2025-01-15|1|0||||")]
        [InlineData("KDaq 1.9.0", "Pressure,Absolute", "True|1|Pressure|PS1001|PS1001|P-100A|False|0 - 100 psia|0 - 100 psia|2023-05-10|2024-01-15|2025-01-15|1|0||||")]
        public async Task TheChannelTypeDecidesWhatTheEditorLoads(string firmware, string type, string expected)
        {
            // One channel whose CHTYPE comes from the case, on a unit reporting the case's
            // firmware.
            using (Simulation.Start(Units.Text(Units.Ethernet("kdaq", 24, firmware, "70005", "MAXCH = 1\nCHTYPE 0 = " + type))))
            {
                var device = await Units.FindEthernetAsync("70005");
                var sensor = new DaqSensorSettings((DaqComm)device.Comm, 0, PressureUnit.Psi, device.Firmware);
                await sensor.InitializeAsync();
                // Prints readiness and map before the channel view. "NONE" loads like a voltage
                // channel, and "NotReady" gives IsReady false with the name Pending. On 1.9.0 a
                // voltage channel gets no ranges and an RTD counts as smart.
                Assert.Equal(expected, string.Join("|", sensor.IsReady, sensor.Map, Show(sensor).Substring(2)));
            }
        }

        /// <summary>
        /// SetSettings resets the unit, and tells the editor so, when the unit's address or its
        /// network settings changed; other changes take effect without a reset.
        /// </summary>
        [Theory]
        [InlineData("transducer", "Address", "True|Normal|5")]
        [InlineData("transducer", "LocalPort", "True|Normal|1")]
        [InlineData("transducer", "IenaKey", "False|Program|1")]
        [InlineData("kdaq", "Address", "True|Normal|5")]
        [InlineData("kdaq", "SampleRateInd", "False|Program|1")]
        public async Task AChangedAddressOrNetworkSettingResetsTheUnit(string kind, string change, string expected)
        {
            // Each kind gets one channel and firmware of its own family; the 25 again becomes the
            // last part of the IP.
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet(kind, 25, kind == "kdaq" ? "KDaq 2.1.0" : "Transducer 1.4.0", "70006", "MAXCH = 1"))))
            {
                var device = await Units.FindEthernetAsync("70006");
                // Both editors share EditViewModel, so one Settings path serves both kinds.
                var editor = kind == "kdaq" ? (EditViewModel)new EditEthernetDaqViewModel(device) : new EditEthernetTransducerViewModel(device);
                await editor.InitializeAsync();
                switch (change)
                {
                    case "Address":
                        editor.Settings.Address = 5;
                        break;
                    case "LocalPort":
                        ((EthernetSettings)editor.Settings.CommSettings).LocalPort = 7100;
                        break;
                    case "IenaKey":
                        editor.Settings.IenaKey = 4;
                        break;
                    default:
                        ((DaqSettings)editor.Settings).SampleRateInd = 3;
                        break;
                }

                // Writes straight through the device comm without the editor's window steps.
                var reset = await editor.Settings.SetSettings(device.Comm);

                var unit = sim.Find("70006");
                // Address 5 gives True, the unit back in Normal mode and ADDR 5; IenaKey 4 gives
                // False, the unit still in Program mode and ADDR 1.
                Assert.Equal(expected, string.Join("|", reset, unit.Mode, unit.GetItem("ADDR")));
            }
        }
    }
}
