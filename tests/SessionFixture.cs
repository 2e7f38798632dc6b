/*
 * Gives each test a fresh simulated unit session with shortened streaming, reboot and wait
 * timings. It runs one named test of a named suite through the engine, optionally with a custom
 * driver, and disposes the session afterwards.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DriversTests.Example;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using SimulatedUnit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriversTests.Tests
{
    /// <summary>
    /// Runs suites' tests through the engine against a fresh simulated unit, the way the example does.
    /// </summary>
    public abstract class SessionTests : IDisposable
    {
        protected SessionTests()
        {
            // The current directory is shared by the whole process; with test parallelization
            // disabled for the assembly, no other test changes it during a run.
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            Session = new SimulatedUnitSession(engine =>
            {
                engine.Config.Set("Streaming.Duration", "1000");
                engine.Config.Set("Network.RebootDuration", "500");
                engine.Config.Set("Network.WaitOnUnitTimeOut", "300");
            });
        }

        protected SimulatedUnitSession Session { get; }

        protected SimulatedCamera Camera => Session.Camera;

        protected Task<TestRun> Run(string suite, string test, SimulatedUnitDriver driver = null)
        {
            return Session.Engine.RunTestAsync(Session.CreateSuite(suite, driver), test, CancellationToken.None);
        }

        protected async Task<TestRun> AssertStatus(ResultStatus expected, string suite, string test, SimulatedUnitDriver driver = null)
        {
            var run = await Run(suite, test, driver);
            // The failure message carries the run and its full log, so a wrong status shows what
            // the engine did.
            Assert.True(run.Status == expected, $"{run} (expected {expected}){Environment.NewLine}{run.Log}");
            return run;
        }

        public void Dispose()
        {
            Session.Dispose();
        }
    }
}
