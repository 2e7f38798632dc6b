/*
 * Runs four driver test cases (connecting, reading capabilities, sending a ping and sending
 * encoder commands) for a test engine that reads each method's TestDescription attribute. Each
 * case starts its result at Error, collects the driver reply in a fresh ResponseMsg, and calls an
 * inherited helper (Connect, GetCapabilities or SendCommand) that fills that message instead of
 * returning a value. A case passes only when the reply is OK and IsTraceOk also holds, and driver
 * traces are printed on every path. The encoder case reads the supported commands from the video
 * encoder capability list held in m_stateMachine.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using UnitSDK.CertificationTests.TestUtilities;
using TestCoverageGenerator;
using Genetec.UnitCertificationTool.ManagedOnlyUtils.EDCP;
using UnitDriverBase;

namespace DriversTests.General
{
    /// <summary>
    ///     Driver general test suite
    /// </summary>
    [TestSuiteDescription(
        Name = "Driver General Suite",
        Path = "Driver.General",
        EDCPTestSuiteIds = new[] { TestSuiteId.DriverGeneralTestSuiteID },
        Order = (int)FunctionalAreaOrder.CoreDriver
        )]
    public abstract class DriverGeneralTestSuite : DriverTestSuite
    {
        #region Constants

        // This is a constant because attribute arguments must be compile-time constants, and
        // ConnectTest's TestDescription uses it as its Description.
        public const string TestDescription_DriverGeneral_Connect =
            "Etablish connection with the unit and synchronize time. This operation is executed before every test " +
            "suite.";

        #endregion

        /// <summary>
        ///     Enum that defines the ordering of the tests
        /// </summary>
        protected enum TestOrder
        {
#pragma warning disable 1591
            /// <summary>
            /// These values are cast to int for each test's Order attribute: Undefined is 0,
            /// Connect 1, GetCapabilities 2, SendPingCommand 3 and SendEncoderCommands 4. Inserting
            /// a member shifts every value after it.
            /// </summary>
            Undefined,
            Connect,
            GetCapabilities,
            SendPingCommand,
            SendEncoderCommands,
#pragma warning restore 1591
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="initializationParameters">Initialization parameters passed to this test</param>
        /// <param name="engine">Reference to the Test Engine in use</param>
        protected DriverGeneralTestSuite(InitializationParameters initializationParameters, TestEngine engine)
            : base(initializationParameters, engine)
        {
        }

        #region Test case methods

        /// <summary>
        /// Test case method
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns></returns>
        [TestDescription(Name = "Connect",
            Description =
                TestDescription_DriverGeneral_Connect,
            RequirementLevel = TestRequirementLevel.Mandatory,
            RequiredUnitState = UnitStates.Online,
            Order = (int)TestOrder.Connect,
            RequiredCaps = "Always",
            ExtensionOrDriverBased = true
        )]
        public async Task<AbsTestResult> ConnectTest(CancellationToken cancellationToken)
        {
            // Starting at Error means that any path which does not explicitly set Pass reports
            // Error.
            var result = new TestResult(GetTestSuiteNameAttribute(),GetTestDescription()) { Status = ResultStatus.Error };
            var responseMsg = new ResponseMsg();

            // Connect reports its outcome by filling responseMsg, so the check below reads that
            // object rather than a return value.
            await Connect(responseMsg, cancellationToken);
            // An OK reply is not enough on its own; IsTraceOk must also succeed before the test
            // passes.
            if (responseMsg.IsOk() && IsTraceOk())
            {
                result.Status = ResultStatus.Pass;
                LogSuccess("Connected to unit successfully.");
            }
            else
            {
                PrintErrors(responseMsg);
                LogFailure("Could not connect to the unit.");
            }

            // Traces are printed after both the success and failure branches, so they are
            // available for diagnosing either outcome.
            PrintDriverTraces(cancellationToken);

            return result;
        }

        /// <summary>
        /// Test case method
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns></returns>
        [TestDescription(Name = "GetCapabilities",
            Description =
                "Retrieve driver capabilities from the unit and print them. These capabilities included network " +
                "settings, general unit info (firmware, DHCP...), supported events, IO pins, audio, PTZ, imaging, " +
                "playback. These capabilities are needed for most test cases",
            RequirementLevel = TestRequirementLevel.Mandatory,
            RequiredUnitState = UnitStates.Connected,
            Order = (int)TestOrder.GetCapabilities,
            EDCPTestCaseId = 1,
            SatisfiedConstraints = new[] { TestConstraintId.GetCapabilityResponseCheck, TestConstraintId.GetCapabilityPollingIntervalCheck },
            RequiredCaps = "Always",
            ExtensionOrDriverBased = true
        )]
        public async Task<AbsTestResult> GetCapabilitiesTest(CancellationToken cancellationToken)
        {
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.Error };
            var responseMsg = new ResponseMsg();

            await GetCapabilities(responseMsg, cancellationToken);
            if (responseMsg.IsOk() && IsTraceOk())
            {
                LogSuccess("The capabilities were successfully retrieved.");
                // Capabilities are printed only after a successful retrieval, so a failed call
                // never prints partial data.
                PrintCapabilities();
                result.Status = ResultStatus.Pass;
            }
            else
            {
                LogFailure("The capabilities were not successfully retrieved.");
                PrintErrors(responseMsg);
            }

            PrintDriverTraces(cancellationToken);

            return result;
        }

        [TestDescription(Name = "SendEncoderCommands",
            Description =
            "If encoder commands (such as IR lamp and wiper) are supported, send a command for all supported " +
            "encoder commands. This corresponds to Onvif SendAuxiliaryCommand.\r\n" +
            "**The response is not validated and must be verified manually in the wireshark trace.",
            RequirementLevel = TestRequirementLevel.OptionalNotImplemented,
            RequiredUnitState = UnitStates.Bound,
            Order = (int)TestOrder.SendEncoderCommands,
            RequiredCaps = "Video/EncoderCommands",
            ExtensionOrDriverBased = true
        )]
        public async Task<AbsTestResult> SendEncoderCommandsTest(CancellationToken cancellationToken)
        {
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.Error };
            var responseMsg = new ResponseMsg();

            // Aborted overwrites the initial Error. If no encoder-command capability is found, the
            // loop below never runs and the test finishes as Aborted.
            result.Status = ResultStatus.Aborted;

            var anyCommandFailed = false;
            // An empty array is the default so that the length check further down reports "not
            // supported" whenever the capability is missing or its value is empty.
            var supportedcommands = new string[0];
            // This takes the first encoder capability entry whose Params include
            // Video_EncoderCommands. The "== true" comparison turns a null Params into a non-match
            // instead of a null bool.
            var videoCaps = m_stateMachine.VideoEncoderCapsList
                .FirstOrDefault(t => t.Params?.Contains(ParameterType.Video_EncoderCommands) == true);

            // The null-conditional chain yields null when no matching capability entry or pair
            // exists.
            var encoderCommandpair = videoCaps?.Params?.FirstOrDefault(t => t.ParamEnum == ParameterType.Video_EncoderCommands);
            // The property pattern requires a non-null pair whose Value is not the empty string.
            if(encoderCommandpair is { Value: not "" })
            {
                // The value is a semicolon-separated list. For example, "A;B" yields two commands,
                // while "A;B;" yields three, the last one being empty.
                supportedcommands = encoderCommandpair.Value.Split(';');
                foreach (var encoderCommand in supportedcommands)
                {
                    // Each loop iteration builds a new Command carrying a single
                    // Command_EncoderCommand parameter.
                    var command = new Command { CommandType = CommandType.SendEncoderCommand };
                    command.Params.Add(new ParamValuePair(ParameterType.Command_EncoderCommand, encoderCommand));

                    // The same responseMsg instance is reused for every command in the loop.
                    await SendCommand(command, responseMsg, cancellationToken);
                    if (responseMsg.IsOk() && IsTraceOk())
                    {
                        LogSuccess($"Encoder command {encoderCommand} was sent successfully.");
                    }
                    else
                    {
                        LogFailure($"Encoder command {encoderCommand} was not sent successfully.");
                        anyCommandFailed = true;
                        PrintErrors(responseMsg);
                        // Resetting to OK before the next iteration keeps this failure from being
                        // read as the result of the following command, since responseMsg is
                        // shared.
                        responseMsg.ResetToOkStatus();
                    }
                }
                // One failure fails the whole test. For example, three commands with one failure
                // gives Error, and all three succeeding gives Pass.
                result.Status = anyCommandFailed ? ResultStatus.Error : ResultStatus.Pass;
            }

            // Reached with a zero length only when no usable capability value was found; in that
            // case the status set earlier stays Aborted.
            if (supportedcommands.Length == 0)
            {
                LogNotSupported("The unit does not report any encoder command supported.");
            }

            PrintDriverTraces(cancellationToken);

            return result;
        }

        /// <summary>
        /// Test case method
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns></returns>
        [TestDescription(Name = "SendPingCommand",
            Description = "Send ping to unit.",
            RequirementLevel = TestRequirementLevel.Mandatory,
            RequiredUnitState = UnitStates.Bound,
            Order = (int)TestOrder.SendPingCommand,
            RequiredCaps = "Always",
            ExtensionOrDriverBased = true
        )]
        public async Task<AbsTestResult> SendPingCommand(CancellationToken cancellationToken)
        {
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.Error };
            var responseMsg = new ResponseMsg();
            // A ping needs no parameters, so only the CommandType is set.
            var command = new Command { CommandType = CommandType.Ping };
            await SendCommand(command, responseMsg, cancellationToken);
            // As in the other cases, both an OK reply and IsTraceOk are needed to pass.
            if (responseMsg.IsOk() && IsTraceOk())
            {
                result.Status = ResultStatus.Pass;
                LogSuccess("Ping command was successfully sent. See traces for more information.");
            }
            else
            {
                PrintErrors(responseMsg);
                LogFailure("Ping command was not successfully sent. See traces for more information.");
            }

            // Traces are printed whether or not the ping succeeded.
            PrintDriverTraces(cancellationToken);

            return result;
        }

        #endregion
    }
}
