/*
 * Certification tests that send PTZ position and preset commands to a unit driver and record the
 * outcome in a TestResult. The three sweep tests walk every entry of m_stateMachine.PtzCapsList
 * themselves, sending positions 0, 50 and 100 to each motor through DoPtzCommand. Relative zoom,
 * absolute pan and absolute tilt use the GotoPanTiltZoomADU command, while absolute zoom uses
 * GotoPanTiltZoomAbs. The position, home and preset tests pass a per-motor or per-preset lambda to
 * ForEachPtzTest or ForEachPtzPresetTest instead of looping here. In the code shown, a status is
 * written only while it is still NotExecuted, so the first stored command outcome is the one
 * reported.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using System.Globalization;
using TestDescriptionAttribute = Genetec.UnitCertificationTool.CertificationTestEngine.TestDescription;

namespace DriversTests.Ptz
{
    /// <summary>
    /// Driver ptz test suite.
    /// </summary>
    public abstract partial class DriverPtzTestSuite : DriverTestSuite
    {
        #region Test Methods

        /// <summary>
        /// This function will test going to a relative zoom value.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>TestResult of the test.</returns>
        [TestDescriptionAttribute(Name = "GotoRelativeZoom", Description = "Zoom to relative min, half-max and max value.\r\n\r\nThe test validate that no error is received.", RequirementLevel = TestRequirementLevel.Required, RequiredUnitState = UnitStates.Online, Order = 10, RequiredCaps = "PTZ/Zoom AND PTZ/Relative", ExtensionOrDriverBased = true)]
        public async virtual Task<AbsTestResult> GotoRelativeZoomTest(CancellationToken cancellationToken)
        {
            // Status starts as NotExecuted, and every later assignment in the loop is guarded by
            // that value. The first stored command outcome is therefore the one the test reports,
            // and a later failing command appears only in the log.
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotExecuted };

            // Any exception inside the try is caught below and logged, including the
            // OperationCanceledException from ThrowIfCancellationRequested. The method then still
            // prints driver traces and returns result instead of propagating the exception.
            try
            {
                // A null list and an empty list are handled differently in the else branch: null
                // fails the test, while empty passes it with a not-supported note.
                if (m_stateMachine.PtzCapsList != null && m_stateMachine.PtzCapsList.Count > 0)
                {
                    // The same three zoom commands go to every capability entry in list order,
                    // until a stored Failure status ends the loop.
                    foreach (var ptzCaps in m_stateMachine.PtzCapsList)
                    {
                        Log(TestingMotor + ptzCaps.Name);
                        // Checked before each of the three commands, so a cancel request stops the
                        // sweep between moves rather than after the whole motor.
                        cancellationToken.ThrowIfCancellationRequested();

                        //Go to min.
                        var command = new Command
                                                      {
                                                          CommandType = CommandType.GotoPanTiltZoomADU
                                                      };
                        // Low step, position 0. It is formatted with the invariant culture so the
                        // parameter text does not depend on the machine's regional settings.
                        command.Params.Add(new ParamValuePairResponse(ParameterType.ZoomPosition, 0.ToString(CultureInfo.InvariantCulture)));
                        // MotorIndex is filled from the entry's NumberZeroBased value, so with two
                        // entries numbered 0 and 1 the commands carry "0" and then "1".
                        command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        // DoPtzCommand receives the command type both as a ParameterType and as a
                        // CommandType, plus the capability entry, and returns the ResultStatus
                        // that may be stored in result.
                        var commandResult = await DoPtzCommand(ParameterType.GotoPanTiltZoomADU, ptzCaps, command.CommandType, command, cancellationToken);
                        // The outcome is stored and the pause taken only while nothing has been
                        // recorded yet. For example, if this first command returns Pass, the
                        // middle and high commands neither overwrite Pass nor wait.
                        if (result.Status == ResultStatus.NotExecuted)
                        {
                            result.Status = commandResult;
                            // Blocks the current thread for up to m_operationWaitTime and returns
                            // early if the token is cancelled, after which the next
                            // ThrowIfCancellationRequested throws.
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                        }
                        // Every command's outcome is logged at the first indent level, including
                        // outcomes that were not stored in result.
                        Log("Testing low zoom: " + 0.ToString() + " ... " + commandResult.ToString(), TRACE_INDENT_LEVEL1);

                        //Go to middle.
                        cancellationToken.ThrowIfCancellationRequested();

                        // A new Command is built for each step because Params.Add appends; reusing
                        // the old one would carry a second ZoomPosition into this request.
                        command = new Command
                        {
                            CommandType = CommandType.GotoPanTiltZoomADU
                        };
                        // Middle step, position 50, between the 0 and 100 used by the other two
                        // steps.
                        command.Params.Add(new ParamValuePairResponse(ParameterType.ZoomPosition, 50.ToString(CultureInfo.InvariantCulture)));
                        command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        commandResult = await DoPtzCommand(ParameterType.GotoPanTiltZoomADU, ptzCaps, command.CommandType, command, cancellationToken);
                        if (result.Status == ResultStatus.NotExecuted)
                        {
                            result.Status = commandResult;
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                        }
                        // Same message as the low step, built with string.Format instead; a Pass
                        // outcome reads "Testing middle zoom: 50 ... Pass".
                        Log(string.Format("Testing middle zoom: {0} ... {1}", 50, commandResult), TRACE_INDENT_LEVEL1);

                        //Go to max.
                        cancellationToken.ThrowIfCancellationRequested();

                        command = new Command
                        {
                            CommandType = CommandType.GotoPanTiltZoomADU
                        };
                        // High step, position 100, the top of the sweep.
                        command.Params.Add(new ParamValuePairResponse(ParameterType.ZoomPosition, 100.ToString(CultureInfo.InvariantCulture)));
                        command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        commandResult = await DoPtzCommand(ParameterType.GotoPanTiltZoomADU, ptzCaps, command.CommandType, command, cancellationToken);
                        if (result.Status == ResultStatus.NotExecuted)
                        {
                            // Here the wait comes before the status is stored, unlike the low and
                            // middle steps; both orders leave the same final status.
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                            result.Status = commandResult;
                        }
                        Log("Testing high zoom: " + 100.ToString() + " ... " + commandResult.ToString(), TRACE_INDENT_LEVEL1);

                        // Because result.Status is set only once, this break fires right after the
                        // motor on which the first stored outcome was Failure. If that first
                        // outcome was Pass, a later Failure on any step or motor does not stop the
                        // loop.
                        if (result.Status == ResultStatus.Failure)
                            break;
                    }
                }
                else
                {
                    //Does not raise possibly false negative issue.
                    if (m_stateMachine.PtzCapsList != null)
                    {
                        // An empty list is logged as not supported rather than as a failure.
                        LogNotSupported("PTZ capabilities list is empty.");
                        // The test reports Pass, and only the log entry shows that no motor was
                        // exercised.
                        result.Status = ResultStatus.Pass; //Notification in log.
                    }
                    else
                    {
                        // A null list is treated as a failure, unlike an empty one.
                        LogFailure("PTZ capabilities list is null.");
                        result.Status = ResultStatus.Failure;
                    }
                }
            }
            catch (Exception e)
            {
                // GetErrorMessage builds the log text from the exception and the current result.
                // Result is then returned with whatever status it holds at this point, so a
                // cancellation after the first stored outcome still reports that outcome.
                Log(TestCaseException.GetErrorMessage(e, result));
            }

            // Driver traces are printed on every path: after the loop, after either list branch,
            // or after a caught exception.
            PrintDriverTraces(cancellationToken);

            return result;
        }

        /// <summary>
        /// This function will test going to a absolute pan value.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>TestResult of the test.</returns>
        [TestDescriptionAttribute(Name = "GotoAbsolutePan", Description = "Pan to absolute min, half-max and max value.\r\n\r\nThe test validate that no error is received.", RequirementLevel = TestRequirementLevel.Required, RequiredUnitState = UnitStates.Online, Order = 11, RequiredCaps = "PTZ/PanTilt AND PTZ/Absolute", ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> GotoAbsolutePanTest(CancellationToken cancellationToken)
        {
            // Same structure as GotoRelativeZoomTest, but the ADU command carries PanPosition
            // instead of ZoomPosition, and the awaits use ConfigureAwait(false).
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotExecuted };
            try
            {
                if (m_stateMachine.PtzCapsList != null && m_stateMachine.PtzCapsList.Count > 0)
                {
                    // Every capability entry gets the pan sweep; the list is not filtered by axis
                    // here.
                    foreach (var ptzCaps in m_stateMachine.PtzCapsList)
                    {
                        Log(TestingMotor + ptzCaps.Name);
                        // Cancellation is checked before each step, as in the zoom test.
                        cancellationToken.ThrowIfCancellationRequested();

                        //Go to min.
                        var command = new Command
                        {
                            CommandType = CommandType.GotoPanTiltZoomADU
                        };
                        command.Params.Add(new ParamValuePairResponse(ParameterType.PanPosition, 0.ToString(CultureInfo.InvariantCulture)));
                        command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        // ConfigureAwait(false) lets the rest of the method resume without the
                        // captured synchronization context. The WaitOne calls that follow may
                        // therefore block a thread-pool thread.
                        var commandResult = await DoPtzCommand(ParameterType.GotoPanTiltZoomADU, ptzCaps, command.CommandType, command, cancellationToken).ConfigureAwait(false);
                        if (result.Status == ResultStatus.NotExecuted)
                        {
                            // Only the first stored outcome is kept, and the pause happens only in
                            // this guarded branch.
                            result.Status = commandResult;
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                        }
                        // This line indents with literal spaces, while the middle and high pan
                        // lines below carry no indent argument.
                        Log("    Testing low pan: " + 0.ToString() + " ... " + commandResult.ToString());

                        //Go to middle.
                        cancellationToken.ThrowIfCancellationRequested();

                        // A new Command keeps exactly one PanPosition and one MotorIndex in the
                        // request.
                        command = new Command
                        {
                            CommandType = CommandType.GotoPanTiltZoomADU
                        };
                        // Middle pan position 50.
                        command.Params.Add(new ParamValuePairResponse(ParameterType.PanPosition, 50.ToString(CultureInfo.InvariantCulture)));
                        command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        commandResult = await DoPtzCommand(ParameterType.GotoPanTiltZoomADU, ptzCaps, command.CommandType, command, cancellationToken).ConfigureAwait(false);
                        if (result.Status == ResultStatus.NotExecuted)
                        {
                            result.Status = commandResult;
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                        }
                        Log("Testing middle pan: " + 50.ToString() + " ... " + commandResult.ToString());

                        //Go to max.
                        cancellationToken.ThrowIfCancellationRequested();

                        command = new Command
                        {
                            CommandType = CommandType.GotoPanTiltZoomADU
                        };
                        // High pan position 100.
                        command.Params.Add(new ParamValuePairResponse(ParameterType.PanPosition, 100.ToString(CultureInfo.InvariantCulture)));
                        command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        commandResult = await DoPtzCommand(ParameterType.GotoPanTiltZoomADU, ptzCaps, command.CommandType, command, cancellationToken).ConfigureAwait(false);
                        if (result.Status == ResultStatus.NotExecuted)
                        {
                            result.Status = commandResult;
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                        }
                        Log("Testing high pan: " + 100.ToString() + " ... " + commandResult.ToString());

                        // Stops after the motor whose first stored outcome was Failure, as in the
                        // zoom test.
                        if (result.Status == ResultStatus.Failure)
                            break;
                    }
                }
                else
                {
                    //Does not raise possibly false negative issue.
                    if (m_stateMachine.PtzCapsList != null)
                    {
                        // An empty list is logged as not supported and the test reports Pass.
                        LogNotSupported("PTZ capabilities list is empty.");
                        result.Status = ResultStatus.Pass; //Notification in log.
                    }
                    else
                    {
                        // A null list fails the test.
                        LogFailure("PTZ capabilities list is null.");
                        result.Status = ResultStatus.Failure;
                    }
                }
            }
            catch (Exception e)
            {
                // Cancellation and driver errors end here; result keeps the status stored before
                // the exception.
                Log(TestCaseException.GetErrorMessage(e, result));
            }

            // Runs on every path before returning.
            PrintDriverTraces(cancellationToken);
            return result;
        }

        /// <summary>
        /// This function will test going to a absolute tilt value.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>TestResult of the test.</returns>
        [TestDescriptionAttribute(Name = "GotoAbsoluteTilt", Description = "Tilt to absolute min, half-max and max value.\r\n\r\nThe test validate that no error is received.", RequirementLevel = TestRequirementLevel.Required, RequiredUnitState = UnitStates.Online, Order = 12, RequiredCaps = "PTZ/PanTilt AND PTZ/Absolute", ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> GotoAbsoluteTiltTest(CancellationToken cancellationToken)
        {
            // Mirrors GotoAbsolutePanTest with TiltPosition as the axis parameter; the command
            // type stays GotoPanTiltZoomADU.
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotExecuted };
            try
            {
                if (m_stateMachine.PtzCapsList != null && m_stateMachine.PtzCapsList.Count > 0)
                {
                    // Each motor receives the low, middle and high tilt commands in that order.
                    foreach (var ptzCaps in m_stateMachine.PtzCapsList)
                    {
                        Log(TestingMotor + ptzCaps.Name);
                        cancellationToken.ThrowIfCancellationRequested();

                        //Go to min.
                        var command = new Command
                        {
                            CommandType = CommandType.GotoPanTiltZoomADU
                        };
                        // Low tilt position 0, formatted with the invariant culture.
                        command.Params.Add(new ParamValuePairResponse(ParameterType.TiltPosition, 0.ToString(CultureInfo.InvariantCulture)));
                        command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        // Awaited with ConfigureAwait(false), so the later WaitOne calls may run
                        // on a thread-pool thread.
                        var commandResult = await DoPtzCommand(ParameterType.GotoPanTiltZoomADU, ptzCaps, command.CommandType, command, cancellationToken).ConfigureAwait(false);
                        // Storing the outcome and pausing both happen only for the first recorded
                        // outcome.
                        if (result.Status == ResultStatus.NotExecuted)
                        {
                            result.Status = commandResult;
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                        }
                        Log("Testing low tilt: " + 0.ToString() + " ... " + commandResult.ToString());

                        //Go to middle.
                        cancellationToken.ThrowIfCancellationRequested();
                        // A new Command, so the request holds only this step's TiltPosition.
                        command = new Command
                        {
                            CommandType = CommandType.GotoPanTiltZoomADU
                        };
                        // Middle tilt position 50.
                        command.Params.Add(new ParamValuePairResponse(ParameterType.TiltPosition, 50.ToString(CultureInfo.InvariantCulture)));
                        command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        commandResult = await DoPtzCommand(ParameterType.GotoPanTiltZoomADU, ptzCaps, command.CommandType, command, cancellationToken).ConfigureAwait(false);
                        if (result.Status == ResultStatus.NotExecuted)
                        {
                            result.Status = commandResult;
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                        }
                        Log("Testing middle tilt: " + 50.ToString() + " ... " + commandResult.ToString());

                        //Go to max.
                        cancellationToken.ThrowIfCancellationRequested();

                        command = new Command
                        {
                            CommandType = CommandType.GotoPanTiltZoomADU
                        };
                        // High tilt position 100.
                        command.Params.Add(new ParamValuePairResponse(ParameterType.TiltPosition, 100.ToString(CultureInfo.InvariantCulture)));
                        command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        commandResult = await DoPtzCommand(ParameterType.GotoPanTiltZoomADU, ptzCaps, command.CommandType, command, cancellationToken).ConfigureAwait(false);
                        if (result.Status == ResultStatus.NotExecuted)
                        {
                            result.Status = commandResult;
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                        }
                        Log("Testing high tilt: " + 100.ToString() + " ... " + commandResult.ToString());

                        // Ends the motor loop once the stored status is Failure; later motors are
                        // then not sent any tilt command.
                        if (result.Status == ResultStatus.Failure)
                            break;
                    }
                }
                else
                {
                    //Does not raise possibly false negative issue.
                    if (m_stateMachine.PtzCapsList != null)
                    {
                        // An empty list passes with a not-supported log entry.
                        LogNotSupported("PTZ capabilities list is empty.");
                        result.Status = ResultStatus.Pass; //Notification in log.
                    }
                    else
                    {
                        // A null list is logged as a failure.
                        LogFailure("PTZ capabilities list is null.");
                        result.Status = ResultStatus.Failure;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and the method falls through to print traces.
                Log(TestCaseException.GetErrorMessage(e, result));
            }

            // Traces are printed whether or not an exception occurred.
            PrintDriverTraces(cancellationToken);
            return result;
        }

        /// <summary>
        /// This function will test going to a absolute zoom value.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>TestResult of the test.</returns>
        [TestDescriptionAttribute(Name = "GotoAbsoluteZoom", Description = "Zoom to absolute min, half-max and max value.\r\n\r\nThe test validate that no error is received.", RequirementLevel = TestRequirementLevel.Required, RequiredUnitState = UnitStates.Online, Order = 13, RequiredCaps = "PTZ/Zoom AND PTZ/Absolute", ExtensionOrDriverBased = true)]
        public async virtual Task<AbsTestResult> GotoAbsoluteZoomTest(CancellationToken cancellationToken)
        {
            // Unlike GotoRelativeZoomTest, which uses the ADU command, this test sends
            // GotoPanTiltZoomAbs. Its awaits also have no ConfigureAwait(false).
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotExecuted };

            try
            {
                if (m_stateMachine.PtzCapsList != null && m_stateMachine.PtzCapsList.Count > 0)
                {
                    // The same low, middle and high zoom steps run for each capability entry.
                    foreach (var ptzCaps in m_stateMachine.PtzCapsList)
                    {
                        Log(TestingMotor + ptzCaps.Name);
                        cancellationToken.ThrowIfCancellationRequested();

                        //Go to min.
                        var command = new Command
                        {
                            CommandType = CommandType.GotoPanTiltZoomAbs
                        };
                        // Low zoom position 0, formatted with the invariant culture.
                        command.Params.Add(new ParamValuePairResponse(ParameterType.ZoomPosition, 0.ToString(CultureInfo.InvariantCulture)));
                        command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        // GotoPanTiltZoomAbs is passed to DoPtzCommand both as a ParameterType and
                        // as a CommandType.
                        var commandResult = await DoPtzCommand(ParameterType.GotoPanTiltZoomAbs, ptzCaps, command.CommandType, command, cancellationToken);
                        if (result.Status == ResultStatus.NotExecuted)
                        {
                            // In this test every step waits before storing the status; the pause
                            // still happens only while the status is NotExecuted.
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                            result.Status = commandResult;
                        }
                        // The low step logs with literal spaces, while the middle and high steps
                        // use TRACE_INDENT_LEVEL1.
                        Log("    Testing low zoom: " + 0.ToString() + " ... " + commandResult.ToString());

                        //Go to middle.
                        cancellationToken.ThrowIfCancellationRequested();

                        command = new Command
                        {
                            CommandType = CommandType.GotoPanTiltZoomAbs
                        };
                        // Middle zoom position 50.
                        command.Params.Add(new ParamValuePairResponse(ParameterType.ZoomPosition, 50.ToString(CultureInfo.InvariantCulture)));
                        command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        commandResult = await DoPtzCommand(ParameterType.GotoPanTiltZoomAbs, ptzCaps, command.CommandType, command, cancellationToken);
                        if (result.Status == ResultStatus.NotExecuted)
                        {
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                            result.Status = commandResult;
                        }
                        Log("Testing middle zoom: " + 50.ToString() + " ... " + commandResult.ToString(), TRACE_INDENT_LEVEL1);

                        //Go to max.
                        cancellationToken.ThrowIfCancellationRequested();

                        command = new Command
                        {
                            CommandType = CommandType.GotoPanTiltZoomAbs
                        };
                        // High zoom position 100.
                        command.Params.Add(new ParamValuePairResponse(ParameterType.ZoomPosition, 100.ToString(CultureInfo.InvariantCulture)));
                        command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        commandResult = await DoPtzCommand(ParameterType.GotoPanTiltZoomAbs, ptzCaps, command.CommandType, command, cancellationToken);
                        if (result.Status == ResultStatus.NotExecuted)
                        {
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                            result.Status = commandResult;
                        }
                        Log("Testing high zoom: " + 100.ToString() + " ... " + commandResult.ToString(), TRACE_INDENT_LEVEL1);

                        // Stops after the motor on which the first stored outcome was Failure.
                        if (result.Status == ResultStatus.Failure)
                            break;
                    }
                }
                else
                {
                    //Does not raise possibly false negative issue.
                    if (m_stateMachine.PtzCapsList != null)
                    {
                        // An empty list is logged as not supported and counts as Pass.
                        LogNotSupported("PTZ capabilities list is empty.");
                        result.Status = ResultStatus.Pass; //Notification in log.
                    }
                    else
                    {
                        // A null list is logged as a failure and fails the test.
                        LogFailure("PTZ capabilities list is null.");
                        result.Status = ResultStatus.Failure;
                    }
                }
            }
            catch (Exception e)
            {
                // Logged together with result, which is returned with its current status.
                Log(TestCaseException.GetErrorMessage(e, result));
            }

            // Printed on every path, including after a caught exception.
            PrintDriverTraces(cancellationToken);

            return result;
        }

        /// <summary>
        /// This function will test get position.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>TestResult of the test.</returns>
        [TestDescriptionAttribute(Name = "GetPosition", Description = "Retrieve unit ptz position.\r\n\r\nThe test validate that no error is received.", RequirementLevel = TestRequirementLevel.Required, RequiredUnitState = UnitStates.Online, Order = 14, RequiredCaps = "PTZ/Position", ExtensionOrDriverBased = true)]
        public async virtual Task<AbsTestResult> GetPositionTest(CancellationToken cancellationToken)
        {
            // Hands the per-motor work to ForEachPtzTest, whose return value is what this test
            // returns. The lambda takes a capability entry, a token and a result object.
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotExecuted };
            return await ForEachPtzTest(result, cancellationToken,
                async (ptzCaps, cancel, testResult) =>
                {
                    // GetPTZStatus carries only the MotorIndex parameter; no position values are
                    // sent.
                    var command = new Command
                    {
                        CommandType = CommandType.GetPTZStatus
                    };
                    command.Params.Add(new ParamValuePairResponse(
                        ParameterType.MotorIndex,
                        ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                    // Uses the cancel token passed to the lambda rather than the method's own
                    // cancellationToken. Unlike the sweep tests, no m_operationWaitTime pause
                    // follows.
                    var commandResult = await DoPtzCommand(ParameterType.GetPTZStatus, ptzCaps, command.CommandType, command, cancel);
                    // Writes to the testResult parameter only while it is NotExecuted, then
                    // returns that object to ForEachPtzTest.
                    if (testResult.Status == ResultStatus.NotExecuted)
                    {
                        testResult.Status = commandResult;
                    }

                    return testResult;
                });
        }

        /// <summary>
        /// This function will test Goto Home Position command.
        /// </summary>
        [TestDescriptionAttribute(Name = "GoToHomePosition", Description = "Send go to home command.\r\n\r\nThe test validate that no error is received.", SatisfiedConstraints = new[] { TestCoverageGenerator.TestConstraintId.C_007_PTZ }, EDCPTestCaseId = 8, RequirementLevel = TestRequirementLevel.Required, RequiredUnitState = UnitStates.Online, Order = 15, RequiredCaps = "PTZ/Home", ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> GoToHomePositionTest(CancellationToken cancellationToken)
        {
            // Same shape as GetPositionTest. Unlike the sweep tests, this method is not virtual,
            // so a derived suite cannot override it.
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotExecuted };
            return await ForEachPtzTest(result, cancellationToken,
                async (ptzCaps, cancel, testResult) =>
                {
                    var command = new Command
                    {
                        CommandType = CommandType.PTZCommandGotoHomePosition
                    };

                    // The home command carries only the motor index, for example "0" for the first
                    // entry.
                    command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                    // Sends PTZCommandGotoHomePosition with the lambda's cancel token.
                    var commandResult = await DoPtzCommand(ParameterType.PTZCommandGotoHomePosition, ptzCaps, command.CommandType, command, cancel);
                    // Keeps the first stored outcome in testResult.
                    if (testResult.Status == ResultStatus.NotExecuted)
                    {
                        testResult.Status = commandResult;
                    }

                    return testResult;
                });
        }

        /// <summary>
        /// This function will test goto preset command.
        /// </summary>
        [TestDescriptionAttribute(Name = "GotoPreset", Description = "Go to all supported presets.\r\n\r\nThe test validate that no error is received.", RequirementLevel = TestRequirementLevel.Required, RequiredUnitState = UnitStates.Online, SatisfiedConstraints = new[] { TestCoverageGenerator.TestConstraintId.C_007_PTZ }, EDCPTestCaseId = 10, Order = 16, RequiredCaps = "PTZ/Preset", ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> GotoPresetTest(CancellationToken cancellationToken)
        {
            // Starts NotExecuted; ForEachPtzPresetTest receives a lambda that also takes a preset
            // id.
            var result = new TestResult(
               GetTestSuiteNameAttribute(),
               GetTestDescription()) { Status = ResultStatus.NotExecuted };

            // Both the outer await and the awaits inside the lambda use ConfigureAwait(false).
            return await ForEachPtzPresetTest(
                result,
                cancellationToken,
                async (ptzCaps, cancel, testResult, presetId) =>
                {
                    var command = new Command
                    {
                        CommandType = CommandType.PTZCommandLoadPreset
                    };

                    // The motor index comes from the current capability entry's NumberZeroBased
                    // value.
                    command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                    // PresetId is formatted with the invariant culture, like MotorIndex; presetId
                    // 3 on motor 0 sends MotorIndex "0" and PresetId "3".
                    command.Params.Add(new ParamValuePairResponse(ParameterType.PresetId, presetId.ToString(CultureInfo.InvariantCulture)));

                    // Sends PTZCommandLoadPreset for this motor and preset id.
                    var commandResult = await DoPtzCommand(ParameterType.PTZCommandLoadPreset, ptzCaps, command.CommandType, command, cancel).ConfigureAwait(false);
                    // The lambda reads and writes the captured outer result, not its testResult
                    // parameter. Within the lambda, only the first outcome across all calls is
                    // stored.
                    if (result.Status == ResultStatus.NotExecuted)
                    {
                        result.Status = commandResult;
                    }

                    // Returns the same outer result object on every call.
                    return result;
                }).ConfigureAwait(false);
        }

        /// <summary>
        /// This function will test set preset command.
        /// </summary>
        [TestDescriptionAttribute(Name = "SetPreset", Description = "Set all supported presets.\r\n\r\nThe test validate that no error is received.", RequirementLevel = TestRequirementLevel.Required, RequiredUnitState = UnitStates.Online, Order = 17, RequiredCaps = "PTZ/Preset", ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> SetPresetTest(CancellationToken cancellationToken)
        {
            // Same preset loop as GotoPresetTest, with the quick-set command.
            var result = new TestResult(
               GetTestSuiteNameAttribute(),
               GetTestDescription()) { Status = ResultStatus.NotExecuted };

            return await ForEachPtzPresetTest(
                result,
                cancellationToken,
                async (ptzCaps, cancel, testResult, presetId) =>
                {
                    var command = new Command
                    {
                        CommandType = CommandType.PTZCommandQuickSetPreset
                    };

                    // Motor index first, then the preset id, as in the other preset tests.
                    command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                    // Preset id formatted with the invariant culture.
                    command.Params.Add(new ParamValuePairResponse(ParameterType.PresetId, presetId.ToString(CultureInfo.InvariantCulture)));

                    // Sends PTZCommandQuickSetPreset for this motor and preset id.
                    var commandResult = await DoPtzCommand(ParameterType.PTZCommandQuickSetPreset, ptzCaps, command.CommandType, command, cancel).ConfigureAwait(false);
                    // Again the captured outer result is updated, keeping the first stored
                    // outcome.
                    if (result.Status == ResultStatus.NotExecuted)
                    {
                        result.Status = commandResult;
                    }

                    // The outer result object is returned from every call.
                    return result;
                }).ConfigureAwait(false);
        }

        /// <summary>
        /// This function will test clear preset command.
        /// </summary>
        [TestDescriptionAttribute(Name = "ClearPreset", Description = "Clear all supported presets.\r\n\r\nThe test validate that no error is received.", RequirementLevel = TestRequirementLevel.Required, RequiredUnitState = UnitStates.Online, Order = 18, RequiredCaps = "PTZ/Preset", ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> ClearPresetTest(CancellationToken cancellationToken)
        {
            // Same preset loop as GotoPresetTest, with the clear command.
            var result = new TestResult(
               GetTestSuiteNameAttribute(),
               GetTestDescription()) { Status = ResultStatus.NotExecuted };

            return await ForEachPtzPresetTest(
                result,
                cancellationToken,
                async (ptzCaps, cancel, testResult, presetId) =>
                {
                    var command = new Command
                    {
                        CommandType = CommandType.PTZCommandClearPreset
                    };

                    // Motor index from the capability entry.
                    command.Params.Add(new ParamValuePairResponse(ParameterType.MotorIndex, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                    // Preset id to clear, formatted with the invariant culture.
                    command.Params.Add(new ParamValuePairResponse(ParameterType.PresetId, presetId.ToString(CultureInfo.InvariantCulture)));

                    // Sends PTZCommandClearPreset for this motor and preset id.
                    var commandResult = await DoPtzCommand(ParameterType.PTZCommandClearPreset, ptzCaps, command.CommandType, command, cancel).ConfigureAwait(false);
                    // Only the first outcome is stored, in the captured outer result rather than
                    // testResult.
                    if (result.Status == ResultStatus.NotExecuted)
                    {
                        result.Status = commandResult;
                    }

                    // Returns the outer result, the same object ForEachPtzPresetTest was given as
                    // result.
                    return result;
                }).ConfigureAwait(false);
        }

        #endregion Test Methods
    }
}
