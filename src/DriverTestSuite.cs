using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DriversTests.Streaming;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Logging;
using Genetec.UnitDrivers.Base.ComAdapters;
using Genetec.UnitDrivers.Base.SvcAdapters;
using Microsoft.Ccr.Core;
using UnitDriverBase;
using UnitDriverCommon;

namespace DriversTests
{
    /// <summary>
    /// This class executes driver tests. The D/As will be able to use this class and the tests to ease their driver test
    /// development. This will ensure consistencies in tests from one driver to another and simplify the verification of a driver.
    /// This test suite is intended for certification and more comprehensive testing then the driver test application.
    /// </summary>
    /// <remarks>
    /// In order to use this test suite, those steps must be performed by the driver's developer:
    /// 1) Add an instance of the UnitDriverInstaller as well as an instance of the driver to test to the test suite
    /// (the instance of this class).
    /// 2) In the test constructor, add the UnitDriverInstaller to the list of suites.
    /// 3) In the test's setup method, initialize the driver to test.
    /// </remarks>
    public abstract class DriverTestSuite : CameraTestSuite
    {
        #region Nested type

        /// <summary>
        /// Defines the order in which the suites will run
        /// </summary>
        public enum TestSuiteOrder
        {
            /// <summary>
            /// Driver test will perform before Camera driver test
            /// </summary>
            DriverGeneral = 0,

            /// <summary>
            /// Driver test will perform before Camera driver test
            /// </summary>
            DriverImaging,

            /// <summary>
            /// Driver test will perform before Camera driver test
            /// </summary>
            DriverVideoStreaming,

            /// <summary>
            /// Driver test will perform before Camera driver test
            /// </summary>
            DriverVideoRendering,

            /// <summary>
            /// Driver test will perform before Camera driver test
            /// </summary>
            DriverAudioStreaming,

            /// <summary>
            /// Driver test will perform before Camera driver test
            /// </summary>
            DriverAudio,

            /// <summary>
            /// Driver test will perform before Camera driver test
            /// </summary>
            DriverPtz,

            /// <summary>
            /// Driver test will perform before Camera driver test
            /// </summary>
            DriverVideo,

            /// <summary>
            /// Driver test will perform before Camera driver test
            /// </summary>
            DriverRelay,

            /// <summary>
            /// Driver test will perform before Camera driver test
            /// </summary>
            DriverPlayback,

            /// <summary>
            /// Driver test will perform before Camera driver test
            /// </summary>
            DriverEvents,

            /// <summary>
            /// Driver test will perform before Camera driver test
            /// </summary>
            DriverNetwork,

            /// <summary>
            /// Driver test will perform before Camera driver test
            /// </summary>
            DriverStateChanging = 300
        }

        /// <summary>
        /// Delegate used when the unit driver sends an event
        /// </summary>
        /// <param name="receivedEvent">The received event</param>
        public delegate void EventFiredEventHandler(OnEvent receivedEvent);

        /// <summary>
        /// Callback sink handed to the driver. Most completions only write to the console; events
        /// are forwarded to EventFired, and keep-alive statuses feed the keep-alive timing.
        /// </summary>
        public class TestUnitDriverCallbacks : IUnitDriverCallbacks
        {
            /// <summary>
            /// Called when the UnitDriver sends an event
            /// </summary>
            public event EventFiredEventHandler EventFired;

            /// <summary>
            /// Complete the connection with the Device
            /// </summary>
            /// <param name="responseMsg">The structure to give the result back to the caller</param>
            public virtual void CompleteConnect(ResponseMsg responseMsg)
            {
                Console.WriteLine("CompleteConnect");
            }

            /// <summary>
            /// Complete the capabilities retrieving
            /// </summary>
            /// <param name="responseMsg">The structure to give the result back to the caller</param>
            public virtual void CompleteGetCapabilities(ResponseMsg responseMsg)
            {
                Console.WriteLine("CompleteGetCapabilities");
            }

            /// <summary>
            /// Complete the set configuration call
            /// </summary>
            /// <param name="responseMsg">The structure to give the result back to the caller</param>
            public virtual void CompleteSetConfig(ResponseMsg responseMsg)
            {
                Console.WriteLine("CompleteSetConfig");
            }

            /// <summary>
            /// Complete the sending back of command
            /// </summary>
            /// <param name="responseMsg">The structure to give the result back to the caller</param>
            public virtual void CompleteSendCommand(ResponseMsg responseMsg)
            {
                Console.WriteLine("CompleteSendCommand");
            }

            /// <summary>
            /// Complete the disconnection of the device
            /// </summary>
            /// <param name="responseMsg">The structure to give the result back to the caller</param>
            public virtual void CompleteDisconnect(ResponseMsg responseMsg)
            {
                Console.WriteLine("CompleteDisconnect");
            }

            /// <summary>
            /// Generic method to get the eventual returned errors
            /// </summary>
            /// <param name="unitGuid">The unit  GUID</param>
            /// <param name="responseParams">The error</param>
            public virtual void SendBackError(Guid unitGuid, ResponseParams responseParams)
            {
                Console.WriteLine("SendBackError");
            }

            /// <summary>
            /// Generic method to get the events from the unit
            /// </summary>
            /// <param name="unitGuid">The unit  GUID</param>
            /// <param name="eventParams">The event</param>
            public virtual void SendBackEvent(Guid unitGuid, OnEvent eventParams)
            {
                // Raised on the driver's calling thread; nothing happens when there are no
                // subscribers.
                EventFired?.Invoke(eventParams);
            }

            /// <summary>
            /// Generic method to get the eventual issues linked to an active command
            /// </summary>
            /// <param name="unitGuid">The unit  GUID</param>
            /// <param name="exception">The command related issue</param>
            public virtual void SendBackException(Guid unitGuid, UnitDriverException exception)
            {
                Console.WriteLine("SendBackException");
            }

            /// <summary>
            /// Generic method to get the result from a sent command
            /// </summary>
            /// <param name="responseMsg">The message received by the unit</param>
            public virtual void SendBackStatus(ResponseMsg responseMsg)
            {
                // ResponseParams is checked for null before its status code is read.
                if (responseMsg.ResponseParams != null
                    && responseMsg.ResponseParams.StatusCode == StatusCode.KeepAlive)
                {
                    OnKeepAliveReceived();
                }
            }

