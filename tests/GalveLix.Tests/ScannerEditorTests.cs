/*
 * Each test starts simulated units from text blocks and reaches them through the Ethernet search,
 * or through a serial finder on a pseudo terminal pair. It then builds the editor view model on
 * the found device. After InitializeAsync reads the unit, the tests plant items straight on the
 * simulated unit, change chosen settings and apply them; planted values that survive show which
 * items were not written. Results are compared as '|'-joined strings, built from settings
 * properties or from unit items through Items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DeviceSimulator;
using GalveLix.ViewModel;
using Ixbelio.CommAsync;
using Ixbelio.DevicesAsync;
using Xunit;

namespace GalveLix.Tests
{
    /// <summary>
    /// The scanner editors (Ethernet, serial, modules) against the device stand-in: what they read,
    /// that only what was changed is written, and that a change that needs it resets the unit.
    /// The window's OK runs VerifySettings and SetSettings; the tests run those.
    /// </summary>
    [Collection(Units.Name)]
    public class ScannerEditorTests
    {
        /// <summary>
        /// The units with these serial numbers, as the program's search finds them.
        /// </summary>
        internal static async Task<Dictionary<string, DeviceViewModel>> FindAsync(params string[] serialNumbers)
        {
            // Keyed by serial number, so two answering units with the same serial would make
            // ToDictionary throw.
            var found = (await Units.FindEthernetAsync()).Where((d) => serialNumbers.Contains(d.SerialNumber)).ToDictionary((d) => d.SerialNumber);
            // Fails when a requested serial did not answer, and also when one serial is requested
            // twice, since the found keys hold it only once.
            Assert.Equal(serialNumbers.OrderBy((s) => s), found.Keys.OrderBy((s) => s));
            return found;
        }

        internal static string Items(SimUnit unit, params string[] keys)
        {
            // A missing item joins as an empty field, which is why the serial test's single-port
            // expectation ends in two empty fields.
            return string.Join("|", keys.Select(unit.GetItem));
        }

        /// <summary>
        /// The modules window; OK runs ContinueAsync, which opens no window.
        /// </summary>
        private sealed class ModulesWindow : EditScannerModulesViewModel
        {
            public ModulesWindow(ScannerComm comm) : base(comm)
            {
            }

            /// <summary>
            /// Exposes the protected ContinueAsync so that tests can run the OK path.
            /// </summary>
            public Task OkAsync() => ContinueAsync();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task EthernetEditorWritesOnlyTheChangedSettingsAndANetworkChangeResetsTheUnit(bool changePort)
        {
            // The unit block seeds USTR 0 and FORMAT so that String0 and StreamFormat start from
            // known values that are not the defaults.
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("scanner", 10, "Scanner 2.6.0", "60001", "USTR 0 = tunnel 3\nFORMAT = Iena8"))))
            {
                var editor = new EditEthernetScannerViewModel((await FindAsync("60001"))["60001"]);
                await editor.InitializeAsync();
                var settings = editor.ScannerSettings;
                var ethernet = (EthernetSettings)settings.CommSettings;
                // THTEMP is read here as 40 and STREAMPORT as 7001; the values planted below
                // differ, so the final check can tell written items from untouched ones.
                Assert.Equal("100|Iena8|tunnel 3|40|True|0|7001|A,B",
                             string.Join("|", settings.SampleRates[settings.SampleRateInd], settings.StreamFormat, settings.String0, settings.ThermostatTemperature,
                                         ethernet.ResponseToSenderPort, ethernet.ResponsePort, ethernet.StreamPort,
                                         string.Join(",", settings.Modules.Where((m) => m.IsPresent).Select((m) => m.Letter))));
                // Planted after the read: SetSettings must leave what was not changed alone.
                var unit = sim.Find("60001");
                unit.SetItem("THTEMP", "45");
                unit.SetItem("USTR 1", "planted");
                unit.SetItem("CALDATE 0", "2024-06-30");
                unit.SetItem("STREAMPORT", "7009");

                // Index 19 reaches the unit as RATE 19, which is the index and not a rate in Hz.
                settings.SampleRateInd = 19;
                settings.StreamFormat = ScannerStreamFormat.Iena;
                settings.String0 = "tunnel 4";
                if (changePort)
                {
                    // Only these response settings differ between the two runs, so they are what
                    // makes SetSettings report a reset.
                    ethernet.ResponseToSenderPort = false;
                    ethernet.ResponsePort = 7100;
                }
                Assert.True(settings.VerifySettings());
                // SetSettings returns true when the unit was reset, and the next line ties that
                // result to changePort.
                var reset = await settings.SetSettings(editor.Device.Comm);

                Assert.Equal(changePort, reset);
                // With the port unchanged, RESPPORT keeps the 0 that was read; the planted THTEMP
                // 45, USTR 1, CALDATE 0 and STREAMPORT 7009 stay in both runs.
                Assert.Equal("19|Iena|tunnel 4|45|planted|2024-06-30|7009|" + (changePort ? "7100" : "0"),
                             Items(unit, "RATE", "FORMAT", "USTR 0", "THTEMP", "USTR 1", "CALDATE 0", "STREAMPORT", "RESPPORT"));
                if (changePort)
                {
                    // SetSettings leaves program mode only through the unit's RESET.
                    Assert.Equal(UnitMode.Normal, unit.Mode);
                }
            }
        }

        [Theory]
        [InlineData("Scanner 2.6.0", "False|EverySampleTime|1|20")]
        [InlineData("Scanner 1.9.0", "True|EverySampleTime|10|200")]
        public async Task AFreshEditorReadsTheRateListOfTheSpeedAndTemperatureSamplingWritten(string firmware, string expected)
        {
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("scanner", 13, firmware, "60005"))))
            {
                var editor = new EditEthernetScannerViewModel((await FindAsync("60005"))["60005"]);
                await editor.InitializeAsync();
                var settings = editor.ScannerSettings;
                // A fresh unit reports 100 Hz at its selected index before anything is written.
                Assert.Equal(100, settings.SampleRates[settings.SampleRateInd]);

                // Firmware before rate lists has one speed and one table.
                settings.HighSpeedMode = false;
                settings.TemperatureSamplingTime = ScannerTemperatureSamplingTime.EverySampleTime;
                // Rate index 19 is written together with the speed and temperature sampling, and a
                // second editor then reads them back.
                settings.SampleRateInd = 19;
                Assert.True(settings.VerifySettings());
                await settings.SetSettings(editor.Device.Comm);

                editor = new EditEthernetScannerViewModel((await FindAsync("60005"))["60005"]);
                await editor.InitializeAsync();
                settings = editor.ScannerSettings;
                // Tracing the rows: on 2.6.0 the list starts at 1 and index 19 is 20, with
                // HighSpeedMode read back false; on 1.9.0 the list starts at 10 and index 19 is
                // 200, with HighSpeedMode read back true.
                Assert.Equal(expected, string.Join("|", settings.HighSpeedMode, settings.TemperatureSamplingTime, settings.SampleRates[0], settings.SampleRates[settings.SampleRateInd]));
            }
        }

        [Fact]
        public async Task AnAddressWrittenInPlaceOfBroadcastEndsBroadcast()
        {
            // The unit holds a stored response address while both broadcasts are on.
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("scanner", 14, "Scanner 2.6.0", "60006", "RESPIP = 10.1.2.3\nRESPBC = 1\nSTREAMBC = 1"))))
            {
                var editor = new EditEthernetScannerViewModel((await FindAsync("60006"))["60006"]);
                await editor.InitializeAsync();
                var ethernet = (EthernetSettings)editor.ScannerSettings.CommSettings;
                Assert.True(ethernet.ResponseBroadcast && ethernet.StreamBroadcast);

                // Only the stream address is given a new value; the response side keeps the stored
                // 10.1.2.3.
                ethernet.ResponseBroadcast = false;
                ethernet.StreamBroadcast = false;
                ethernet.StreamIP = IPAddress.Parse("10.1.2.4");
                Assert.True(await editor.ScannerSettings.SetSettings(editor.Device.Comm));

                editor = new EditEthernetScannerViewModel((await FindAsync("60006"))["60006"]);
                await editor.InitializeAsync();
                ethernet = (EthernetSettings)editor.ScannerSettings.CommSettings;
                // With broadcast off, the stored response address is read back as a manual one,
                // alongside the new stream address.
                Assert.Equal("True|10.1.2.3|True|10.1.2.4", string.Join("|", ethernet.ManualResponseIP, ethernet.ResponseIP, ethernet.ManualStreamEndPoint, ethernet.StreamIP));
            }
        }

        [Fact]
        public async Task StreamBroadcastOnAnOlderScannerWithoutTheStreamingMacCommandIsWrittenWithoutIt()
        {
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("scanner", 15, "Scanner 1.5.0", "60007"))))
            {
                var unit = sim.Find("60007");
                // Setting the item to null removes it from the simulated unit, so the unit lacks a
                // streaming MAC command.
                unit.SetItem("STREAMMAC", null);
                var editor = new EditEthernetScannerViewModel((await FindAsync("60007"))["60007"]);
                await editor.InitializeAsync();
                var ethernet = (EthernetSettings)editor.ScannerSettings.CommSettings;
                var changed = new List<string>();
                // Records the property names the Ethernet settings raise, to see what
                // StreamBroadcast touches.
                ethernet.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

                ethernet.StreamBroadcast = true;
                Assert.Contains("StaticMacEnabled", changed);
                Assert.True(await editor.ScannerSettings.SetSettings(editor.Device.Comm));

                // The write succeeds and stores STREAMBC as 1 even though no STREAMMAC item is
                // present.
                Assert.Equal("1", unit.GetItem("STREAMBC"));
            }
        }

        [Theory]
        [InlineData(false, "9600|Even|Two|57600|None|One||")]
        [InlineData(true, "19200|None|One|9600|Even|Two|38400|Two")]
        public async Task SerialEditorWritesThePortSettingsOfASingleAndADualPortUnit(bool dual, string expected)
        {
            // The unit holds three baud items; the Aux ones make it a dual-port unit.
            using (var pty = new PtyPair())
            using (var sim = Simulation.Start(Units.Text(string.Format("unit scanner\nlink serial {0}\nfirmware Scanner 2.6.0\nSN = 60003\n" +
                                                                       "BAUD Default = 19200\nBAUD A = 57600\nBAUD Aux = 38400\n", pty.A))))
            {
                var unit = sim.Find("60003");
                if (!dual)
                {
                    // Removing the Aux items leaves a single-port unit.
                    new[] { "BAUD Aux", "PARITY Aux", "STOPBITS Aux" }.ToList().ForEach((key) => unit.SetItem(key, null));
                }
                var finder = new SerialDeviceFinder(pty.B);
                await finder.FindDevicesAsync();
                var comm = (DeviceComm)finder.Devices.First();
                // FindAsync does not reach serial units, so the DeviceViewModel is built from the
                // finder's first comm with boot false.
                var editor = new EditSerialScannerViewModel(await DeviceViewModel.Create(comm, DeviceViewModel.ConfigType(comm.Type), false));
                await editor.InitializeAsync();
                var serial = (SerialSettings)editor.Settings.CommSettings;
                // A dual unit shows port A as Baud (57600) and Aux as BaudB (38400); a single-port
                // unit shows Default (19200) and BaudB 0.
                Assert.Equal((dual, dual ? 57600 : 19200, dual ? 38400 : 0, "60003"), (serial.DualSerial, serial.Baud, serial.BaudB, editor.Settings.DeviceInfo.SerialNum));
                // Planted after the read on the port the editor will write; Two survives in both
                // expectations because that port's stop bits are not changed in the editor.
                unit.SetItem(dual ? "STOPBITS A" : "STOPBITS Default", "Two");

                serial.Baud = 9600;
                serial.Parity = Parity.Even;
                if (dual)
                {
                    serial.StopBitsB = StopBits.Two;
                }
                Assert.True(editor.Settings.VerifySettings());

                Assert.True(await editor.Settings.SetSettings(comm));
                // Tracing the rows: the single-port unit gets 9600 and Even on Default and keeps A
                // as read; the dual unit keeps Default as read, gets 9600 and Even on A, and gets
                // StopBitsB Two on Aux.
                Assert.Equal(expected, Items(unit, "BAUD Default", "PARITY Default", "STOPBITS Default", "BAUD A", "PARITY A", "STOPBITS A", "BAUD Aux", "STOPBITS Aux"));
                // The serial write also ends with the unit out of program mode.
                Assert.Equal(UnitMode.Normal, unit.Mode);
            }
        }

        [Fact]
        public async Task ModulesEditorReadsThePresentModulesAndWritesChangedDatesRangeAndStrings()
        {
            // MUSTR 1 0 seeds module B's String0.
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("scanner", 11, "Scanner 2.6.0", "60002", "MUSTR 1 0 = rake 2"))))
            {
                var modules = new ModulesWindow((ScannerComm)(await FindAsync("60002"))["60002"].Comm);
                await modules.InitializeAsync();
                var a = modules.ModuleASettings;
                var b = modules.ModuleBSettings;
                // Only modules A and B are present on this unit; A's full range list is checked,
                // while for B only the selected range is checked, and it carries a temperature
                // span.
                Assert.Equal("M10001|15 psi,30 psi|15 psi|2024-01-15|M10002|50 psi: 30→80 °C|rake 2|False|False",
                             string.Join("|", a.SerialNumber, string.Join(",", a.Ranges), a.Range, a.CalDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                                         b.SerialNumber, b.Range, b.String0, modules.ModuleCSettings.IsPresent, modules.ModuleDSettings.IsPresent));
                var unit = sim.Find("60002");
                // DUEDATE 0 is planted and then also changed in the editor below, so the editor's
                // value must win; the other three planted items are left alone and must survive.
                unit.SetItem("DUEDATE 0", "2031-02-03");
                unit.SetItem("CALDATE 1", "2024-07-01");
                unit.SetItem("MUSTR 1 1", "planted");
                unit.SetItem("RANGE 1", "0");

                a.CalDate = new DateTime(2025, 3, 4);
                a.DueDate = new DateTime(2026, 3, 4);
                a.RangeNum = 1;
                b.String2 = "kiel probe";
                await modules.OkAsync();

                // Tracing the result: CALDATE 0, DUEDATE 0, RANGE 0 and MUSTR 1 2 carry the edits,
                // while CALDATE 1, MUSTR 1 1 and RANGE 1 keep their planted values.
                Assert.Equal("2025-03-04|2026-03-04|1|2024-07-01|planted|kiel probe|0",
                             Items(unit, "CALDATE 0", "DUEDATE 0", "RANGE 0", "CALDATE 1", "MUSTR 1 1", "MUSTR 1 2", "RANGE 1"));

                // A write the unit refuses still ends program mode.
                unit.SetItem("MUSTR 1 3", null);
                // The item was removed from the unit just above, so this is the write it refuses,
                // and OK surfaces that as DeviceResultException.
                b.String3 = "refused";
                await Assert.ThrowsAsync<DeviceResultException>(modules.OkAsync);
                Assert.Equal(UnitMode.Normal, unit.Mode);
            }
        }

        [Fact]
        public async Task AUnitChangeConvertsTheLinePressuresAndThermostatTemperatureAndWritesThem()
        {
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("scanner", 12, "Scanner 2.6.0", "60004"))))
            {
                var editor = new EditEthernetScannerViewModel((await FindAsync("60004"))["60004"]);
                await editor.InitializeAsync();
                var settings = editor.ScannerSettings;

                // Switching units converts the values already read: 150, 100 and 60 psi become
                // 10.342, 6.895 and 4.137 bar, and 40 °C becomes 104 °F.
                settings.IsPsi = false;
                settings.IsFarenheit = true;
                Assert.Equal((10.342, 6.895, 4.137, 104), (Math.Round(settings.MaxLinePressure, 3), Math.Round(settings.MaxEncLinePressure, 3),
                                                          Math.Round(settings.PurgeSlidePressure, 3), settings.ThermostatTemperature));
                await settings.SetSettings(editor.Device.Comm);

                var unit = sim.Find("60004");
                // The unit receives the new unit names and the converted thermostat value.
                Assert.Equal("bar|F|104", Items(unit, "PUNIT", "TUNIT", "THTEMP"));
                // Pressures come back as text, so they are parsed with the invariant culture and
                // rounded to three places before comparing.
                Assert.Equal(new[] { 10.342, 6.895, 4.137 }, new[] { "MAXLINEP", "MAXENCP", "SLIDEP" }.Select((k) => Math.Round(double.Parse(unit.GetItem(k), CultureInfo.InvariantCulture), 3)));
            }
        }
    }
}
