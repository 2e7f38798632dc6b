/*
 * Runs General suite jobs against the simulated camera through the SessionTests helpers, then
 * checks each run's status and the lines in its log. Camera, Session and AssertStatus come from
 * the base class. AssertStatus takes the expected status, the suite and test names and,
 * optionally, a driver to use instead of the session's. Two driver subclasses change one behaviour
 * each. FailTracingDriver adds a Fail trace after each command's normal answer.
 * DisposeTrackingDriver refuses to connect after Dispose until Init runs again, so running one
 * instance twice shows whether the second run initializes it again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitDrivers.Base.ComAdapters;
using Microsoft.Ccr.Core;
using SimulatedUnit;
using UnitDriverBase;
using Xunit;

namespace DriversTests.Tests
{
    public class GeneralSuiteTests : SessionTests
    {
        [Theory]
        [InlineData("Connect", "Connected to unit successfully.")]
        [InlineData("GetCapabilities", "Video_EncoderCommands: IRLamp;Wiper")]
        [InlineData("SendPingCommand", "Ping command was successfully sent.")]
        [InlineData("SendEncoderCommands", "Encoder command Wiper was sent successfully.")]
        public async Task General_job_passes(string test, string logged)
        {
            // Each row pairs a General job with one line its passing log must contain.
            var run = await AssertStatus(ResultStatus.Passed, "General", test);
            Assert.Contains(logged, run.Log);
        }

        [Fact]
        public async Task Connect_with_a_wrong_password_fails()
        {
            // The session's connect parameters are changed before the run, so the Connect job uses
            // the bad password and is expected to log a failed connection.
            Session.ConnectParams.Password = "wrong";
            var run = await AssertStatus(ResultStatus.Failed, "General", "Connect");
            Assert.Contains("Connection ... FAILED", run.Log);
        }

        [Fact]
        public async Task BeforeTest_fetches_the_capabilities_only_above_Connected()
        {
            // GetCapabilities needs only a connected unit, so its run must not apply the default
            // configuration, and the connect step must be logged before the capabilities fetch.
            var connectedOnly = await AssertStatus(ResultStatus.Passed, "General", "GetCapabilities");
            Assert.DoesNotContain("---ENTER SET DEFAULT CONFIGURATION---", connectedOnly.Log);
            Assert.True(connectedOnly.Log.IndexOf("---ENTER CONNECT---") < connectedOnly.Log.IndexOf("---ENTER GET CAPABILITIES---"));

            // SendPingCommand's run goes further: it fetches the capabilities and also applies the
            // default configuration before the job.
            var bound = await AssertStatus(ResultStatus.Passed, "General", "SendPingCommand");
            Assert.Contains("---ENTER GET CAPABILITIES---", bound.Log);
            Assert.Contains("SUCCESS: Applied the default configuration to the video stream", bound.Log);
        }

        [Fact]
        public async Task A_Fail_trace_fails_a_step_whose_response_is_ok()
        {
            // The driver fills in an ok response, yet the traced Fail still fails the step, and
            // the job logs its own not-sent line.
            var run = await AssertStatus(ResultStatus.Failed, "General", "SendPingCommand", new FailTracingDriver(Camera));
            Assert.Contains("Fail: traced failure", run.Log);
            Assert.Contains("Ping command was not successfully sent.", run.Log);
        }

        [Fact]
        public async Task A_second_suite_for_the_same_driver_initializes_it_again()
        {
            // The same instance serves both runs, so the second Connect passes only if Init is
            // called after the first run's Dispose; otherwise DoConnect throws.
            var driver = new DisposeTrackingDriver(Camera);
            await AssertStatus(ResultStatus.Passed, "General", "Connect", driver);
            await AssertStatus(ResultStatus.Passed, "General", "Connect", driver);
        }

        /// <summary>
        /// Refuses to connect once disposed, until initialized again.
        /// </summary>
        private class DisposeTrackingDriver : SimulatedUnitDriver
        {
            /// <summary>
            /// Set by Dispose and cleared by Init.
            /// </summary>
            private bool m_disposed;

            public DisposeTrackingDriver(SimulatedCamera camera) : base(camera, "DisposeTracking")
            {
            }

            public override void Init(IUnitDriverCallbacks callbacks, DispatcherQueue dispatcherQueue)
            {
                base.Init(callbacks, dispatcherQueue);
                // Cleared after the base Init, so a reused instance can connect again.
                m_disposed = false;
            }

            public override void Dispose()
            {
                m_disposed = true;
                base.Dispose();
            }

            protected override IEnumerator<ITask> DoConnect(Guid unitGuid, ConnectParams connectParams, ResponseMsg responseMsg)
            {
                if (m_disposed)
                {
                    // DoConnect has no yield, so this throws when DoConnect is called, not when
                    // its steps are enumerated.
                    throw new ObjectDisposedException(DriverName);
                }

                return base.DoConnect(unitGuid, connectParams, responseMsg);
            }
        }

        /// <summary>
        /// Answers every command as the unit does, then traces a failure.
        /// </summary>
        private class FailTracingDriver : SimulatedUnitDriver
        {
            public FailTracingDriver(SimulatedCamera camera) : base(camera, "FailTracing")
            {
            }

            protected override IEnumerator<ITask> DoSendCommand(Guid unitGuid, Command command, ResponseMsg responseMsg)
            {
                // The base iterator's steps are yielded one by one, so its tasks run in their own
                // order before the trace. Because this method uses yield, none of it runs until
                // the caller enumerates it.
                var steps = base.DoSendCommand(unitGuid, command, responseMsg);
                while (steps.MoveNext())
                {
                    yield return steps.Current;
                }

                // The trace is added only after the base steps have finished and the response has
                // been filled in.
                Trace(unitGuid, StatusCode.Fail, "traced failure");
            }
        }
    }
}