            /// <summary>
            /// Generic method to get the result from a sent command in non active call scenario
            /// </summary>
            /// <param name="unitGuid">Unit GUID</param>
            /// <param name="responseParams">The message received by the unit</param>
            public virtual void SendBackStatus(Guid unitGuid, ResponseParams responseParams)
            {
                if (responseParams.StatusCode == StatusCode.KeepAlive)
                {
                    OnKeepAliveReceived();
                }
            }

            /// <summary>
            /// Static because it updates the static keep-alive stopwatch. Example: keep-alives at 5
            /// s and 17 s after StartTimers give gaps of 5 and 12, so the max becomes 12.
            /// </summary>
            private static void OnKeepAliveReceived()
            {
                // The fractional part is kept: 12500 ms gives 12.5 seconds.
                double elapsedTime = TimeSpan.FromMilliseconds(m_keepTransactionAliveStopWatch.ElapsedMilliseconds).TotalSeconds;
                // Null means no keep-alive yet; -1 lets the first measured gap become the max.
                m_maxTimeBetweenKeepAlives = Math.Max(m_maxTimeBetweenKeepAlives ?? -1, elapsedTime);
                m_keepTransactionAliveStopWatch.Restart();
            }
        }

        #endregion

        #region Constants

        /// <summary>
        /// Timeout to obtain blocking behaviour from the driver (used for SetConfig, GetConfig, GetCaps, SendCommand)
        /// </summary>
        public const int DriverTimeOut = 60000;

        /// <summary>
        /// Seconds - By default a KeepAlive command is sent every 20 seconds. We want to be notified if we are taking more than those amount of seconds
        /// </summary>
        public const int KeepTransactionAliveWarningTime = 15;

        /// <summary>
        /// Seconds - By default a KeepAlive command is sent every 20 seconds. We want to be notified if we are close to their timeout.
        /// If the timeout expires, we suppose that your device doesn't send KeepAlive message or the module doesn't support the feature.
        /// </summary>
        public const int KeepTransactionAliveErrorTime = 60;

        #endregion

        #region Protected Fields

        /// <summary>
        /// Debug trace listener which link the streams from the driver to the test suite log.
        /// </summary>
        protected DebugTraceListener m_debugTraceListener;

        /// <summary>
        /// Driver traces are parsed and stored.
        /// </summary>
        protected Dictionary<string, ConcurrentQueue<string>> m_driverTraces;

        /// <summary>
        /// The name of the currently executing test
        /// </summary>
        protected string m_currentTest;

        /// <summary>
        /// Per suite instance. It stays false after a failed attempt, so the default configuration
        /// is retried before each later test that needs more than Connected.
        /// </summary>
        private bool m_defaultConfigHasBeenSet;

        /// <summary>
        /// The state machine previously shared by all driver instances
        /// </summary>
        protected static MockStateMachine m_stateMachine;

        /// <summary>
        /// Delegate used when the GetCapabilities command is in progress
        /// </summary>
        /// <param name="progress">The progress of the command</param>
        public delegate void ProgressDelegate(double progress);

        /// <summary>
        /// Holds the parameters necessary to initialize a driver. Used by the constructor.
        /// </summary>
        protected readonly InitializationParameters InitializationParameters;

        /// <summary>
        /// Helps to deal with port related tests.
        /// </summary>
        protected PortProvider m_portProvider;

        /// <summary>
        /// Helps to deal with multicast address related tests.
        /// </summary>
        protected MulticastAddressProvider m_multicastAddressProvider;

        /// <summary>
        /// Stopwatch that keeps track of the elapsed time of the last command execution. Used when KeepTransactionAlive is supported by the device.
        /// </summary>
        protected static Stopwatch m_elapsedTimeStopWatch;

        /// <summary>
        /// Stopwatch that keeps track of the elapsed time between two keep transaction alive commands. Used when KeepTransactionAlive is supported by the device.
        /// </summary>
        protected static Stopwatch m_keepTransactionAliveStopWatch;

        /// <summary>
        /// Returns true if the elapsed time between two consecutive keeptransactionalive commands is greater or equal <see cref="KeepTransactionAliveErrorTime"/> seconds. Returns false otherwise.
        /// </summary>
        protected static bool m_keepTransactionAliveError;

        /// <summary>
        /// Timeout which will forward a negative test result to the user.
        /// </summary>
        private readonly int m_transactionTimeout;

        /// <summary>
        /// Callbacks given to the driver under test.
        /// </summary>
        protected TestUnitDriverCallbacks UnitDriverCallbacks { get; set; }

        #endregion

        #region C'tor

