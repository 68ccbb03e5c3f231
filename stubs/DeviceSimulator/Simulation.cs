// Stand-in for the hardware (Ixbelio units), for running and testing GalveLix without units: starts
// the units of a units file and stops them again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixbelio.DevicesAsync;

namespace DeviceSimulator
{
    /// <summary>
    /// Running units. Start brings up every unit of a units file (see units.txt); Dispose closes
    /// all their sockets and serial ports.
    /// </summary>
    public sealed class Simulation : IDisposable
    {
        private readonly List<IDisposable> links = new List<IDisposable>();

        private Simulation()
        {
        }

        public IReadOnlyList<SimUnit> Units { get; private set; }

        /// <summary>
        /// The units.txt shipped beside the assembly.
        /// </summary>
        public static string ShippedUnitsFile => Path.Combine(AppContext.BaseDirectory, "units.txt");

        /// <summary>
        /// Starts the units of a units file's text. A link that cannot open (address in use, no
        /// such serial device) throws, after closing the others; with linkFailed it is reported
        /// there instead and that unit is left out.
        /// </summary>
        public static Simulation Start(string unitsText, Action<SimUnit, Exception> linkFailed = null)
        {
            var simulation = new Simulation();
            var units = UnitsFile.Parse(unitsText).Select((s) => new SimUnit(s)).ToList();
            var udpLinks = new List<UdpLink>();
            try
            {
                foreach (var unit in units.ToList())
                {
                    try
                    {
                        var link = unit.Spec.EndPoint != null ? (IDisposable)new UdpLink(unit) : new SerialLink(unit);
                        simulation.links.Add(link);
                        if (link is UdpLink)
                        {
                            udpLinks.Add((UdpLink)link);
                        }
                    }
                    catch (Exception e) when (linkFailed != null)
                    {
                        linkFailed(unit, e);
                        units.Remove(unit);
                    }
                }
                if (udpLinks.Count > 0)
                {
                    simulation.links.Add(new Discovery(udpLinks, EthernetDeviceFinder.DiscoveryPort));
                }
            }
            catch
            {
                simulation.Dispose();
                throw;
            }
            simulation.Units = units;
            return simulation;
        }

        /// <summary>
        /// The unit with this serial number (item SN), or null.
        /// </summary>
        public SimUnit Find(string serialNumber) => this.Units.FirstOrDefault((u) => u.SerialNumber == serialNumber);

        public void Dispose()
        {
            this.links.ForEach((link) => link.Dispose());
            this.links.Clear();
        }
    }
}
