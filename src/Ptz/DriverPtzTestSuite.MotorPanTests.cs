/*
 * Drives every PTZ entity's pan motor to its minimum, middle and maximum positions and derives one
 * test status from the driver's replies. The entity list and per-entity pan limits come from the
 * shared state machine, and each move goes through DoPtzCommand with the pan control-type
 * parameter. The status keeps the first reply that is not NoResult; later replies are only logged.
 * Driver traces are printed on the way out, except when an entity lacks pan limits.
 */
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace DriversTests.Ptz
{
    public abstract partial class DriverPtzTestSuite : DriverTestSuite
    {
        /// <summary>
        /// Status starts as NoResult so the first real command reply can claim it; the caller
        /// receives the single TestResult built here.
        /// </summary>
        public async Task<AbsTestResult> Motor_TestingPan_Tests(CancellationToken cancellationToken)
        {
            var results = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription());
            results.Status = ResultStatus.NoResult;

            try
            {
                // A null list is treated as a failure and an empty one as not supported, so both
                // cases are checked before iterating.
                if ((m_stateMachine.PtzCapsList != null) && (m_stateMachine.PtzCapsList.Count > 0))
                {
                    foreach (var entity in m_stateMachine.PtzCapsList)
                    {
                        Log(TestingMotor + entity.Name);

                        // Both limits must exist. If any entity lacks one, the method returns
                        // NotSupported at once, discarding the status from earlier entities and
                        // skipping PrintDriverTraces.
                        if (!entity.Params.TryGetValue(ParameterType.PtzPanMin, out int minPan) ||
                                    !entity.Params.TryGetValue(ParameterType.PtzPanMax, out int maxPan))
                        {
                            LogNotSupported($"Min and max pan were not found in the PtzCaps");
                            results.Status = ResultStatus.NotSupported;
                            return results;
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        // Each position gets a fresh Command carrying the target position and the
                        // entity's zero-based number. Both are formatted with the invariant
                        // culture so signs and digits do not depend on the machine's locale.
                        var testCommand = new Command { CommandType = CommandType.PtzPan };
                        testCommand.Params.Add(new ParamValuePairResponse(ParameterType.PtzPanPosition,
                            minPan.ToString(CultureInfo.InvariantCulture)));
                        testCommand.Params.Add(new ParamValuePairResponse(ParameterType.EntityZeroBasedNumberU32,
                            entity.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));

                        var result = await DoPtzCommand(ParameterType.PtzPanControlType, entity, testCommand.CommandType, testCommand, cancellationToken);
                        // Once any command has set the status, this block no longer runs. Later
                        // replies neither change the result nor trigger the wait below.
                        if (results.Status == ResultStatus.NoResult)
                        {
                            results.Status = result;
                            // The wait ends early if the token is cancelled, and the following
                            // ThrowIfCancellationRequested then aborts the run.
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                        }
                        Log($"Testing minimum pan: {minPan} ... {result}", TRACE_INDENT_LEVEL1);

                        cancellationToken.ThrowIfCancellationRequested();

                        testCommand = new Command { CommandType = CommandType.PtzPan };
                        // Integer division truncates toward zero, so the middle is rounded. For
                        // example, min -180 and max 179 give -1 / 2 = 0.
                        testCommand.Params.Add(new ParamValuePairResponse(ParameterType.PtzPanPosition,
                            ((minPan + maxPan) / 2).ToString(CultureInfo.InvariantCulture)));
                        testCommand.Params.Add(new ParamValuePairResponse(ParameterType.EntityZeroBasedNumberU32,
                            entity.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));

                        result = await DoPtzCommand(ParameterType.PtzPanControlType, entity, testCommand.CommandType, testCommand, cancellationToken);
                        if (results.Status == ResultStatus.NoResult)
                        {
                            results.Status = result;
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                        }

                        Log($"    Testing middle pan: {(minPan + maxPan) / 2} ... {result}");

                        cancellationToken.ThrowIfCancellationRequested();

                        testCommand = new Command { CommandType = CommandType.PtzPan };
                        testCommand.Params.Add(new ParamValuePairResponse(ParameterType.PtzPanPosition,
                            maxPan.ToString(CultureInfo.InvariantCulture)));
                        testCommand.Params.Add(new ParamValuePairResponse(ParameterType.EntityZeroBasedNumberU32,
                            entity.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));

                        result = await DoPtzCommand(ParameterType.PtzPanControlType, entity, testCommand.CommandType,
                            testCommand, cancellationToken);
                        if (results.Status == ResultStatus.NoResult)
                        {
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                            results.Status = result;
                        }
                        Log($"Testing maximum pan: {(maxPan)} ... {result}", TRACE_INDENT_LEVEL1);

                        // Because the status is set only once, this stops the loop after the first
                        // entity whenever the first recorded reply was Failure.
                        if (results.Status == ResultStatus.Failure)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // Only the null case counts as a failure.
                    if (m_stateMachine.PtzCapsList != null)
                    {
                        LogNotSupported("PTZ capabilities list is empty.");
                        results.Status = ResultStatus.NotSupported;
                    }
                    else
                    {
                        LogFailure("PTZ capabilities list is null.");
                        results.Status = ResultStatus.Failure;
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation also lands here as an OperationCanceledException, so a cancelled
                // run is logged rather than thrown to the caller.
                Log(TestCaseException.GetErrorMessage(ex, results));
            }

            // Runs after both normal completion and a caught exception.
            PrintDriverTraces(cancellationToken);

            return results;
        }
    }
}
