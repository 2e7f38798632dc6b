/*
 * Runs the Ptz suite's jobs and then checks the first simulated PTZ motor: its position, presets,
 * iris mode and preset tour. Most tests first put the motor in a known state, so the change a job
 * makes can be seen. The Ptz helper fixes the suite name for AssertStatus. CallingPtzSuite calls
 * the suite's public methods directly, wrapped in setup, a before-test step and teardown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DriversTests.Example;
using DriversTests.Ptz;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using SimulatedUnit;
using Xunit;

namespace DriversTests.Tests
{
    /// <summary>
    /// The PTZ suite's jobs against the simulated unit's motor.
    /// </summary>
    public class PtzSuiteTests : SessionTests
    {
        /// <summary>
        /// Read on each access, so it follows any array later assigned to PtzMotors.
        /// </summary>
        private PtzMotor Motor => Camera.PtzMotors[0];

        [Theory]
        [InlineData("ZoomIn", 0, 0, 1)]
        [InlineData("ZoomOut", 0, 0, -1)]
        [InlineData("PanRight", 1, 0, 0)]
        [InlineData("PanLeft", -1, 0, 0)]
        [InlineData("TiltUp", 0, 1, 0)]
        [InlineData("TiltDown", 0, -1, 0)]
        [InlineData("PanTilt", 1, 1, 0)]
        public async Task Continuous_move_passes_and_moves_the_motor_that_way(string test, int pan, int tilt, int zoom)
        {
            // Pan and tilt start at 0 and zoom at 50, so Math.Sign of each shows the direction
            // moved. For example, ZoomOut leaves the zoom below 50, which gives -1.
            Motor.Goto(0, 0, 50);
            var run = await Ptz(ResultStatus.Passed, test);
            Assert.Equal((pan, tilt, zoom), (Math.Sign(Motor.Pan), Math.Sign(Motor.Tilt), Math.Sign(Motor.Zoom - 50)));
            // -? accepts the negative speeds of the reverse moves. \b stops "20" from matching the
            // start of a longer number such as 200.
            foreach (var speed in new[] { "Low speed : -?20", "Medium speed : -?50", "High speed : -?100" })
                Assert.Matches(speed + @"\b", run.Log);
        }

        [Theory]
        [InlineData("GotoRelativeZoom", 10, 20, 100)]
        [InlineData("GotoAbsolutePan", 180, 20, 30)]
        [InlineData("GotoAbsoluteTilt", 10, 90, 30)]
        [InlineData("GotoAbsoluteZoom", 10, 20, 100)]
        [InlineData("GoMinTiltLimit", 10, 90, 30)]
        [InlineData("GetPosition", 10, 20, 30)]
        [InlineData("GoToHomePosition", 0, 0, 0)]
        public async Task Position_move_passes_and_leaves_the_motor_there(string test, double pan, double tilt, double zoom)
        {
            // Every row starts from 10, 20, 30. GetPosition must leave the motor there, and
            // GoToHomePosition must bring it to 0, 0, 0.
            Motor.Goto(10, 20, 30);
            await Ptz(ResultStatus.Passed, test);
            Assert.Equal((pan, tilt, zoom), (Motor.Pan, Motor.Tilt, Motor.Zoom));
        }

        // The last preset the jobs go through holds pan 10 and the motor is at pan -5; after the job: the motor's pan and
        // the pan that preset holds (null: empty).
        [Theory]
        [InlineData("GotoPreset", 10.0, 10.0)]
        [InlineData("GoPresets", 10.0, 10.0)]
        [InlineData("SetPreset", -5.0, -5.0)]
        [InlineData("ClearPreset", -5.0, null)]
        public async Task Preset_job_passes_and_applies_to_the_presets(string test, double pan, double? presetPan)
        {
            // The last preset index is MaxPreset - 1. It is stored at pan 10, and then the motor
            // moves away to pan -5.
            var lastPreset = Motor.MaxPreset - 1;
            Motor.Goto(10, 20, 30);
            Motor.SetPreset(lastPreset);
            Motor.Goto(-5, 0, 0);
            await Ptz(ResultStatus.Passed, test);
            Assert.Equal(pan, Motor.Pan);
            // The pan is read only after LoadPreset returns true, so it is the preset's pan. False
            // gives null. For example, SetPreset overwrites the preset at -5, so both values are
            // -5.
            Assert.Equal(presetPan, Motor.LoadPreset(lastPreset) ? Motor.Pan : null);
        }

        [Theory]
        [InlineData("SetAutoIrisOff", false)]
        [InlineData("SetAutoIrisOn", true)]
        public async Task Iris_job_passes_and_sets_the_iris(string test, bool automatic)
        {
            // The iris starts in the opposite mode, so the assertion proves the job changed it.
            Motor.IrisAuto = !automatic;
            await Ptz(ResultStatus.Passed, test);
            Assert.Equal(automatic, Motor.IrisAuto);
        }

        [Fact]
        public async Task StopPresetTour_passes_and_stops_the_tour()
        {
            // The tour must already be running before the job, or its stop would prove nothing.
            Assert.True(Motor.PresetTourRunning);
            var run = await Ptz(ResultStatus.Passed, "StopPresetTour");
            Assert.Contains("Info: OperatePresetTour Stop succeeded", run.Log);
            Assert.False(Motor.PresetTourRunning);
        }

        [Fact]
        public async Task PtzPerformance_passes()
        {
            var run = await Ptz(ResultStatus.Passed, "PtzPerformance");
            Assert.Contains("Elapsed time: ", run.Log);
        }

        // Public calls for a suite's subclass, without a test attribute: called after the suite's setup and before-test step.
        [Theory]
        [InlineData("Pan", 180, 20)]
        [InlineData("Tilt", 10, 90)]
        public async Task Motor_testing_call_passes_from_a_subclass(string axis, double pan, double tilt)
        {
            Motor.Goto(10, 20, 30);
            var suite = new CallingPtzSuite(Session);
            // The method group converts to the Func that CallAsync takes.
            var result = await suite.CallAsync(axis == "Pan" ? suite.Motor_TestingPan_Tests : suite.Motor_TestingTilt_Tests);
            Assert.Equal(ResultStatus.Passed, result.Status);
            Assert.Equal((pan, tilt), (Motor.Pan, Motor.Tilt));
        }

        [Fact]
        public async Task A_command_the_motor_refuses_fails_the_test()
        {
            Motor.ZoomMax = 20;     // the job goes to absolute zoom 0, 50 and 100
            var run = await Ptz(ResultStatus.Failed, "GotoAbsoluteZoom");
            Assert.Contains("Fail: GotoPanTiltZoomAbs: zoom 50 is out of range 0..20", run.Log);
            // Zoom 0 was applied before 50 was refused, so the motor stays at 0.
            Assert.Equal(0, Motor.Zoom);
        }

        [Theory]
        [InlineData("ZoomIn")]          // the command's flag is false (DoPtzCommand)
        [InlineData("GotoPreset")]      // no preset limits (ForEachPtzPresetTest)
        [InlineData("StopPresetTour")]  // PresetTourStopSupported false (the job's own check)
        public async Task A_motor_without_the_capability_gives_NotSupported(string test)
        {
            // Each row turns off only the capability it names and leaves the other two on.
            Motor.HasZoom = test != "ZoomIn";
            Motor.HasPresets = test != "GotoPreset";
            Motor.HasPresetTour = test != "StopPresetTour";
            var run = await Ptz(ResultStatus.NotSupported, test);
            Assert.Contains("NOT SUPPORTED: ", run.Log);
        }

        [Theory]
        [InlineData("GetPosition")]     // ForEachPtzTest
        [InlineData("GoMinTiltLimit")]
        [InlineData("StopPresetTour")]
        [InlineData("PtzPerformance")]
        public async Task An_empty_PTZ_list_gives_NotSupported(string test)
        {
            // With no motors, every job listed must stop at the empty-list check.
            Camera.PtzMotors = Array.Empty<PtzMotor>();
            var run = await Ptz(ResultStatus.NotSupported, test);
            Assert.Contains("NOT SUPPORTED: PTZ capabilities list is empty.", run.Log);
        }

        private async Task<TestRun> Ptz(ResultStatus expected, string test)
        {
            return await AssertStatus(expected, "Ptz", test);
        }

        /// <summary>
        /// A suite's subclass that calls the suite's public calls the way the engine runs a test.
        /// </summary>
        private sealed class CallingPtzSuite : PtzSuite
        {
            public CallingPtzSuite(SimulatedUnitSession session)
                : base(new InitializationParameters(session.Driver.DriverName, session.ConnectParams, session.Driver, null), session.Engine)
            {
            }

            /// <summary>
            /// Setup, the before-test step the engine runs for a test needing the capabilities, the call, teardown.
            /// </summary>
            public async Task<AbsTestResult> CallAsync(Func<CancellationToken, Task<AbsTestResult>> call)
            {
                await SetupAsync(CancellationToken.None);
                try
                {
                    // The name is only a label, and Online is the state the before-test step has
                    // to bring the unit to.
                    await BeforeTestAsync(new TestDescription { Name = "Motor testing", RequiredUnitState = UnitStates.Online }, CancellationToken.None);
                    return await call(CancellationToken.None);
                }
                finally
                {
                    // Teardown runs even when the call or the before-test step throws.
                    await TearDownAsync();
                }
            }
        }
    }
}
