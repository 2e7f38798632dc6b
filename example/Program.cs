using System;
using System.Linq;
using System.Threading.Tasks;

namespace DriversTests.Example
{
    /// <summary>
    /// Runs the chosen driver test suites (all by default) against the simulated unit:
    /// dotnet run --project example -- [General Imaging Video VideoStreaming VideoRendering Audio AudioInputStreaming Ptz Network StateChanging]
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var unknown = args.Where(a => !SimulatedUnitSession.SuiteNames.Contains(a, StringComparer.OrdinalIgnoreCase)).ToList();
            if (unknown.Count > 0)
            {
                Console.Error.WriteLine($"Unknown suite(s): {string.Join(", ", unknown)}. Suites: {string.Join(" ", SimulatedUnitSession.SuiteNames)}");
                return 2;
            }

            // The driver opens the firmware file by the path the settings give, relative to the settings' folder.
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            using var session = new SimulatedUnitSession();
            foreach (var suiteName in args.Length > 0 ? args : SimulatedUnitSession.SuiteNames.ToArray())
            {
                foreach (var run in await session.RunSuiteAsync(suiteName))
                {
                    Console.WriteLine(run);
                    Console.WriteLine(run.Log);
                }
            }

            return 0;
        }
    }
}