        /// <summary>
        /// The transaction timeout is read once here and used for every driver call made through
        /// EvaluateTask.
        /// </summary>
        protected DriverTestSuite(InitializationParameters initializationParameters, TestEngine engine) : base(engine)
        {
            InitializationParameters = initializationParameters;

            // Port provider
            StreamingHelpers.InitPortAndMulticastAddressProviders(m_engine.Config, ref m_multicastAddressProvider, ref m_portProvider);
            m_transactionTimeout = m_engine.Config.GetInt("General.TransactionTimeout");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// This methods executes once before all tests (in the test suite) have completed. 
        /// It is used to instantiate the connection, obtain the GUID, set the configuration and to start data polling if necessary.
        /// </summary>
        public override async Task SetupAsync(CancellationToken cancellationToken)
        {
            // Very important to make this method asynchronous - otherwise, the dispatcher will continue to perform the tests even if the initialization fails.
            await Task.Yield();

            // The state machine is static and shared by all suite instances, so a suite for the
            // same driver reuses the connection state left by the previous one.
            if (m_stateMachine == null)
            {
                m_stateMachine = MockStateMachine.Instance;
            }

            // If the driver name from the mock state machine is different than the
            // current driver name being tested, assume we are testing a different driver
            // Empty state machine to avoid invalid UnitStates exception
            if (m_stateMachine.Driver != null && m_stateMachine.TestDriverName != InitializationParameters.DriverName)
            {
                m_stateMachine.State = UnitStates.None;
                m_stateMachine.Dispose();
            }

            // State machine was disposed if necessary, reinitialize callbacks if needed
            if (m_stateMachine.DriverCallbacks == null)
            {
                // New callbacks are created only when the state machine holds none, for example
                // after the Dispose above.
                UnitDriverCallbacks = new TestUnitDriverCallbacks();
            }

            if (m_stateMachine.Driver == null)
            {
                // This call is necessary to initialize the driver
                m_stateMachine.Initialize(InitializationParameters.UnitDriver, UnitDriverCallbacks, m_engine, InitializationParameters.DriverName);
            }

            // The suite always uses the callbacks held by the state machine. The as cast yields
            // null if that object is of another type.
            UnitDriverCallbacks = m_stateMachine.DriverCallbacks as TestUnitDriverCallbacks;

            // Recreated on each setup. Per-test queues are added in BeforeTestAsync, so methods
            // indexing m_driverTraces[m_currentTest] throw KeyNotFoundException before the first
            // test starts.
            m_driverTraces = new Dictionary<string, ConcurrentQueue<string>>();
            m_debugTraceListener = new DebugTraceListener();
            m_debugTraceListener.OnDebugTrace += OnDebugTrace;
            // Subscription is keyed by driver name; TearDownAsync unsubscribes with the same name.
            DebugTrace.SubscribeListener(m_debugTraceListener, m_stateMachine.Driver.DriverName);

            // The static stopwatches are replaced on each setup, and the static keep-alive
            // callback uses them.
            m_elapsedTimeStopWatch = new Stopwatch();
            m_keepTransactionAliveStopWatch = new Stopwatch();

            OnTestSuiteEvent(this, new TestSuiteEventInfo(TestSuiteEventType.GeneralInformation, $"{InitializationParameters.DriverName} driver test suite - setup complete. [SUCCESS]"));
        }

        /// <summary>
        /// This methods executes once after all tests (in the test suite) have completed. It is used to drop the connection
        /// and detach all the events.
        /// </summary>
        public override async Task TearDownAsync()
        {
            // Disconnect calls into the driver, so it must run before the driver is disposed. It
            // also uses m_currentTest, so at least one test must have started.
            await Disconnect(new ResponseMsg());

            InitializationParameters.UnitDriver.Dispose();

            DebugTrace.UnsubscribeListener(m_stateMachine.Driver.DriverName);
            m_debugTraceListener.OnDebugTrace -= OnDebugTrace;
            m_stateMachine.Dispose();
        }

        #endregion

        protected override async Task BeforeTestAsync(TestDescription testDescription, CancellationToken cancellationToken)
        {
            // The capture covers only the reconnect, capabilities and default-config steps; it is
            // stopped before the test itself runs.
            await StartNetworkCaptureAsync("host <ip>", testDescription.Name + "_BeforeTest", cancellationToken);
            m_engine.SetProgress(testDescription.Name + " > BeforeTest > Disconnect", 0);
            var requiredUnitState = testDescription.RequiredUnitState;

            m_currentTest = testDescription.Name;
            // A test run again under the same name replaces its earlier traces.
            m_driverTraces[m_currentTest] = new ConcurrentQueue<string>();
            m_engine.SetProgress(testDescription.Name + " > BeforeTest > Disconnect", 25);
            // Reset the connection if required.
            if (((requiredUnitState == UnitStates.Disconnected && m_stateMachine.State > UnitStates.Disconnected)
                || (requiredUnitState == UnitStates.Connected && m_stateMachine.State > UnitStates.Connected))) 
            {
                await Disconnect(new ResponseMsg());
                // Disconnect leaves the state at None; this records Disconnected instead.
                m_stateMachine.State = UnitStates.Disconnected;
            }

            m_engine.SetProgress(testDescription.Name + " > BeforeTest > Connect", 50);

            // Connect the driver if required.
            if (requiredUnitState > UnitStates.Disconnected && m_stateMachine.State <= UnitStates.Disconnected)
            {
                await Connect(new ResponseMsg(), cancellationToken);
            }
            m_engine.SetProgress(testDescription.Name + " > BeforeTest > GetCapabilities", 75);
            // Get the capabilities if required.
            if (requiredUnitState > UnitStates.Connected && m_stateMachine.State <= UnitStates.Connected)
            {
                await GetCapabilities(new ResponseMsg(), cancellationToken);
            }
            // Only tests needing more than Connected trigger the default configuration, and only
            // until it succeeds once.
            if (!m_defaultConfigHasBeenSet && requiredUnitState > UnitStates.Connected)
            {
                m_defaultConfigHasBeenSet = await SetDefaultConfiguration(cancellationToken);
            }
            m_engine.SetProgress(testDescription.Name + " > BeforeTest", 80);
            await StopNetworkCaptureAsync(cancellationToken, null);
            await base.BeforeTestAsync(testDescription, cancellationToken);
            m_engine.ProgressPercentage = 100;
        }

        /// <summary>
        /// Returns false when there are no unit caps or any video stream could not be configured.
        /// Its traces go into the current test's queue.
        /// </summary>
        protected async Task<bool> SetDefaultConfiguration(CancellationToken cancellationToken)
        {
            m_driverTraces[m_currentTest].Enqueue("---ENTER SET DEFAULT CONFIGURATION---");
            var result = true;
            if (m_stateMachine.UnitCaps == null)
            {
                result = false;
                m_driverTraces[m_currentTest].Enqueue("FAILURE: SetVideoEncoderConfiguration > Unit caps are empty");
            }
            else
            {
                // Only video encoder streams make up the default configuration.
                result &= await SetDefaultVideoEncoderConfiguration(cancellationToken);
            }
            if (!result)
            {
                m_driverTraces[m_currentTest].Enqueue("FAILURE: Could not set the default unit configuration.");
            }
            m_driverTraces[m_currentTest].Enqueue("---END SET DEFAULT CONFIGURATION---");
            return result;
        }

        /// <summary>
        /// Streams are the VideoInput sub-entities of every VideoEncoder. A stream without
        /// VideoInput_IsSource is included; one that has it is included only if it parses as true.
        /// All stops at the first failure, so later streams are left untouched, and it returns true
        /// when there are no streams.
        /// </summary>
        private async Task<bool> SetDefaultVideoEncoderConfiguration(CancellationToken cancellationToken)
        {
            await Task.Yield();

            // Each ApplyVideoSettings call is awaited through .Result, so streams are configured
            // one at a time.
            return m_stateMachine.UnitCaps
                .GetSubEntityCapsList(EntityType.VideoEncoder)
                .SelectMany(videoEncoderEntity => 
                    videoEncoderEntity
                        .GetSubEntityCapsList(EntityType.VideoInput)
                        .Where(s => !s.Params.TryGetValue(ParameterType.VideoInput_IsSource, out var value) || value.TryGetBoolValue(out bool isSource) && isSource))
                .All(videoStreamEntity => ApplyVideoSettings(videoStreamEntity.Guid, videoStreamEntity, cancellationToken).Result);
        }

        /// <summary>
        /// Resends the resolution the caps already report, which makes the unit's stream state
        /// explicit. No resolution means false, without any driver call.
        /// </summary>
        protected async Task<bool> ApplyVideoSettings(Guid entityGuid, EntityCaps videoStreamEntity, CancellationToken cancellationToken)
        {
            var setConfigParams = new SetConfigParams
            {
                EntityGuid = entityGuid
            };

            var resolution = videoStreamEntity.Params.GetPairOfType(ParameterType.VideoInput_Stream_Resolution);
            if (resolution == null)
            {
                m_driverTraces[m_currentTest].Enqueue("FAILURE: ParameterType.VideoInput_Stream_Resolution is empty in the video stream " + videoStreamEntity.Name);
                return false;
            }

            setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_Resolution, resolution.Value));
            
