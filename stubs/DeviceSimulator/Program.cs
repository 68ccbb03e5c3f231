// Stand-in for the hardware (Ixbelio units), for running and testing GalveLix without units:
// dotnet run --project stubs/DeviceSimulator -- [units file]
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DeviceSimulator
{
    internal static class Program
    {
        public static int Main(string[] args)
        {
            var file = args.Length > 0 ? args[0] : Simulation.ShippedUnitsFile;
            Simulation simulation;
            try
            {
                simulation = Simulation.Start(File.ReadAllText(file), (unit, e) =>
                    Console.Error.WriteLine("Not started: {0} ({1})", unit, e.Message));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0}: {1}", file, e.Message);
                return 1;
            }
            using (simulation)
            {
                foreach (var unit in simulation.Units)
                {
                    Console.WriteLine("{0} {1}", unit, unit.Mode);
                }
                Console.WriteLine("Running; Ctrl+C stops.");
                var stop = new ManualResetEventSlim();
                Action<PosixSignalContext> handler = (context) =>
                {
                    context.Cancel = true;
                    stop.Set();
                };
                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, handler))
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, handler))
                {
                    stop.Wait();
                }
            }
            return 0;
        }
    }
}
