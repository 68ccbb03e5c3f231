using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
    /// The tests that run units of the device stand-in share the discovery port, so they run one
    /// after another.
    /// </summary>
    [CollectionDefinition(Name)]
    public class Units
    {
        public const string Name = "Units";

        /// <summary>
        /// The defaults of the shipped units file followed by the given unit blocks.
        /// </summary>
        public static string Text(params string[] units)
        {
            var shipped = File.ReadAllText(Simulation.ShippedUnitsFile);
            return shipped.Substring(0, shipped.IndexOf("\nunit ", StringComparison.Ordinal) + 1) + string.Join("\n", units);
        }

        public static string Ethernet(string kind, int host, string firmware, string sn, string extra = "")
        {
            return string.Format("unit {0}\nlink udp 127.0.0.{1}:7000\nfirmware {2}\nboot 2.0\nSN = {3}\nMAC = 00-50-c2-4a-01-{1:x2}\nIP = 127.0.0.{1}\n{4}\n",
                                 kind, host, firmware, sn, extra);
        }

        /// <summary>
        /// The search as MainViewModel runs it on the loopback interface, each answering unit made
        /// into a DeviceViewModel as MainViewModel.cs does.
        /// </summary>
        public static async Task<List<DeviceViewModel>> FindEthernetAsync()
        {
            var loopback = EthernetNetworkInfo.GetLocalIPAddresses().First((i) => i.Address.Equals(IPAddress.Loopback));
            var finder = new EthernetDeviceFinder(loopback);
            var broadcastParams = await finder.FindDevicesAsync();
            broadcastParams.Retries = 3;
            broadcastParams.PortNumber = EthernetDeviceFinder.DiscoveryPort;
            var devices = new List<DeviceViewModel>();
            foreach (var broadcast in loopback.Broadcasts)
            {
                broadcastParams.Address = broadcast;
                await finder.FindDevicesAsync();
                foreach (var comm in finder.Devices)
                {
                    comm.Stream.Retries = 8;
                    devices.Add(await DeviceViewModel.Create(comm, DeviceViewModel.ConfigType(comm.Type), BootComm.IsBoot(comm.Type)));
                }
            }
            return devices;
        }

        public static async Task<DeviceViewModel> FindEthernetAsync(string serialNumber)
        {
            return (await FindEthernetAsync()).Single((d) => d.SerialNumber == serialNumber);
        }

        /// <summary>
        /// Runs an update to its end and gives every event it raised.
        /// </summary>
        public static async Task<List<UpdaterEventArgs>> UpdateAsync(Updater updater)
        {
            var events = new List<UpdaterEventArgs>();
            updater.ProgressChanged += (s, e) => events.Add(e);
            updater.UpdateEnded += (s, e) => events.Add(e);
            var update = updater.UpdateFirmware();
            Assert.Same(update, await Task.WhenAny(update, Task.Delay(TimeSpan.FromMinutes(2))));
            await update;
            return events;
        }
    }

    /// <summary>
    /// A pair of connected pseudo terminals made by socat: a unit opens A, the program B.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process _socat;
        private readonly string _dir = Directory.CreateTempSubdirectory("galvelix-pty").FullName;

        public PtyPair()
        {
            this.A = Path.Combine(_dir, "a");
            this.B = Path.Combine(_dir, "b");
            _socat = Process.Start(new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", this.A, this.B)));
            for (var i = 0; i < 100 && !(File.Exists(this.A) && File.Exists(this.B)); ++i)
            {
                System.Threading.Thread.Sleep(50);
            }
        }

        public string A { get; private set; }
        public string B { get; private set; }

        public void Dispose()
        {
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }
}