            if(await DoSetConfig(setConfigParams, cancellationToken) != ResultStatus.Success)
            {
                m_driverTraces[m_currentTest].Enqueue("FAILURE: Could not apply the default configuration to the video stream " + videoStreamEntity.Name);
                return false;
            }
            m_driverTraces[m_currentTest].Enqueue($"SUCCESS: Applied the default configuration to the video stream {videoStreamEntity.Name}. Resolution = {resolution.Value}");
            return true;
        }

        /// <summary>
        /// Returns true when the caps are unusable, after logging which part is null.
        /// </summary>
        protected bool UnitCapsParamsAreInvalid()
        {
            if (m_stateMachine.UnitCaps == null)
            {
                LogFailure("Unit capabilities are null");
                return true;
            }

            if (m_stateMachine.UnitCaps.Params == null)
            {
                LogFailure("Unit capabilities parameters are null");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the device we are running the tests on's IPv4 address.
        /// </summary>
        /// <returns>Machine's IPv4 address.</returns>
        public static string GetLocalMachineIPAddress()
        {
            // Takes the first non-loopback IPv4 address in resolver order. First throws
            // InvalidOperationException when the host has none.
            var ipv4 = Dns.GetHostEntry(Dns.GetHostName())
                .AddressList
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                .Select(address => address.ToString())
                .First();
            return ipv4;
        }

        /// <summary>
        /// Connect to the unit (SVF feature)
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to use in SyncAndAsync method</param>
        /// <param name="responseMsg">The response message for getting the result</param>
        protected virtual async Task Connect(ResponseMsg responseMsg, CancellationToken cancellationToken)
        {
            m_driverTraces[m_currentTest].Enqueue("---ENTER CONNECT---");
            // Overwritten on every connect, so the address always matches the current machine.
            InitializationParameters.ConnectParams.ArchiverIPv4 = GetLocalMachineIPAddress();
            InitializationParameters.ConnectParams.FirstAddFeatureSet = string.Empty;

            // The unit guid is unknown before connecting; the driver returns it in responseMsg.
            var connectTask = new SafeIterativeTask(() => m_stateMachine.Driver.Connect(Guid.Empty, InitializationParameters.ConnectParams, responseMsg));
            bool evaluationResult = EvaluateTask(connectTask, cancellationToken);
            // Both the driver response and the CCR task must succeed. The unit guid is saved only
            // on success.
            if (responseMsg.IsOk() && evaluationResult)
            {
                m_stateMachine.UnitGuid = responseMsg.UnitGuid;
                m_stateMachine.State = UnitStates.Connected;
                m_driverTraces[m_currentTest].Enqueue("Connection ... OK");
            }
            else
            {
                m_driverTraces[m_currentTest].Enqueue("Connection ... FAILED");
                PrintErrors(responseMsg);
                // Only an explicit Fail status triggers a disconnect; the state ends at None
                // either way.
                if (responseMsg.ResponseParams.StatusCode == StatusCode.Fail)
                {
                    await Disconnect(new ResponseMsg());
                }
                m_stateMachine.State = UnitStates.None;
            }

            m_driverTraces[m_currentTest].Enqueue($"---END CONNECT---{Environment.NewLine}");
        }

        /// <summary>
        /// Get the capabilities from the unit
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to use in SyncAndAsync method</param>
        /// <param name="responseMsg">The response message for getting the result: Capabilities object</param>
        protected async Task GetCapabilities(ResponseMsg responseMsg, CancellationToken cancellationToken)
        {
            m_driverTraces[m_currentTest].Enqueue("---ENTER GET CAPABILITIES---");

            // Preset so the driver fills this type. The casts below depend on it.
            responseMsg.ResponseParams = new OnGetCapabilitiesParams();

            var capabilitiesTask = new SafeIterativeTask(() => m_stateMachine.Driver.GetCapabilities(m_stateMachine.UnitGuid, responseMsg));
            bool evaluationResult = EvaluateTask(capabilitiesTask, cancellationToken);

            if (responseMsg.IsOk() && ((OnGetCapabilitiesParams)responseMsg.ResponseParams).UnitCaps != null && evaluationResult)
            {
                m_driverTraces[m_currentTest].Enqueue("Getting capabilities... OK");
                m_stateMachine.State = UnitStates.CapabilitiesRetrieved;
                m_stateMachine.UnitCaps = ((OnGetCapabilitiesParams)responseMsg.ResponseParams).UnitCaps;
            }
            else
            {
                m_driverTraces[m_currentTest].Enqueue("Getting capabilities... FAILED");
                if (responseMsg.ResponseParams.StatusCode == StatusCode.Fail)
                {
                    await Disconnect(new ResponseMsg());
                }
                PrintErrors(responseMsg);
            }

            m_driverTraces[m_currentTest].Enqueue($"---END GET CAPABILITIES---{Environment.NewLine}");
            // Left empty when the state machine or its caps are null.
            var firmwareVersion = "";
            m_stateMachine?.UnitCaps?.Params.TryGetValue(ParameterType.General_FirmwareVersion, out firmwareVersion);
            CameraFirmwareVersion = firmwareVersion;
        }

        /// <summary>
        /// Set the configuration of the unit
        /// </summary>
        /// <param name="setConfigParams">The parameters used for the configuration</param>
        /// <param name="cancellationToken">The cancellation token to use in SyncAndAsync method</param>
        /// <param name="responseMsg">The response message for getting the result</param>
        protected async Task SetConfig(SetConfigParams setConfigParams, ResponseMsg responseMsg, CancellationToken cancellationToken)
        {
            m_driverTraces[m_currentTest].Enqueue($"---ENTER SET CONFIG---");

            // Uses the unit guid stored by the last successful connect.
            var setConfigTask = new SafeIterativeTask(() => m_stateMachine.Driver.SetConfig(m_stateMachine.UnitGuid, setConfigParams, responseMsg));
            
            bool evaluationResult = EvaluateTask(setConfigTask, cancellationToken);
            
            // IsTraceOk covers every trace queued so far in this test. One earlier Fail trace
            // makes every later SetConfig in the same test report failure.
            if (responseMsg.IsOk() && IsTraceOk() && evaluationResult)
            {
                m_driverTraces[m_currentTest].Enqueue($"Setting configs... OK");
            }
            else
            {
                m_driverTraces[m_currentTest].Enqueue($"Setting configs... FAILED{Environment.NewLine}");
                PrintErrors(responseMsg);
                if (responseMsg.ResponseParams.StatusCode == StatusCode.Fail)
                {
                    await Disconnect(new ResponseMsg());
                }
            }
            m_driverTraces[m_currentTest].Enqueue($"---END SET CONFIG---{Environment.NewLine}");
        }

        public static readonly string EnterSendCommandTraceMessage = "---ENTER SEND COMMAND---";

        public static readonly string EndSendCommandTraceMessage = $"---END SEND COMMAND---{Environment.NewLine}";

        /// <summary>
        /// Send a general command to the unit
        /// </summary>
        /// <param name="cmd">The command to send</param>
        /// <param name="cancellationToken">The cancellation token to use in SyncAndAsync method</param>
        /// <param name="responseMsg">The response message for getting the result</param>
        protected async Task SendCommand(Command cmd, ResponseMsg responseMsg, CancellationToken cancellationToken)
        {
            m_driverTraces[m_currentTest].Enqueue(EnterSendCommandTraceMessage);
            // Preset so GetStreamUri can cast the response to OnCommand.
            responseMsg.ResponseParams = new OnCommand();

            var sendCommandTask = new SafeIterativeTask(() => m_stateMachine.Driver.SendCommand(m_stateMachine.UnitGuid, cmd, responseMsg));

            bool evaluationResult = EvaluateTask(sendCommandTask, cancellationToken);

            if (responseMsg.IsOk() && IsTraceOk() && evaluationResult)
            {
                m_driverTraces[m_currentTest].Enqueue($"Sending command... OK");
            }
            else
            {
                m_driverTraces[m_currentTest].Enqueue($"Sending command... FAILED{Environment.NewLine}");
                PrintErrors(responseMsg);
                if (responseMsg.ResponseParams.StatusCode == StatusCode.Fail)
                {
                    await Disconnect(new ResponseMsg());
                }
            }
            m_driverTraces[m_currentTest].Enqueue(EndSendCommandTraceMessage);
        }

        /// <summary>
        /// Send a firmware upgrade command to the unit
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to use in SyncAndAsync method</param>
        /// <param name="responseMsg">The response message for getting the result</param>
        /// <returns>True if the firmware was uploaded to the unit, false otherwise.</returns>
        protected async Task<bool> FirmwareUpgrade(ResponseMsg responseMsg, CancellationToken cancellationToken)
        {
            // True only when the driver reported the file as both uploaded and supported.
            m_driverTraces[m_currentTest].Enqueue("---ENTER FIRMWARE UPGRADE---");
            responseMsg.ResponseParams = new OnFirmwareUpgrade();

            var firmwareUpgradeParams = new FirmwareUpgradeParams
            {
                IPv4 = InitializationParameters.ConnectParams.IPv4,
                ControlPort = InitializationParameters.ConnectParams.ControlPort,
                FirmwarePath = m_engine.Config.GetString("FirmwareUpgrade.FilePath"),
                Password = InitializationParameters.ConnectParams.Password,
                UserName = InitializationParameters.ConnectParams.UserName
            };

            var firmwareUploaded = false;
            var isFileSupported = false;

            // Set only by the FirmwareUpgradeEnd event.
            var firmwareUpgradeEnded = new ManualResetEventSlim(false);

            // Runs on the driver's callback thread and writes the captured flags read after the
            // wait. The else-if chain means an event carrying FileUploaded skips the progress and
            // end checks.
            EventFiredEventHandler onEventFired = (OnEvent receivedEvent) =>
            {
                if (receivedEvent.Params.TryGetValue(ParameterType.General_FileUploaded, out var param))
                {
                    // An unparseable value leaves firmwareUploaded false.
                    if (bool.TryParse(param.Value, out firmwareUploaded))
                    {
                        var fileUploadMessage = firmwareUploaded ? "Firmware file uploaded." : "Firmware file upload failed.";
                        m_driverTraces[m_currentTest].Enqueue($"{(firmwareUploaded ? "SUCCESS" : "FAILURE")}: {fileUploadMessage}");
                    }
                    else
                    {
                        m_driverTraces[m_currentTest].Enqueue($"FAILURE: Internal failure.");
                    }

                    // Support is read only from the same event as FileUploaded. If it is absent,
                    // isFileSupported stays false.
                    if (receivedEvent.Params.TryGetValue(ParameterType.General_FileSupported, out param))
                    {
                        bool.TryParse(param.Value, out isFileSupported);
                        if (!isFileSupported)
                        {
                            m_driverTraces[m_currentTest].Enqueue($"FAILURE: Firmware file at {firmwareUpgradeParams.FirmwarePath} not supported by unit. To test with a valid file, please modify configurable parameter \"FirmwareUpgrade.FilePath\"");
                        }
                        else
                        {
                            m_driverTraces[m_currentTest].Enqueue("SUCCESS: Firmware supported.");
                        }
                        return;
                    }
                }
                else if (receivedEvent.Params.TryGetValue(ParameterType.General_FileUploadPercentage, out param))
                {
                    // Parsed culture-invariant and truncated: "42.9" shows as 42.
                    if (double.TryParse(param.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double percentage))
                    {
                        m_engine.SetProgress($"Firmware file is being uploaded... please wait", (int)percentage);
                    }
                }
                else if (receivedEvent.Params.TryGetValue(ParameterType.General_FirmwareUpgradePercentage, out param))
                {
                    if (double.TryParse(param.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double percentage))
                    {
                        m_engine.SetProgress($"Starting firmware upgrade...", (int)percentage);
                    }
                }
                else if (receivedEvent.Params.TryGetValue(ParameterType.General_FirmwareUpgradeEnd, out param))
                {
                    firmwareUpgradeEnded.Set();
                }
            };

            try
            {
                // Subscribed before the call starts so no early event is missed; the finally block
                // always unsubscribes, even on cancellation.
                UnitDriverCallbacks.EventFired += onEventFired;
                var firmwareUpgradeTask = new SafeIterativeTask(() => m_stateMachine.Driver.FirmwareUpgrade(firmwareUpgradeParams, responseMsg));
                bool evaluationResult = EvaluateTask(firmwareUpgradeTask, cancellationToken);

                if (responseMsg.IsOk())
                {
                    // No timeout: this blocks until the end event or cancellation. Cancellation
                    // does not throw here; execution falls through to the checks.
                    WaitHandle.WaitAny(new[]
                    {
                        cancellationToken.WaitHandle,
                        firmwareUpgradeEnded.WaitHandle
                    });
                }
                else
                {
                    m_driverTraces[m_currentTest].Enqueue($"FAILURE: {responseMsg.ResponseParams.StatusDetails}");
                }

                if (responseMsg.IsOk() && IsTraceOk() && evaluationResult && firmwareUploaded && isFileSupported)
                {
                    m_driverTraces[m_currentTest].Enqueue("Firmware upgrade test... OK");
                }
                else
                {
                    m_driverTraces[m_currentTest].Enqueue("Firmware upgrade test... FAILED");
                    PrintErrors(responseMsg);
                    if (responseMsg.ResponseParams.StatusCode == StatusCode.Fail)
                    {
                        await Disconnect(new ResponseMsg());
                    }
                }
            }
            finally
            {
                UnitDriverCallbacks.EventFired -= onEventFired;
            }

            m_driverTraces[m_currentTest].Enqueue($"---END FIRMWARE UPGRADE---{Environment.NewLine}");
            // The return value ignores the driver response and the trace status.
            return firmwareUploaded && isFileSupported;
        }

        /// <summary>
        /// Disconnect from the unit (explicit SVF connection release)
        /// </summary>
        /// <param name="responseMsg">The response message for getting the result</param>
        protected async Task Disconnect(ResponseMsg responseMsg)
        {
            await Task.Yield();

            m_driverTraces[m_currentTest].Enqueue("---ENTER DISCONNECT---");

            // We make sure that the unit guid is set to the same one that this unit was connected with
            // so that the driver can release the connection and clean handlers properly.
            var disconnectTask = new SafeIterativeTask(() => m_stateMachine.Driver.Disconnect(m_stateMachine.UnitGuid, responseMsg));
            // No token is passed, so disconnect runs to completion even when the test was
            // cancelled.
            bool evaluationResult = EvaluateTask(disconnectTask, null);
            // We want to ensure that the unitGuid is the same. If not the test will break since the responses will be invalid.
            m_stateMachine.UnitGuid = responseMsg.UnitGuid;
            // Capabilities are cleared whether or not the disconnect succeeded.
            m_stateMachine.ClearCapabilities();

            if (responseMsg.IsOk() && IsTraceOk() && evaluationResult)
            {
                m_driverTraces[m_currentTest].Enqueue("---Disconnect ... OK---");
            }
            else
            {
                m_driverTraces[m_currentTest].Enqueue("---Disconnect ... FAILED---");
                PrintErrors(responseMsg);
            }

            // The state is None after every disconnect, successful or not.
            m_stateMachine.State = UnitStates.None;
            m_driverTraces[m_currentTest].Enqueue($"---END DISCONNECT---{Environment.NewLine}");
        }

        /// <summary>
        /// Wait for a task to complete.
        /// </summary>
        /// <param name="task">Task to wait for.</param>
        /// <returns>True if command was successful.</returns>
        private bool EvaluateTask(ITask task, CancellationToken? cancellationToken)
        {
            StartTimers();

            bool result;

            if (cancellationToken.HasValue)
            {
                result = CcrHelpers.CcrSyncTask(m_stateMachine.DispatcherQueue, task, cancellationToken.Value, m_transactionTimeout);
                // On cancellation this throws before the timers are stopped or checked; the next
                // StartTimers restarts them.
                cancellationToken.Value.ThrowIfCancellationRequested();
            }
            else
            {
                result = CcrHelpers.CcrSyncTask(m_stateMachine.DispatcherQueue, task, m_transactionTimeout);
            }

            StopTimersAndPrintElapsedTime();
            // This check may queue a Fail trace, which makes the caller's IsTraceOk false.
            ValidateKeepTransactionAliveTimeOut();

            return result;
        }

        /// <summary>
        /// Call SetConfig and asserts the result.
        /// </summary>
        /// <param name="setConfigParams"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="responseMsg"></param>
        /// <returns></returns>
        public async Task<ResultStatus> DoSetConfig(SetConfigParams setConfigParams, CancellationToken cancellationToken, ResponseMsg responseMsg = null)
        {
            // Returns only Success or Fail. Any ResponseParams the caller set is replaced.
            responseMsg ??= new ResponseMsg();

            responseMsg.ResponseParams = new OnSetConfigParams();
            await SetConfig(setConfigParams, responseMsg, cancellationToken);
            return responseMsg.IsOk() && IsTraceOk() ? ResultStatus.Success : ResultStatus.Fail;
        }

        /// <summary>
        /// False for null caps, a missing parameter, or a parameter holding false.
        /// </summary>
        protected bool IsCommandSupported(EntityCaps entityCaps, ParameterType parameterType)
        {
            var isSupported = false;

            return entityCaps != null && entityCaps.Params.TryGetValue(parameterType, out isSupported) && isSupported;
        }

        /// <summary>
        /// Checks that no trace of the current test reports a failure.
        /// </summary>
        protected bool IsTraceOk()
        {
            // parse through all traces in this method
            return m_driverTraces[m_currentTest].All(msg =>
            {
                // must not have failed (no fail in failstring).
                return !msg.Contains(nameof(StatusCode.Fail));
            });
        }

        /// <summary>
        /// Ignored before the first test starts. Lines begin with the status code name, so a Fail
        /// status trips IsTraceOk.
        /// </summary>
        protected void OnDebugTrace(Guid unitGuid, ResponseParams responseParams)
        {
            if (m_driverTraces != null && m_currentTest != null && m_driverTraces.ContainsKey(m_currentTest)) 
            {
                m_driverTraces[m_currentTest].Enqueue($"{responseParams.StatusCode}: {responseParams.StatusDetails}");
            }
        }

        /// <summary>
        /// Print to the test suite log the unit caps
        /// </summary>
        protected void PrintCapabilities()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("Unit Capabilities");
            if (m_stateMachine.UnitCaps != null)
            {
                PrintEntityCaps(m_stateMachine.UnitCaps, stringBuilder, indentLvl: 0);
            }
            else
            {
                stringBuilder.AppendLine("Unit Capabilities are null !");
            }

            PrintEntityList(m_stateMachine.PtzCapsList, "PTZ", stringBuilder);
            PrintEntityList(m_stateMachine.VideoEncoderCapsList, "Video Encoder", stringBuilder);
            PrintEntityList(m_stateMachine.OutputPinsCapsList, "Output Pin", stringBuilder);
            PrintEntityList(m_stateMachine.InputPinsCapsList, "Input Pin", stringBuilder);
            PrintEntityList(m_stateMachine.AudioInputCapsList, "Audio Input", stringBuilder);
            PrintEntityList(m_stateMachine.AudioOutputCapsList, "Audio Output", stringBuilder);

            Log(stringBuilder.ToString());
        }

        private void PrintEntityList(List<EntityCaps> entityList, string listName, StringBuilder stringBuilder)
        {
            stringBuilder.AppendLine(Environment.NewLine + listName + " Capabilities");
            if (entityList != null)
            {
                stringBuilder.AppendLine(listName + " Count: " + entityList.Count);
                foreach (var entity in entityList)
                {
                    PrintEntityCaps(entity, stringBuilder, indentLvl: 1);

                    if (entity.SubEntities != null && entity.SubEntities.Count > 0)
                    {
                        stringBuilder.AppendLine();
                        stringBuilder.AppendLine($"\t{entity.Type}: {entity.Name} - Sub Entities");
                        stringBuilder.AppendLine($"\tSub Entities Count: {entity.SubEntities.Count}");
                        foreach (var subEntity in entity.SubEntities)
                        {
                            PrintEntityCaps(subEntity, stringBuilder, indentLvl: 2);
                        }
                    }
                }
            }
            else
            {
                stringBuilder.AppendLine(listName + " list is null!");
            }
        }

        private void PrintEntityCaps(EntityCaps entityCaps, StringBuilder stringBuilder, int indentLvl)
        {
            var indent = new string('\t', indentLvl);
            stringBuilder.AppendLine(indent + entityCaps.Type + ": " + entityCaps.Name);
            stringBuilder.AppendLine($"{indent}Guid: {entityCaps.Guid}");
            stringBuilder.AppendLine($"{indent}Params Count: {entityCaps.Params.Count}");
            foreach (var capParam in entityCaps.Params)
            {
                stringBuilder.AppendLine(new string('\t', indentLvl + 1) + capParam.Param + ": " + capParam.Value);
            }
        }

        /// <summary>
        /// Prints the driver traces in the log
        /// </summary>
        /// <param name="cancellationToken">Cancellation token coming from the Camera driver</param>
        protected void PrintDriverTraces(CancellationToken cancellationToken)
        {
            var stringBuilder = new StringBuilder();
            // When cancelled, the collected traces are not printed.
            if (cancellationToken.IsCancellationRequested)
            {
                stringBuilder.AppendLine("The test session has been cancelled");
            }
            else
            {
                if (m_driverTraces[m_currentTest].Count > 0)
                {
                    try
                    {
                        // Blank or whitespace-only traces are skipped.
                        foreach (var trace in m_driverTraces[m_currentTest])
                        {
                            if (string.IsNullOrWhiteSpace(trace))
                            {
                                continue;
                            }

                            stringBuilder.AppendLine(trace);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            LogTelnetTrace(stringBuilder.ToString());
        }

        /// <summary>
        /// Display the element of the ResposeMsg in error
        /// </summary>
        /// <param name="responseMsg">The structure to give the result back to the caller</param>
        protected void PrintErrors(ResponseMsg responseMsg)
        {
            if (responseMsg.Exception != null)
            {
                m_driverTraces[m_currentTest].Enqueue("Exception: " + responseMsg.Exception.Message);
            }

            if (!string.IsNullOrEmpty(responseMsg.ResponseParams.StatusDetails))
            {
                m_driverTraces[m_currentTest].Enqueue("Detail: " + responseMsg.ResponseParams.StatusDetails);
            }
        }

        /// <summary>
        /// Analyzes the exception and logs some information about it.
        /// Pass an exception handler in the InitializationParameters
        /// to display more specific information to the user.
        /// </summary>
        /// <param name="ex"></param>
        protected void PrintException(Exception ex)
        {
            var stringBuilder = new StringBuilder();
            if (InitializationParameters.ExceptionHandler != null)
            {
                // The handler supplies the whole text through its out parameter, replacing the
                // default builder.
                InitializationParameters.ExceptionHandler.Invoke(ex, out stringBuilder);
            }
            else
            {
                stringBuilder.AppendLine("FAILURE: " + ex.Message);
            }

            OnTestSuiteEvent(this, new TestSuiteEventInfo(TestSuiteEventType.GeneralInformation, stringBuilder.ToString()));
        }

        /// <summary>
        /// Resets and starts the stopwatches that keeps track of the elapsed time of the
        /// last command execution and the time between two KeepTransactionAlive commands.
        /// </summary>
        protected void StartTimers()
        {
            // Both keep-alive records are reset per driver call, so timing never carries over
            // between commands.
            m_keepTransactionAliveError = false;
            m_maxTimeBetweenKeepAlives = null;
            m_elapsedTimeStopWatch.Restart();
            m_keepTransactionAliveStopWatch.Restart();
        }

        /// <summary>
        /// Stops the elapsed time stopwatch and write it in the log.
        /// Stops the stopwatch that keeps track of the time between two KeepTransactionAlive commands.
        /// </summary>
        protected void StopTimersAndPrintElapsedTime()
        {
            m_keepTransactionAliveStopWatch.Stop();
            m_elapsedTimeStopWatch.Stop();
            // Only the minute, second and millisecond parts are printed: 75250 ms prints "1min 15s
            // 250ms"; whole hours are not shown.
            TimeSpan timeSpan = TimeSpan.FromMilliseconds(m_elapsedTimeStopWatch.ElapsedMilliseconds);
            m_driverTraces[m_currentTest].Enqueue("Elapsed time: " + timeSpan.Minutes + "min " + timeSpan.Seconds + "s " + timeSpan.Milliseconds + "ms");
        }

        /// <summary>
        /// Get the media uri for a video stream or an audio stream
        /// </summary>
        /// <param name="encoderCaps">The encoder for with the Media URI should be found</param>
        /// <param name="connectionType"> The connection type of the command</param>
        /// <param name="port">Port number of the Media URI</param>
        /// <param name="multicastAddress">multicast IP Address</param>
        /// <param name="cancellationToken">The cancellation token to use in SyncAndAsync method</param>
        /// <param name="responseMsg">The response message for getting the result: Media URI</param>
        protected async Task<string> GetStreamUri(EntityCaps encoderCaps, string connectionType, int port, string multicastAddress, ResponseMsg responseMsg, CancellationToken cancellationToken)
        {
            // Returns null when the command fails or the response has no URI parameter.
            string streamUri = null;

            var cmd = CreateGetStreamUriCommand(encoderCaps);
            cmd.Params.Add(new ParamValuePair(ParameterType.VideoInput_Stream_ConnectionType, connectionType));

            // Exact, case-sensitive match; any other value is sent as a unicast port.
            if (connectionType == "multicast_udp")
            {
                cmd.Params.Add(new ParamValuePair(ParameterType.VideoInput_Stream_MulicastPort, port));
                cmd.Params.Add(new ParamValuePair(ParameterType.VideoInput_Stream_MulticastIP, multicastAddress));
            }
            else
            {
                cmd.Params.Add(new ParamValuePair(ParameterType.VideoInput_Stream_UnicastPort, port));
            }

            await SendCommand(cmd, responseMsg, cancellationToken);

            if (responseMsg.IsOk() && IsTraceOk())
            {
                // Matched by the enum name as a string.
                var param = ((OnCommand)responseMsg.ResponseParams).Params.Find(
                    pair => pair.Param == ParameterType.VideoInput_Stream_URI.ToString());
                if (param != null)
                {
                    streamUri = param.Value;
                }
            }

            return streamUri;
        }

        /// <summary>
        /// Creates the command for GetStreamUri.
        /// 
        /// Subclasses can override this to customize the command.
        /// </summary>
        protected virtual Command CreateGetStreamUriCommand(EntityCaps entityCaps)
        {
            return new Command
            {
                EntityGuid = entityCaps.Guid,
                CommandType = CommandType.GetStreamUri
            };
        }

        /// <summary>
        /// Static and shared with the callbacks. Null means no keep-alive was received since the
        /// last StartTimers.
        /// </summary>
        protected static double? m_maxTimeBetweenKeepAlives = null;

        /// <summary>
        /// Validates and log a warning in the logs if the elapsed time since the last command is more than KeepTransactionAliveWarningTime.
        /// No driver response to keeptransactionalive commands in between those two commands for more than KeepTransactionAliveErrorTime seconds is considered a failure.
        /// </summary>
        protected void ValidateKeepTransactionAliveTimeOut()
        {
            m_keepTransactionAliveError = false;
            // The stopwatch restarts at each keep-alive, so this is the time since the last
            // keep-alive, or since the call started if none came.
            TimeSpan timeSpan = TimeSpan.FromMilliseconds(m_keepTransactionAliveStopWatch.ElapsedMilliseconds);
            // Example: gaps of 10 s and 12 s followed by 3 s log nothing. A 16 s gap logs a
            // warning. A gap of 60 s or more is an error and queues a Fail trace.
            if (timeSpan.TotalSeconds < KeepTransactionAliveWarningTime
                && (m_maxTimeBetweenKeepAlives ?? -1) < KeepTransactionAliveWarningTime)
            {
                return;
            }

            var stringBuilder = new StringBuilder("Warning!");

            if (timeSpan.TotalSeconds >= KeepTransactionAliveErrorTime
                || (m_maxTimeBetweenKeepAlives ?? -1) >= KeepTransactionAliveErrorTime)
            {
                m_keepTransactionAliveError = true;
                stringBuilder.Clear();
                stringBuilder.Append("Error!");
                m_driverTraces[m_currentTest].Enqueue($"{nameof(StatusCode.Fail)}: KeepTransactionAlive timeout expired.");
            }

            stringBuilder.AppendLine($" Command took {timeSpan.TotalSeconds} seconds. ");

            if (m_maxTimeBetweenKeepAlives != null)
            {
                stringBuilder.AppendLine($"Max time between keep alives: {m_maxTimeBetweenKeepAlives.Value} seconds. ");
            }
            else
            {
                stringBuilder.AppendLine($"No KeepAlive were sent.");
            }

            OnTestEvent(this, new TestEventInfo(TestEventType.Warning, stringBuilder.ToString()));
        }
    }
}
