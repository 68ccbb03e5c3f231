/*
 * These tests start simulated units from a units text with Simulation.Start, find them over
 * Ethernet through Units.FindEthernetAsync or over a pseudo-terminal pair through
 * SerialDeviceFinder and SerialBootComm, and wrap them in view models. Update tests push a
 * firmware file built by Kufl through an Updater, and Units.UpdateAsync returns the progress
 * events so the tests can assert on them. Some tests attach progress handlers that set error
 * fields on the simulated unit partway through an update, which drives the failure paths. Using
 * blocks dispose the simulation, pty pairs and the builder's temp file at the end of each test.
 * Membership of the Units.Name collection makes xUnit run these tests one at a time with the other
 * classes of that collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeviceSimulator;
using GalveLix.ViewModel;
using Ixbelio.DevicesAsync;
using Xunit;

namespace GalveLix.Tests
{
    using ConfigDeviceType = GalveLix.ViewModel.ConfigDeviceType;

    /// <summary>
    /// Finding units and updating their firmware, against the device stand-in, through the classes
    /// the program joins for these jobs.
    /// </summary>
    [Collection(Units.Name)]
    public class FindAndUpdateTests
    {
        /// <summary>
        /// Builds the units-text entry for a scanner reached over a serial link at path. The
        /// firmware is fixed at Scanner 2.6.0 and the boot loader at 2.0, which the assertions
        /// below rely on, and mode is "app" or "boot".
        /// </summary>
        private static string Serial(string path, string sn, string mode)
        {
            return string.Format("unit scanner\nlink serial {0}\nfirmware Scanner 2.6.0\nboot 2.0\nmode {1}\nSN = {2}\n", path, mode, sn);
        }

        /// <summary>
        /// Builds an image whose app version is 2.minor.0 with a '\0' subversion. Both boot loaders
        /// get type type+"Boot" and version 2.bootSubversion. For example, Kufl("Scanner", 7)
        /// yields the "Scanner 2.7.0" the update tests expect. The caller must dispose the builder
        /// to delete the written file.
        /// </summary>
        private static KuflBuilder Kufl(string type, ushort minor, uint bootSubversion = 0)
        {
            var kufl = new KuflBuilder
            {
                AppType = type, Major = 2, Minor = minor, Build = 0, Subversion = '\0', BootAType = type + "Boot", BootBType = type + "Boot",
                BootAVersion = 2, BootASubversion = bootSubversion, BootBVersion = 2, BootBSubversion = bootSubversion
            };
            // Gives three sections of each app sector non-erased data, so the app part of the
            // image is not all 0xFF.
            kufl.FillApp(3);
            return kufl;
        }

        [Fact]
        public async Task EthernetSearchFindsEachUnitOfTheUnitsFile()
        {
            // The second argument is an empty per-unit handler.
            using (Simulation.Start(File.ReadAllText(Simulation.ShippedUnitsFile), (unit, e) => { }))
            {
                // Sorting by serial number makes the comparison independent of the order in which
                // units answer. Each unit is flattened into one pipe-joined string, so a failure
                // shows which field differs.
                var found = (await Units.FindEthernetAsync()).OrderBy((d) => d.SerialNumber)
                    .Select((d) => string.Join("|", d.DeviceType, d.IsBoot, d.SerialNumber, d.PartNumber, d.Firmware, d.UserString, d.CommDisplayName));

                Assert.Equal(new[]
                {
                    "Scanner|False|20001|9816-16|Scanner 2.6.0|bench scanner|IP: 127.0.0.2",
                    "Transducer|False|30001|9034-100|Transducer 1.4.0||IP: 127.0.0.3",
                    "KDaq|False|40001|9400-08|KDaq 2.1.0||IP: 127.0.0.4",
                    "Kips|False|50001|9500-04|Kips 2.1.0||IP: 127.0.0.5"
                }, found);
            }
        }

        [Fact]
        public async Task SerialSearchFindsAUnitRunningItsApplicationAndOneInBootMode()
        {
            // The simulator is given end A of each pair in the units text, and the program opens
            // end B.
            using (var app = new PtyPair())
            using (var boot = new PtyPair())
            using (Simulation.Start(Units.Text(Serial(app.A, "20002", "app"), Serial(boot.A, "20003", "boot"))))
            {
                var finder = new SerialDeviceFinder(app.B);
                Assert.NotNull(await finder.FindDevicesAsync());
                var comm = (DeviceComm)finder.Devices.First();
                var device = await DeviceViewModel.Create(comm, DeviceViewModel.ConfigType(comm.Type), false);
                Assert.Equal((ConfigDeviceType.Scanner, "20002", "Scanner 2.6.0", "115200 Baud"),
                             (device.DeviceType, device.SerialNumber, device.Firmware.ToString(), device.CommDisplayName));
                Assert.Null(new SerialBootComm(app.B).FindSerial((int)RS485Port.Scanner));

                var bootComm = new SerialBootComm(boot.B);
                // FindSerial takes the scanner's RS-485 port number as an int and returns non-null
                // when a boot-mode unit answers.
                Assert.NotNull(bootComm.FindSerial((int)RS485Port.Scanner));
                var bootDevice = await DeviceViewModel.Create(bootComm, DeviceViewModel.ConfigType(bootComm.Type), true);
                Assert.Equal((ConfigDeviceType.Scanner, true, "20003", "Scanner 2.6.0"),
                             (bootDevice.DeviceType, bootDevice.IsBoot, bootDevice.SerialNumber, bootDevice.Firmware.ToString()));
                Assert.Null(await new SerialDeviceFinder(boot.B).FindDevicesAsync());
            }
        }

        [Fact]
        public async Task UpdatingAUnitOverEthernetLeavesItRunningTheFilesVersion()
        {
            using (Simulation.Start(Units.Text(Units.Ethernet("scanner", 2, "Scanner 2.6.0", "20001"))))
            using (var kufl = Kufl("Scanner", 7))
            {
                // Looks up a single unit by serial number; its Comm is what the Updater drives.
                var device = await Units.FindEthernetAsync("20001");

                var events = await Units.UpdateAsync(new Updater(device.Comm, new HexFile(kufl.Write())));

                // The update writes sectors of both cores: M3 sector M and C28 sector A.
                Assert.Contains(events, (e) => e.Message.StartsWith("Writing FLASH sector M3:M", StringComparison.Ordinal));
                Assert.Contains(events, (e) => e.Message.StartsWith("Writing FLASH sector C28:A", StringComparison.Ordinal));
                // No event reports failure, and exactly one event carries a result, so that result
                // is success.
                Assert.DoesNotContain(events, (e) => e.Success == false);
                Assert.Single(events, (e) => e.Success != null);
                Assert.Equal("Firmware successfully updated to version Scanner 2.7.0", events.Last().Message);
                // A fresh search confirms the unit restarted in its application and reports the
                // file's version.
                var after = await Units.FindEthernetAsync("20001");
                Assert.Equal((false, "Scanner 2.7.0"), (after.IsBoot, after.Firmware.ToString()));
            }
        }

        [Fact]
        public async Task UpdatingAUnitOverSerialLeavesItRunningTheFilesVersion()
        {
            using (var pty = new PtyPair())
            using (Simulation.Start(Units.Text(Serial(pty.A, "20002", "app"))))
            using (var kufl = Kufl("Scanner", 8))
            {
                var finder = new SerialDeviceFinder(pty.B);
                await finder.FindDevicesAsync();
                var comm = (DeviceComm)finder.Devices.First();
                var device = await DeviceViewModel.Create(comm, DeviceViewModel.ConfigType(comm.Type), false);

                var events = await Units.UpdateAsync(new Updater(device.Comm, new HexFile(kufl.Write())));

                Assert.True(events.Last().Success);
                await finder.FindDevicesAsync();
                Assert.Equal(new FirmwareVersion(2, 8, 0, '\0', "Scanner"), await ((DeviceComm)finder.Devices.First()).ReadFirmwareVersion());
            }
        }

        [Fact]
        public async Task UpdatingAUnitInBootModeAlsoReplacesAnOlderBootLoader()
        {
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("kdaq", 4, "KDaq 2.1.0", "40001", "mode boot\nMAXCH = 8"))))
            using (var kufl = Kufl("KDaq", 2, 1))
            {
                var device = await Units.FindEthernetAsync("40001");
                // A boot-mode unit is reached through UdpBootComm, and that is the comm the
                // Updater receives.
                Assert.True(device.IsBoot && device.Comm is UdpBootComm);

                var events = await Units.UpdateAsync(new Updater(device.Comm, new HexFile(kufl.Write())));

                Assert.True(events.Last().Success);
                Assert.Contains(events, (e) => e.Message == "Writing FLASH sector M3:E");
                // Reads the boot version straight from the simulated unit's flash, not from the
                // unit's own report.
                Assert.Equal("BootB 2.1", sim.Units[0].Flash.ReadBootVersion(BootLoaderLocation.BootB).ToString());
                var after = await Units.FindEthernetAsync("40001");
                Assert.Equal((false, "KDaq 2.2.0"), (after.IsBoot, after.Firmware.ToString()));
            }
        }

        [Fact]
        public async Task SeveralUnitsAreGroupedByFirmwareTypeAndEachOfAGroupIsUpdatedInTurn()
        {
            using (Simulation.Start(Units.Text(Units.Ethernet("scanner", 2, "Scanner 2.6.0", "20001"), Units.Ethernet("scanner", 6, "Scanner 2.6.0", "20006"),
                                               Units.Ethernet("transducer", 3, "Transducer 1.4.0", "30001"))))
            using (var kufl = Kufl("Scanner", 7))
            {
                var choose = new ChooseUpdateViewModel();
                // ChooseUpdateViewModel groups the found devices by firmware type.
                await choose.InitializeAsync(await Units.FindEthernetAsync());

                // Both the serial numbers within a group and the group strings are sorted, so the
                // comparison does not depend on search order.
                Assert.Equal(new[] { "Firmware type: Scanner|20001,20006", "Firmware type: Transducer|30001" },
                             choose.FirmwareGroups.Select((g) => g.Message + "|" + string.Join(",", g.Devices.Select((d) => d.SerialNumber).OrderBy((s) => s))).OrderBy((s) => s));
                // Single fails the test unless exactly one group's message ends in "Scanner".
                var scanners = choose.FirmwareGroups.Single((g) => g.Message.EndsWith("Scanner", StringComparison.Ordinal));
                foreach (var device in scanners.Devices)
                {
                    // Every scanner must be selected so that SelectedDevices yields both of them.
                    device.IsSelected = true;
                }
                // One parsed HexFile is shared by both updates.
                var hex = new HexFile(kufl.Write());
                foreach (var device in scanners.SelectedDevices)
                {
                    // Each update is awaited before the next one starts, so the units are updated
                    // in turn.
                    var ev = await Units.UpdateAsync(new Updater(device.Comm, hex));
                    // On failure, the assertion message lists every progress message of that
                    // unit's update.
                    Assert.True(ev.Last().Success, device.SerialNumber + ": " + string.Join("\n", ev.Select((e) => e.Message)));
                }

                // The transducer was not selected, so it keeps 1.4.0.
                Assert.Equal(new[] { "20001 Scanner 2.7.0", "20006 Scanner 2.7.0", "30001 Transducer 1.4.0" },
                             (await Units.FindEthernetAsync()).Select((d) => d.SerialNumber + " " + d.Firmware).OrderBy((s) => s));
            }
        }

        [Fact]
        public async Task BootEditorsReadTheBootLoadersSettings()
        {
            // The Ethernet unit is in boot mode with IP and GATEWAY given in the units text. The
            // serial unit is also in boot mode.
            using (var pty = new PtyPair())
            using (Simulation.Start(Units.Text(Units.Ethernet("scanner", 2, "Scanner 2.6.0", "20001", "mode boot\nIP = 127.0.0.2\nGATEWAY = 127.0.0.254"),
                                               Serial(pty.A, "20002", "boot"))))
            {
                var ethernet = new EditEthernetBootViewModel(await Units.FindEthernetAsync("20001"));
                await ethernet.InitializeAsync();
                // IP and gateway come from the units text. The subnet is not given there, so it
                // comes from the simulated unit itself.
                Assert.Equal("1|00-50-c2-4a-01-02|127.0.0.2|255.0.0.0|127.0.0.254|BootA 2.0|Scanner 2.6.0",
                             string.Join("|", ethernet.Address, ethernet.Mac, ethernet.IP, ethernet.Subnet, ethernet.Gateway, ((BootInfo)ethernet.DeviceInfo).Boot, ethernet.DeviceInfo.Firmware));

                var bootComm = new SerialBootComm(pty.B);
                bootComm.FindSerial((int)RS485Port.Scanner);
                var serial = new EditSerialBootViewModel(await DeviceViewModel.Create(bootComm, DeviceViewModel.ConfigType(bootComm.Type), true));
                await serial.InitializeAsync();
                // The serial boot settings read back as address 1, 115200 baud, no parity and one
                // stop bit.
                Assert.Equal("1|115200|None|1|BootA 2.0|Scanner 2.6.0",
                             string.Join("|", serial.Address, serial.BaudRate, serial.Parity, serial.StopBits, ((BootInfo)serial.DeviceInfo).Boot, serial.DeviceInfo.Firmware));
            }
        }

        [Fact]
        public async Task AUnitThatStopsAnsweringTimesOutAfterTheRetriesAndARefusalIsADeviceResult()
        {
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("scanner", 2, "Scanner 2.6.0", "20001"), Units.Ethernet("kdaq", 4, "KDaq 2.1.0", "40001", "MAXCH = 8"))))
            {
                var daq = await Units.FindEthernetAsync("40001");
                // The DAQ answers ReadFS with a refusal. That refusal surfaces as
                // DeviceResultException, not as a timeout.
                await Assert.ThrowsAsync<DeviceResultException>(() => ((DaqComm)daq.Comm).ReadFS());

                var scanner = await Units.FindEthernetAsync("20001");
                // With two retries, one request makes three attempts, each waiting up to Timeout
                // milliseconds.
                scanner.Comm.Stream.Retries = 2;
                scanner.Comm.Stream.Timeout = 200;
                // Silent makes the simulated unit stop answering all requests from here on.
                sim.Find("20001").Silent = true;
                // Timing starts after setup, so only the failing request is measured. The allowed
                // window below is 550 to 1600 ms.
                var watch = Stopwatch.StartNew();
                // The TimeoutException raised after the last attempt propagates out of
                // InitializeAsync.
                await Assert.ThrowsAsync<TimeoutException>(() => new EditEthernetScannerViewModel(scanner).InitializeAsync());
                // Three attempts of 200 ms each; a timer may fire a few ms early.
                Assert.InRange(watch.ElapsedMilliseconds, 3 * 200 - 50, 3 * 200 + 1000);
            }
        }

        /// <summary>
        /// With int.MaxValue, every erase after the restart is refused and the update ends with the
        /// erase failure. With 5, the sixth erase is accepted and the update succeeds.
        /// </summary>
        [Theory]
        [InlineData(int.MaxValue, false, "Could not properly erase the FLASH.")]
        [InlineData(5, true, "Firmware successfully updated to version Scanner 2.7.0")] // the fifth retry erases
        public async Task AnEraseTheUnitRefusesEndsTheUpdateAsFailed(int refused, bool success, string end)
        {
            // A boot subversion of 1 makes the file's boot loader 2.1, so the update also writes
            // the boot-loader sector M3:E.
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("scanner", 2, "Scanner 2.6.0", "20001"))))
            using (var kufl = Kufl("Scanner", 7, 1))
            {
                var updater = new Updater((await Units.FindEthernetAsync("20001")).Comm, new HexFile(kufl.Write()));
                // The boot loader's sector is erased and then written twice: the second write
                // restarts the sector, and the first erases of that restart, each announced, are
                // refused.
                var erases = -1;
                // The counter starts at -1, so erase announcements before any "Writing FLASH
                // sector M3:E" are ignored. Each such write announcement resets the counter to 0,
                // so only the erases that follow the latest one are counted.
                updater.ProgressChanged += (s, e) =>
                {
                    if (e.Message == "Writing FLASH sector M3:E")
                    {
                        erases = 0;
                    }
                    else if (erases >= 0 && e.Message == "Erasing FLASH sector M3:E")
                    {
                        // The error is set as each erase is announced. With refused = 5, erases 1
                        // to 5 get Updater.ErrorState and erase 6 gets 0. With int.MaxValue, the
                        // test never comes near overflowing the counter.
                        sim.Units[0].EraseError = ++erases <= refused ? Updater.ErrorState : 0;
                    }
                };

                var events = await Units.UpdateAsync(updater);

                // Success.Value throws if the last event carries no result, so this also checks
                // that the result comes last.
                Assert.Equal((success, end), (events.Last().Success.Value, events.Last().Message));
                Assert.Single(events, (e) => e.Success != null);
            }
        }

        /// <summary>
        /// The two cases fail the update at different points: while a C28 sector is being written,
        /// and when the C28 flash pump is released. The expected messages are the Updater's own
        /// text, byte for byte.
        /// </summary>
        [Theory]
        [InlineData("Writing FLASH sector C28:", "Lost communications with the device.")]
        [InlineData("Releasing C28 FLASH pump", "Error encountered while finishing writing Flash memory.  You're device may have been left in a non-operational state..")]
        public async Task AWriteTheUnitRefusesEndsTheUpdateAsFailedThere(string from, string end)
        {
            using (var sim = Simulation.Start(Units.Text(Units.Ethernet("scanner", 2, "Scanner 2.6.0", "20001"))))
            using (var kufl = Kufl("Scanner", 7))
            {
                var updater = new Updater((await Units.FindEthernetAsync("20001")).Comm, new HexFile(kufl.Write()));
                // Nothing clears WriteError, so once an event starting with from is seen, every
                // later write is refused.
                updater.ProgressChanged += (s, e) =>
                {
                    if (e.Message.StartsWith(from, StringComparison.Ordinal))
                    {
                        sim.Units[0].WriteError = Updater.ErrorState;
                    }
                };

                var events = await Units.UpdateAsync(updater);

                // The end is the last event: nothing more is written after it.
                Assert.Equal((false, end), (events.Last().Success.Value, events.Last().Message));
            }
        }
    }
}
