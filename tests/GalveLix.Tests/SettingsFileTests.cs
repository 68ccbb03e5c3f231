/*
 * Settings files are made in one of two ways: by reading a simulated scanner through its editor
 * and calling ToXml, or by editing one element of the Kfg constant. Either way they are then fed
 * to ScannerSettings.FromXml. The integration tests apply a loaded file with SetSettings and
 * compare the FileItems of the source and target units. The theory tests check FromXml's result
 * alone, on settings built without any device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DeviceSimulator;
using GalveLix.ViewModel;
using Xunit;

namespace GalveLix.Tests
{
    /// <summary>
    /// Settings files (.kfg): saved from one unit, loaded into others and written to them, and the
    /// rules FromXml reads them by.
    /// </summary>
    [Collection(Units.Name)]
    public class SettingsFileTests
    {
        /// <summary>
        /// A file as an Ethernet scanner saves it.
        /// </summary>
        private const string Kfg =
            "<Settings><DeviceType>Scanner</DeviceType>" +
            "<General><Address>1</Address><PressureUnit>psi</PressureUnit><TemperatureUnit>C</TemperatureUnit><IENAKey>0</IENAKey><IENAEnd>0</IENAEnd><IENAStatus>0</IENAStatus></General>" +
            "<Scanner><Mode>Normal</Mode><PressureRate>9</PressureRate><TemperatureTime>Once per second</TemperatureTime><StreamFormat>Binary</StreamFormat>" +
            "<SyncStamp>false</SyncStamp><AddressStamp>false</AddressStamp><TimeStamp>None</TimeStamp><ThermostatChan>0</ThermostatChan><ThermostatTemp>40</ThermostatTemp>" +
            "<PurgePin>false</PurgePin><MaxSolenoidPressure>150</MaxSolenoidPressure><MaxSolenoidEnclosurePressure>100</MaxSolenoidEnclosurePressure>" +
            "<PurgeSlidePressure>60</PurgeSlidePressure><EnclosureVent>false</EnclosureVent><CalibrationInput>false</CalibrationInput><BakeTemp>60</BakeTemp>" +
            "<BakeTime>30</BakeTime><HighSpeed>true</HighSpeed></Scanner>" +
            "<Ethernet><AutoIP>false</AutoIP><IPAddress>127.0.0.10</IPAddress><Subnet>255.0.0.0</Subnet><Gateway>0.0.0.0</Gateway><LocalPort>7000</LocalPort>" +
            "<ResponseToSender>true</ResponseToSender><ResponseToSenderPort>true</ResponseToSenderPort><ResponseBroadcast>false</ResponseBroadcast>" +
            "<ResponseIP>0.0.0.0</ResponseIP><ResponsePort>0</ResponsePort><StreamToSender>false</StreamToSender><StreamBroadcast>false</StreamBroadcast>" +
            "<StreamIP>0.0.0.0</StreamIP><StreamPort>7001</StreamPort><StreamToMAC>false</StreamToMAC><StreamMAC>000000000000</StreamMAC><PTPVersion>0</PTPVersion>" +
            "<PTPv2Delay>EndToEnd</PTPv2Delay><PTPv1Sync>1</PTPv1Sync></Ethernet></Settings>";

        /// <summary>
        /// Items the source unit of a file holds apart from the defaults, and that the file carries.
        /// </summary>
        private const string SourceItems = "RATE = 19\nFORMAT = Iena\nTHTEMP = 45\nSYNCSTAMP = 1\nPUNIT = bar\nMAXLINEP = 10\nIENAKEY = 5\nRESPPORT = 7100\nSTREAMPORT = 7005";

        /// <summary>
        /// These are exactly the keys SourceItems sets, so the comparisons cover each value the
        /// source holds apart from the defaults.
        /// </summary>
        private static readonly string[] FileItems = { "RATE", "FORMAT", "THTEMP", "SYNCSTAMP", "PUNIT", "MAXLINEP", "IENAKEY", "RESPPORT", "STREAMPORT" };

        /// <summary>
        /// Reads the unit through a fresh editor and writes its settings into an empty document.
        /// </summary>
        private static async Task<XDocument> SaveAsync(DeviceViewModel device)
        {
            var editor = new EditEthernetScannerViewModel(device);
            await editor.InitializeAsync();
            var kfg = new XDocument();
            editor.Settings.ToXml(kfg);
            return kfg;
        }

        /// <summary>
        /// The Kfg file with the element at path (names separated by '/') set to value, or removed
        /// when value is null.
        /// </summary>
        private static XDocument Edited(string path, string value)
        {
            var kfg = XDocument.Parse(Kfg);
            // Walks child elements by name from the root; a name that is not there yields null,
            // and the next step or the edit then throws.
            var element = path.Split('/').Aggregate(kfg.Root, (e, name) => e.Element(name));
            if (value == null)
            {
                // Removing the element lets the theories test an element that is absent, not just
                // empty.
                element.Remove();
            }
            else
            {
                element.Value = value;
            }
            return kfg;
        }

        [Fact]
        public async Task AFileSavedFromOneScannerLoadsIntoAnotherAndIsWrittenToIt()
        {
            // Only the first unit carries SourceItems; the second starts from the defaults.
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("scanner", 13, "Scanner 2.6.0", "60011", SourceItems), Units.Ethernet("scanner", 14, "Scanner 2.6.0", "60012"))))
            {
                var devices = await ScannerEditorTests.FindAsync("60011", "60012");
                // A GUID in the name keeps separate runs from sharing the temporary file.
                var file = Path.Combine(Path.GetTempPath(), "galvelix-" + Guid.NewGuid() + ".kfg");
                var saved = await SaveAsync(devices["60011"]);
                saved.Save(file);
                var editor = new EditEthernetScannerViewModel(devices["60012"]);
                await editor.InitializeAsync();

                Assert.True(editor.Settings.FromXml(XDocument.Load(file)));
                File.Delete(file);
                var loaded = new XDocument();
                editor.Settings.ToXml(loaded);
                // Loading the saved file and saving it again must give the same XML text, so
                // nothing in the file is dropped or altered on load.
                Assert.Equal(saved.ToString(), loaded.ToString());
                await editor.Settings.SetSettings(editor.Device.Comm);

                // After the write, the target holds the same file items as the source.
                Assert.Equal(ScannerEditorTests.Items(sim.Find("60011"), FileItems), ScannerEditorTests.Items(sim.Find("60012"), FileItems));
            }
        }

        [Fact]
        public async Task OneFileConfiguresEachSelectedUnitAndAUnitOfAnotherKindFails()
        {
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("scanner", 15, "Scanner 2.6.0", "60021", SourceItems), Units.Ethernet("scanner", 16, "Scanner 2.6.0", "60022"),
                                                         Units.Ethernet("scanner", 17, "Scanner 2.6.0", "60023"), Units.Ethernet("transducer", 18, "Transducer 1.4.0", "60024"))))
            {
                var devices = await ScannerEditorTests.FindAsync("60021", "60022", "60023", "60024");
                // The file comes from 60021, which is not selected, so only the other three units
                // are written.
                var kfg = await SaveAsync(devices["60021"]);
                var choose = new ChooseSettingsViewModel(devices.Values);
                foreach (var sn in new[] { "60022", "60023", "60024" })
                {
                    devices[sn].IsSelected = true;
                }

                // ChooseSettingsViewModel.ContinueAsync, up to the results window.
                var configured = new List<string>();
                var failed = new List<string>();
                foreach (var device in choose.ChooseDevices.SelectedDevices)
                {
                    var settings = ChooseSettingsViewModel.CreateSettings(device);
                    await settings.InitializeAsync(device.Comm);
                    // FromXml gives a bool?, and only true counts; both null (another device type)
                    // and false send the unit to failed.
                    if (settings.FromXml(kfg) == true)
                    {
                        await settings.SetSettings(device.Comm);
                        settings.FromXml(kfg);
                        configured.Add(device.SerialNumber);
                    }
                    else
                    {
                        failed.Add(device.SerialNumber);
                    }
                }

                // The configured serials are sorted before joining; the transducer is the only
                // failure.
                Assert.Equal("60022,60023|60024", string.Join(",", configured.OrderBy((s) => s)) + "|" + string.Join(",", failed));
                var source = ScannerEditorTests.Items(sim.Find("60021"), FileItems);
                Assert.Equal(new[] { source, source }, new[] { "60022", "60023" }.Select((sn) => ScannerEditorTests.Items(sim.Find(sn), FileItems)));
                // The transducer keeps its defaults, which shows the failed load wrote nothing to
                // it.
                Assert.Equal("psi|0|0", ScannerEditorTests.Items(sim.Find("60024"), "PUNIT", "IENAKEY", "RESPPORT"));
            }
        }

        /// <summary>
        /// Only a Transducer type gives null; a removed DeviceType or an unknown type such as
        /// Manometer gives false, and a file with PurgePin removed still loads.
        /// </summary>
        [Theory]
        [InlineData("DeviceType", "Transducer", null)]
        [InlineData("DeviceType", null, false)]
        [InlineData("General/Address", "two", false)]
        [InlineData("General/IENAKey", null, false)]
        [InlineData("Scanner/StreamFormat", "Morse", false)]
        [InlineData("Scanner/TimeStamp", null, false)]
        [InlineData("Scanner/TemperatureTime", "Hourly", false)]
        [InlineData("Ethernet", null, false)]
        [InlineData("Ethernet/IPAddress", "127.0.0.300", false)]
        [InlineData("Scanner/PurgePin", null, true)]
        [InlineData("DeviceType", "Manometer", false)]
        [InlineData("General", null, false)]
        [InlineData("Scanner", null, false)]
        [InlineData("General/PressureUnit", null, false)]
        public void AFileOfAnotherDeviceTypeGivesNullAndACorruptOneFalse(string path, string value, bool? expected)
        {
            // The settings wrap a default EthernetSettings and no device, so only FromXml's
            // parsing is exercised.
            Assert.Equal(expected, new ScannerSettings(new EthernetSettings()).FromXml(Edited(path, value)));
        }

        /// <summary>
        /// Tracing the rows: 19 and 255 are kept as indexes, 1000 Hz becomes index 99, and both
        /// 2560 and 1005 become index 255.
        /// </summary>
        [Theory]
        [InlineData("19", 19)]
        [InlineData("255", 255)]
        [InlineData("1000", 99)]
        [InlineData("2560", 255)]
        [InlineData("1005", 255)]
        public void AStoredRateBelowTheTableLengthIsAnIndexAndAboveItARateInHz(string stored, int index)
        {
            var settings = new ScannerSettings(new EthernetSettings());

            // Every stored rate in these rows loads without error.
            Assert.True(settings.FromXml(Edited("Scanner/PressureRate", stored)));
            Assert.Equal(index, settings.SampleRateInd);
        }
    }
}
