using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;

namespace DriversTests.Ptz
{
    /// <summary>
    /// Test suite for the driver ptz.
    /// </summary>
    public abstract partial class DriverPtzTestSuite : DriverTestSuite
    {

        /// <summary>
        /// Test the DriverMethods.DoPanTilt.
        /// </summary>
        /// <returns></returns>
        private async Task<bool> DoPanTilt(string panSpeed, string tiltSpeed, int waitimeUntilStop, EntityCaps ptzCaps, AbsTestResult result, CancellationToken cancellationToken)
        {
            // Do the command
            Command cmd = new Command
            {
                CommandType = CommandType.PanTill
            };
            cmd.Params.Add(new ParamValuePairResponse(ParameterType.PanSpeed, panSpeed));
            cmd.Params.Add(new ParamValuePairResponse(ParameterType.TiltSpeed, tiltSpeed));
            // Uses the invariant culture so the motor number is formatted the same way on every
            // locale.
            cmd.Params.Add(new ParamValuePairResponse(ParameterType.MotorNumber, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
            ResultStatus resultStatus = await DoPtzCommand(ParameterType.PanTiltCommandCapability, ptzCaps, cmd.CommandType, cmd, cancellationToken);
            // The first non-success status is kept. A later success cannot overwrite an earlier
            // failure or Incomplete.
            if (result.Status == ResultStatus.Success)
            {
                result.Status = resultStatus;
                // Waits waitimeUntilStop milliseconds so the motors can move, and returns early if
                // the token is cancelled. This wait is skipped when the result has already failed.
                cancellationToken.WaitHandle.WaitOne(waitimeUntilStop);
            }
            var sb = new StringBuilder();
            sb.AppendLine("Starting Pan-Tilt");
            sb.AppendLine("Pan " + panSpeed + " ... " + resultStatus);
            sb.AppendLine("Tilt " + tiltSpeed + " ... " + resultStatus);
            Log(sb.ToString());
            m_engine.ProgressStepName = "Performing Pan: " + panSpeed + " / Tilt: " + tiltSpeed;

            // Stop the command
            cmd = new Command
            {
                CommandType = CommandType.StopPanTilt
            };
            cmd.Params.Add(new ParamValuePairResponse(ParameterType.MotorNumber, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
            // Stop is sent even when the start command failed, so the motor is not left moving.
            resultStatus = await DoPtzCommand(ParameterType.StopPanTiltCapability, ptzCaps, cmd.CommandType, cmd, cancellationToken);
            if (result.Status == ResultStatus.Success)
            {
                result.Status = resultStatus;
            }
            Log("Stopping Pan-Tilt...  " + resultStatus);
            return result.Status == ResultStatus.Success;
        }

        /// <summary>
        /// Send the specified command to the Driver and check if Success is returned so the Driver Caps is updated.
        /// </summary>
        /// <param name="supportedParameter">The driver supported parameter.</param>        
        /// <param name="ptzCaps">The current ptz caps (for motor number).</param>
        /// <param name="commandType">The type of command to send.</param>
        /// <param name="cmd">Uses the given command.</param>
        /// <param name="cancelToken">If set will stop the method (and the driver).</param>
        /// <returns>The result of the command.</returns>
        private async Task<ResultStatus> DoPtzCommand(ParameterType supportedParameter, EntityCaps ptzCaps, CommandType commandType, Command cmd, CancellationToken cancelToken)
        {
            if (m_stateMachine.UnitCaps == null)
            {
                LogFailure("Unit capabilities list is null.");
                return ResultStatus.Failure;
            }

            if (!IsCommandSupported(ptzCaps, supportedParameter))
            {
                LogNotSupported("Command is not supported.");
                // An unsupported command reports Incomplete rather than Failure. DoPanTilt still
                // returns false for it.
                return ResultStatus.Incomplete;
            }
            // Test one PTZ at a time starting with MotorNumber 0
            if (cmd == null)
            {
                cmd = new Command
                {
                    CommandType = commandType
                };
            }

            UnitDriverBase.ResponseMsg driverResponse = new UnitDriverBase.ResponseMsg();
            // The entity Guid is always set from ptzCaps, even on a command passed in by the
            // caller.
            cmd.EntityGuid = ptzCaps.Guid;

            await SendCommand(cmd, driverResponse, cancelToken);

            // Success needs both an OK driver response and OK traces.
            if (driverResponse.IsOk() && IsTraceOk())
            {
                return ResultStatus.Success;
            }
            PrintErrors(driverResponse);

            return ResultStatus.Failure;
        }

        /// <summary>
        /// Return true of the last send command traces contain the given one, does search only in the current test, return false if not found.
        /// </summary>
        /// <param name="traceMessage"></param>
        /// <returns></returns>
        private bool IsTraceContainedInLastCommand(string traceMessage)
        {
            // Takes a snapshot of the trace list before scanning it.
            var traces = m_driverTraces[m_currentTest].ToArray();
            // Scans from the newest trace backward. It stops at the most recent
            // EnterSendCommandTraceMessage, so only traces logged after the last send are
            // searched. An empty list returns false.
            for (int index = traces.Length - 1; index >= 0; --index)
            {
                if (traces[index] == EnterSendCommandTraceMessage)
                {
                    return false;
                }
                if (traces[index] == traceMessage)
                {
                    return true;
                }
            }
            return false;
        }

    }

}
