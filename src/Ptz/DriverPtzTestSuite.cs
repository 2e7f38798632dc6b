/*
 * Defines an abstract suite of driver-level PTZ motion tests for zoom in and out, pan left and
 * right, tilt up and down, and combined pan-tilt. SetupAsync reads three configured speeds and
 * sets a fixed wait time, and every test depends on that state. Each test builds a result already
 * marked Passed and passes it, with a lambda, to ForEachPtzTest. The lambda walks the speeds from
 * low to high and calls DoZoom or DoPanTilt once per speed, stopping at the first call that
 * returns false. Direction comes from a zoom keyword or from the sign of the pan and tilt values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using RTSPClientWrapper;


namespace DriversTests.Ptz
{
    [TestSuiteDescription(Path = "Driver.Ptz", Name = "Driver Ptz Suite", Order = 6)]
    public abstract partial class DriverPtzTestSuite : DriverTestSuite
    {
        #region test description constants

        /// <summary>
        /// These are const strings so they can be passed as the Description argument of
        /// TestDescription attributes, because attribute arguments must be compile-time constants.
        /// </summary>
        public const string TestDescription_DriverPtzDefaultValidation =
            @"

The test validate that no error is received.";

        public const string TestDescription_DriverPtzZoomIn = @"Send command to start zooming in, wait for 2 seconds, then send stop.

The test validate that no error is received.";


        public const string TestDescription_DriverPtzZoomOut = @"Send command to start zooming out, wait for 2 seconds, then send stop.

The test validate that no error is received.";


        public const string TestDescription_DriverPtzPanTiltTest = @" at configured low, medium and high speed for 2 seconds each

The test validate that no error is received.";

        public const string TestDescription_DriverPtzPanRight = @"Pan right at configured low, medium and high speed for 2 seconds each

The test validate that no error is received.";

        public const string TestDescription_DriverPtzPanLeft = @"Pan left at configured low, medium and high speed for 2 seconds each

The test validate that no error is received.";

        public const string TestDescription_DriverPtzTiltUp = @"Tilt up at configured low, medium and high speed for 2 seconds each

The test validate that no error is received.";

        public const string TestDescription_DriverPtzTiltDown = @"Tilt down at configured low, medium and high speed for 2 seconds each

The test validate that no error is received.";

        public const string TestDescription_DriverPtzPanTilt = @"Pan and tilt simultaneously at configured low, medium and high speed for 2 seconds each

The test validate that no error is received.";


        public const string TestDescription_DriverPtzGotoRelativeTest = @" to relative min, half-max and max value.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzGotoRelativePan = @"Pan to relative min, half-max and max value.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzGotoRelativeTilt = @"Tilt to relative min, half-max and max value.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzGotoRelativeZoom = @"Zoom to relative min, half-max and max value.

The test validate that no error is received.";


        public const string TestDescription_DriverPtzGotoAbsoluteTest = @" to absolute min, half-max and max value.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzGotoAbsolutePan = @"Pan to absolute min, half-max and max value.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzGotoAbsoluteTilt = @"Tilt to absolute min, half-max and max value.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzGotoAbsoluteZoom = @"Zoom to absolute min, half-max and max value.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzGetPosition = @"Retrieve unit ptz position.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzGotoHome = @"Send go to home command.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzGotoPresets = @"Go to all supported presets.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzSetPresets = @"Set all supported presets.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzClearPresets = @"Clear all supported presets.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzOpenIris = @"Send command to start opening iris, wait for 2 seconds, then stop.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzCloseIris = @"Send command to start closing iris, wait for 2 seconds, then stop.

The test validate that no error is received.";


        public const string TestDescription_DriverPtzFocusFar = @"Send command to start focusing far, wait for 2 seconds, then stop.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzFocusNear = @"Send command to start focusing near, wait for 2 seconds, then stop.

The test validate that no error is received.";

        public const string TestDescription_DriverPtzAutoFocusOn = @"Turn auto focus on

The test validate that no error is received.";

        public const string TestDescription_DriverPtzAutoFocusOff = @"Turn auto focus off

The test validate that no error is received.";

        public const string TestDescription_DriverPtzAutoIrisOn = @"Turn auto iris on

The test validate that no error is received.";

        public const string TestDescription_DriverPtzAutoIrisOff = @"Turn auto iris off

The test validate that no error is received.";

        public const string TestDescription_DriverPtzPerformance = @"Test unit performance to process 100 rapid consecutive commands and output elapsed time.

The test validate that no error is received.";

        #endregion test description constants

        /// <summary>
        /// Holds the low, medium and high speeds in that order, and each test iterates them in this
        /// order. The list is null until SetupAsync runs, so calling a test before setup would
        /// throw when the loop starts.
        /// </summary>
        private List<PtzSpeed> m_ptzSpeeds;
        /// <summary>
        /// Given in milliseconds and passed to every DoZoom and DoPanTilt call. It is set to 2000
        /// in SetupAsync, which matches the "2 seconds" in the description texts.
        /// </summary>
        private int m_operationWaitTime;
        private const string TestingMotor = "-Testing PTZ Motor: ";

        protected DriverPtzTestSuite(InitializationParameters initializationParameters,
            TestEngine engine)
            : base(initializationParameters, engine)
        {
        }

        public override async Task SetupAsync(CancellationToken cancellationToken)
        {
            // The base setup is awaited before the configuration is read, so anything the base
            // class prepares is already in place when these fields are filled.
            await base.SetupAsync(cancellationToken);

            // Each speed is an integer read from a configuration key under "Onvif.Ptz", paired
            // with a label used in log lines. The list order decides which speed is tried first
            // and which speeds are skipped when an earlier step stops the loop.
            m_ptzSpeeds = new List<PtzSpeed>
            {
                new PtzSpeed(m_engine.Config.GetInt("Onvif.Ptz.LowSpeed"), "Low speed"),
                new PtzSpeed(m_engine.Config.GetInt("Onvif.Ptz.MediumSpeed"), "Medium speed"),
                new PtzSpeed(m_engine.Config.GetInt("Onvif.Ptz.HighSpeed"), "High speed"),
            };

            m_operationWaitTime = 2000;
        }

        /// <summary>
        /// ZoomIn and PanTilt are the only tests here that carry an EDCPTestCaseId and the
        /// PtzCapsTestCoverage constraint. Tests whose RequiredCaps is Zoom use DoZoom, and tests
        /// whose RequiredCaps is PanTilt use DoPanTilt.
        /// </summary>
        [TestDescription(Name = "ZoomIn",
            Description = TestDescription_DriverPtzZoomIn,
            RequirementLevel = TestRequirementLevel.Mandatory,
            EDCPTestCaseId = 4,
            SatisfiedConstraints = new[] { TestCoverageGenerator.TestConstraintId.PtzCapsTestCoverage },
            RequiredUnitState = UnitStates.PowerOnWithOnline,
            Order = 1,
            RequiredCaps = PtzCaps.Zoom,
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> ZoomInTest(CancellationToken cancellationToken)
        {
            // The result starts as Passed, so it is returned as Passed unless its status is
            // changed while the steps run.
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.Passed };

            // ForEachPtzTest receives the result and the token. The lambda receives PTZ caps, a
            // token and a result, and it must return that result, which becomes this test's return
            // value.
            return await ForEachPtzTest(result, cancellationToken, async (ptzCaps, cancel, testResult) =>
            {
                foreach (var speed in m_ptzSpeeds)
                {
                    // Checking the lambda's own token before each speed means no new movement is
                    // started once cancellation is requested. A move already in progress is not
                    // interrupted by this check.
                    cancel.ThrowIfCancellationRequested();

                    // "tele" selects zooming in. A false return breaks the loop. For example, if
                    // the low-speed call returns false, the medium and high speeds are never sent,
                    // and the result is returned as it stands.
                    if (!await DoZoom("tele", speed, m_operationWaitTime, ptzCaps, testResult, cancel))
                        break;
                }

                return testResult;
            });
        }

        [TestDescription(Name = "ZoomOut",
            Description = TestDescription_DriverPtzZoomOut,
            RequirementLevel = TestRequirementLevel.Mandatory, RequiredUnitState = UnitStates.PowerOnWithOnline, Order = 2,
            RequiredCaps = PtzCaps.Zoom,
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> ZoomOutTest(CancellationToken cancellationToken)
        {
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.Passed };

            return await ForEachPtzTest(result, cancellationToken, async (ptzCaps, cancel, testResult) =>
            {
                foreach (var speed in m_ptzSpeeds)
                {
                    cancel.ThrowIfCancellationRequested();

                    // "wide" selects zooming out. Apart from that keyword and the attribute
                    // metadata, this test is identical to ZoomInTest, including breaking out of
                    // the loop at the first false return.
                    if (!await DoZoom("wide", speed, m_operationWaitTime, ptzCaps, testResult, cancel))
                        break;
                }

                return testResult;
            });
        }

        [TestDescription(Name = "PanRight",
            Description = TestDescription_DriverPtzPanRight,
            RequirementLevel = TestRequirementLevel.Mandatory, RequiredUnitState = UnitStates.PowerOnWithOnline, Order = 3,
            RequiredCaps = PtzCaps.PanTilt,
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> PanRightTest(CancellationToken cancellationToken)
        {
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.Passed };

            return await ForEachPtzTest(result, cancellationToken, async (ptzCaps, cancel, testResult) =>
            {
                foreach (var speed in m_ptzSpeeds)
                {
                    cancel.ThrowIfCancellationRequested();

                    // The log line prints the same signed value that is sent, which helps match
                    // log entries to commands.
                    Log($"Starting at speed: {speed.Name} : {speed.Speed}");

                    // A positive pan value with tilt "0" moves only the pan axis. The values are
                    // strings, formatted with the invariant culture so the text does not depend on
                    // the machine's regional number settings.
                    if (!await DoPanTilt(speed.Speed.ToString(CultureInfo.InvariantCulture), "0", m_operationWaitTime,
                        ptzCaps, testResult, cancel))
                        break;
                }

                return testResult;
            });
        }

        [TestDescription(Name = "PanLeft",
            Description = TestDescription_DriverPtzPanLeft,
            RequirementLevel = TestRequirementLevel.Mandatory, RequiredUnitState = UnitStates.PowerOnWithOnline, Order = 4,
            RequiredCaps = PtzCaps.PanTilt,
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> PanLeftTest(CancellationToken cancellationToken)
        {
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.Passed };

            return await ForEachPtzTest(result, cancellationToken, async (ptzCaps, cancel, testResult) =>
            {
                foreach (var speed in m_ptzSpeeds)
                {
                    cancel.ThrowIfCancellationRequested();

                    // The logged value is negated in the same way as the command below, so a
                    // configured speed of 50 is logged as -50.
                    Log($"Starting at speed: {speed.Name} : {speed.Speed * -1}");

                    // Negating the speed reverses the pan direction. Formatting with the invariant
                    // culture keeps the minus sign as "-" whatever the machine's regional settings
                    // are, so a speed of 50 is always sent as "-50".
                    if (
                        !await DoPanTilt((-1 * speed.Speed).ToString(CultureInfo.InvariantCulture), "0", m_operationWaitTime,
                            ptzCaps, testResult, cancel))
                        break;
                }

                return testResult;
            });
        }

        [TestDescription(Name = "TiltUp",
            Description = TestDescription_DriverPtzTiltUp,
            RequirementLevel = TestRequirementLevel.Mandatory,
            RequiredUnitState = UnitStates.PowerOnWithOnline, Order = 5,
            RequiredCaps = PtzCaps.PanTilt,
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> TiltUpTest(CancellationToken cancellationToken)
        {
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.Passed };

            return await ForEachPtzTest(result, cancellationToken, async (ptzCaps, cancel, testResult) =>
            {
                foreach (var speed in m_ptzSpeeds)
                {
                    cancel.ThrowIfCancellationRequested();

                    Log($"Starting at speed: {speed.Name} : {speed.Speed}");

                    // Pan is "0" and tilt is the positive speed, so only the tilt axis moves, in
                    // the direction opposite to TiltDownTest.
                    if (!await DoPanTilt("0", speed.Speed.ToString(CultureInfo.InvariantCulture), m_operationWaitTime,
                        ptzCaps, testResult, cancel))
                        break;
                }

                return testResult;
            });
        }

        [TestDescription(Name = "TiltDown",
            Description = TestDescription_DriverPtzTiltDown,
            RequirementLevel = TestRequirementLevel.Mandatory, RequiredUnitState = UnitStates.PowerOnWithOnline, Order = 6,
            RequiredCaps = PtzCaps.PanTilt,
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> TiltDownTest(CancellationToken cancellationToken)
        {
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.Passed };

            return await ForEachPtzTest(result, cancellationToken, async (ptzCaps, cancel, testResult) =>
            {
                foreach (var speed in m_ptzSpeeds)
                {
                    cancel.ThrowIfCancellationRequested();

                    Log($"Starting at speed: {speed.Name} : {speed.Speed * -1}");

                    // The tilt value is the negated speed and pan stays "0". As in PanLeftTest, a
                    // false return skips the remaining, faster speeds.
                    if (
                        !await DoPanTilt("0", (-1 * speed.Speed).ToString(CultureInfo.InvariantCulture), m_operationWaitTime, ptzCaps,
                            testResult, cancel))
                        break;
                }

                return testResult;
            });
        }

        [TestDescription(Name = "PanTilt",
            Description = TestDescription_DriverPtzPanTilt,
            RequirementLevel = TestRequirementLevel.Mandatory, RequiredUnitState = UnitStates.PowerOnWithOnline, EDCPTestCaseId = 2,
            SatisfiedConstraints = new[] { TestCoverageGenerator.TestConstraintId.PtzCapsTestCoverage }, Order = 7,
            RequiredCaps = PtzCaps.PanTilt,
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> PanTiltTest(CancellationToken cancellationToken)
        {
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.Passed };

            return await ForEachPtzTest(result, cancellationToken, async (ptzCaps, cancel, testResult) =>
            {
                foreach (var speed in m_ptzSpeeds)
                {
                    cancel.ThrowIfCancellationRequested();

                    // Only one value is logged because the same speed is used on both axes.
                    Log($"Starting at speed: {speed.Name} : {speed.Speed}");

                    // Sending the same positive value for pan and tilt drives both axes together.
                    // For example, a medium speed of 30 sends "30" and "30". Because no negative
                    // values are used, only one diagonal direction is exercised.
                    if (!await DoPanTilt(speed.Speed.ToString(CultureInfo.InvariantCulture),
                        speed.Speed.ToString(CultureInfo.InvariantCulture), m_operationWaitTime, ptzCaps,
                        testResult, cancel))
                        break;
                }

                return testResult;
            });
        }
    }
}
