/*
 * Drives every PTZ entity's tilt motor to its minimum, middle and maximum positions and reports a
 * single status for the run. Entities and their tilt limits come from the shared state machine's
 * PtzCaps list, and each move is sent through DoPtzCommand using the tilt control-type parameter.
 * Only the first command reply that differs from NoResult becomes the status; every other reply is
 * only logged. Driver traces are printed at the end unless an entity has no tilt limits.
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
        /// Status starts as NoResult as a marker meaning no command has answered yet. The first
        /// reply that is not NoResult replaces it.
        /// </summary>
        public async Task<AbsTestResult> Motor_TestingTilt_Tests(CancellationToken cancellationToken)
        {
            var results = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription());
            results.Status = ResultStatus.NoResult;

            try
            {
                // Null and empty lists are separated here. The else branch reports them
                // differently.
                if ((m_stateMachine.PtzCapsList != null) && (m_stateMachine.PtzCapsList.Count > 0))
                {
                    foreach (var entity in m_stateMachine.PtzCapsList)
                    {
                        Log(TestingMotor + entity.Name);
                        // Every entity needs both PtzMinTilt and PtzMaxTilt. If either is missing,
                        // the method returns NotSupported immediately, dropping results from
                        // earlier entities and bypassing PrintDriverTraces.
                        if (!entity.Params.TryGetValue(ParameterType.PtzMinTilt, out int minTilt) ||
                                    !entity.Params.TryGetValue(ParameterType.PtzMaxTilt, out int maxTilt))
                        {
                            LogNotSupported($"Min and max tilt were not found in the PtzCaps");
                            results.Status = ResultStatus.NotSupported;
                            return results;
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        // The command holds the target tilt and the entity's zero-based index,
                        // formatted with the invariant culture so the values are culture-neutral
                        // strings.
                        var testCommand = new Command { CommandType = CommandType.PtzTilt };
                        testCommand.Params.Add(new ParamValuePairResponse(ParameterType.PtzTiltPos,
                            minTilt.ToString(CultureInfo.InvariantCulture)));
                        testCommand.Params.Add(new ParamValuePairResponse(ParameterType.EntityZeroBasedNumberU32,
                            entity.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));

                        var result = await DoPtzCommand(ParameterType.PtzTiltControlType, entity, testCommand.CommandType, testCommand, cancellationToken);
                        // After the first recorded status this block is skipped. Subsequent
                        // replies cannot overwrite it, and the operation wait is not repeated.
                        if (results.Status == ResultStatus.NoResult)
                        {
                            results.Status = result;
                            // Cancelling the token signals the wait handle, so this pause returns
                            // early. The next ThrowIfCancellationRequested then throws.
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                        }

                        Log($"Testing minimum tilt: {minTilt} ... {result}", TRACE_INDENT_LEVEL1);

                        cancellationToken.ThrowIfCancellationRequested();

                        testCommand = new Command { CommandType = CommandType.PtzTilt };
                        // The midpoint uses integer division truncating toward zero. For example,
                        // min -90 and max 45 give -45 / 2 = -22.
                        testCommand.Params.Add(new ParamValuePairResponse(ParameterType.PtzTiltPos,
                            ((minTilt + maxTilt) / 2).ToString(CultureInfo.InvariantCulture)));
                        testCommand.Params.Add(new ParamValuePairResponse(ParameterType.EntityZeroBasedNumberU32,
                            entity.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));

                        result = await DoPtzCommand(ParameterType.PtzTiltControlType, entity, testCommand.CommandType, testCommand, cancellationToken);
                        if (results.Status == ResultStatus.NoResult)
                        {
                            results.Status = result;
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                        }
                        Log($"Testing middle tilt: {((minTilt + maxTilt) / 2)} ... {result}", TRACE_INDENT_LEVEL1);

                        cancellationToken.ThrowIfCancellationRequested();

                        testCommand = new Command { CommandType = CommandType.PtzTilt };
                        testCommand.Params.Add(new ParamValuePairResponse(ParameterType.PtzTiltPos,
                            maxTilt.ToString(CultureInfo.InvariantCulture)));
                        testCommand.Params.Add(new ParamValuePairResponse(ParameterType.EntityZeroBasedNumberU32,
                            entity.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));

                        result = await DoPtzCommand(ParameterType.PtzTiltControlType, entity, testCommand.CommandType,
                            testCommand, cancellationToken);
                        if (results.Status == ResultStatus.NoResult)
                        {
                            results.Status = result;
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                        }
                        Log($"Testing maximum tilt: {(maxTilt)} ... {result}", TRACE_INDENT_LEVEL1);

                        // Because only the first reply is stored, a Failure there ends the loop
                        // after the first entity.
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
                // OperationCanceledException from cancellation is also caught here, so it is
                // logged instead of propagating.
                Log(TestCaseException.GetErrorMessage(ex, results));
            }

            // Executed whether the loop finished normally or an exception was caught.
            PrintDriverTraces(cancellationToken);

            return results;
        }
    }
}
