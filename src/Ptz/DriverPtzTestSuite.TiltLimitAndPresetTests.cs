using System;
using System.Threading;
using System.Globalization;

using Genetec.DeviceIntegration.UnitDrivers.Interfaces;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;

namespace DriversTests.Ptz
{
    public abstract partial class DriverPtzTestSuite : DriverTestSuite
    {
        /// <summary>
        /// Verifies if GoToMinTilt command returns the expected response value.
        /// </summary>
        /// <param name="cancellationToken">Used to inform of test case cancellation.</param>
        /// <returns>A list of all results that are generated in this test suite.</returns>
        /// <exception cref="OperationCanceledException">If cancellation is requested throws an exception.</exception>
        [TestCaseDescription(Path = @"Compulsory.Extended.House", Order = 0)]
        public async System.Threading.Tasks.Task<AbsTestResult> GoMinTiltLimit(CancellationToken cancellationToken)
        {
            // Status starts as Testing and the object is returned on every path. Every exception
            // is caught below, so cancellation is logged instead of being thrown to the caller.
            TestResult testResult = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.Testing };
            try
            {
                if (m_stateMachine.PtzCapsList != null && m_stateMachine.PtzCapsList.Count > 0)
                {
                    foreach (EntityCaps ptzCap in m_stateMachine.PtzCapsList)
                    {
                        Log(TestingMotor + ptzCap.Name, 0);
                        // Both tilt limits are required. A motor lacking either ends the whole
                        // test as NotSupported, even if earlier motors were already driven, and
                        // the remaining motors are not tried.
                        if (!ptzCap.Params.TryGetValue(ParameterType.PtzMinTiltLimit, out int minTilt) || !ptzCap.Params.TryGetValue(ParameterType.PtzMaxTiltLimit, out int maxTilt))
                        {
                            LogNotSupported("Min and max tilt were not found in the PtzCaps", 0);
                            testResult.Status = ResultStatus.NotSupported;
                            return testResult;
                        }

                        // Sanity check to send the device to the minimum tilt
                        cancellationToken.ThrowIfCancellationRequested();
                        // Each motor gets three gotos in a fixed order: min, middle, max. The
                        // settle wait uses the token's wait handle, so cancelling cuts the
                        // m_operationWaitTime pause short and the next
                        // ThrowIfCancellationRequested throws.
                        Command gotoMinTiltCmd = new Command { CommandType = CommandType.CmdPtzGoto };
                        // Invariant culture keeps the number text free of locale formatting, such
                        // as a culture-specific minus sign for a negative limit.
                        gotoMinTiltCmd.Params.Add(new ParamValuePairResponse(ParameterType.PtzGotoVerticalPosition, minTilt.ToString(CultureInfo.InvariantCulture)));
                        // The zero-based entity number addresses the command to this motor rather
                        // than to the first one.
                        gotoMinTiltCmd.Params.Add(new ParamValuePairResponse(ParameterType.PtzCapsCommandEntityNumber, ptzCap.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        ResultStatus result = await DoPtzCommand(ParameterType.PtzCapsType, ptzCap, gotoMinTiltCmd.CommandType, gotoMinTiltCmd, cancellationToken);
                        if (testResult.Status == ResultStatus.Testing) // Cancel wait time if command has been aborted
                        {
                            // Wait until the device is finished moving.
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                            testResult.Status = result;
                        }
                        Log($"Testing minimum tilt: {minTilt} ... {result}", TRACE_INDENT_LEVEL1);

                        // Sanity check to send the device to the middle tilt
                        cancellationToken.ThrowIfCancellationRequested();
                        Command gotoMiddleTiltCmd = new Command { CommandType = CommandType.CmdPtzGoto };
                        // This is an integer midpoint, truncated toward zero. Min -90 and max 0
                        // give -45; min -45 and max 90 give 22.
                        gotoMiddleTiltCmd.Params.Add(new ParamValuePairResponse(ParameterType.PtzGotoVerticalPosition, ((minTilt + maxTilt) / 2).ToString(CultureInfo.InvariantCulture)));
                        gotoMiddleTiltCmd.Params.Add(new ParamValuePairResponse(ParameterType.PtzCapsCommandEntityNumber, ptzCap.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        result = await DoPtzCommand(ParameterType.PtzCapsType, ptzCap, gotoMiddleTiltCmd.CommandType, gotoMiddleTiltCmd, cancellationToken);
                        if (testResult.Status == ResultStatus.Testing) // Cancel wait time if command has been aborted
                        {
                            // Wait until the device is finished moving.
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                            testResult.Status = result;
                        }
                        // This uses the same expression as the command above, so the log shows the
                        // value actually sent.
                        Log($"Testing middle tilt: {(minTilt + maxTilt) / 2} ... {result}", TRACE_INDENT_LEVEL1);

                        // Sanity check to send the device to the maximum tilt
                        cancellationToken.ThrowIfCancellationRequested();
                        Command gotoMaxTiltCmd = new Command { CommandType = CommandType.CmdPtzGoto };
                        gotoMaxTiltCmd.Params.Add(new ParamValuePairResponse(ParameterType.PtzGotoVerticalPosition, maxTilt.ToString(CultureInfo.InvariantCulture)));
                        gotoMaxTiltCmd.Params.Add(new ParamValuePairResponse(ParameterType.PtzCapsCommandEntityNumber, ptzCap.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                        result = await DoPtzCommand(ParameterType.PtzCapsType, ptzCap, gotoMaxTiltCmd.CommandType, gotoMaxTiltCmd, cancellationToken);
                        if (testResult.Status == ResultStatus.Testing) // Cancel wait time if command has been aborted
                        {
                            // Wait until the device is finished moving.
                            cancellationToken.WaitHandle.WaitOne(m_operationWaitTime);
                            testResult.Status = result;
                        }
                        Log($"Testing maximum tilt: {maxTilt} ... {result}", TRACE_INDENT_LEVEL1);
                        // Only Failure stops the remaining motors. Any other stored status lets
                        // the loop go on to the next motor.
                        if (testResult.Status == ResultStatus.Failure)
                        {
                            break;  // Exit from the loop of all available Ptz motors if there was a failure on the current one
                        }
                    }
                }
                else
                {
                    // A null caps list is judged a Failure, while an empty one is NotSupported.
                    if (m_stateMachine.PtzCapsList != null)
                    {
                        // If the driver returns a success and doesn't required Ptz Caps then the test must skip this test.
                        LogNotSupported("PTZ capabilities list is empty.", 0);
                        testResult.Status = ResultStatus.NotSupported;
                    }
                    else
                    {
                        LogFailure("PTZ capabilities list is null.", 0);
                        testResult.Status = ResultStatus.Failure;
                    }
                }
            }
            catch (Exception ex)
            {
                // OperationCanceledException from ThrowIfCancellationRequested also lands here, so
                // the caller gets a result instead of the exception.
                Log(TestCaseException.GetErrorMessage(ex, testResult), 0);
            }

            // This runs both after normal completion and after a caught exception.
            PrintDriverTraces(cancellationToken);

            return testResult;
        }


        /// <summary>
        /// Verifies that we can issue GoToPreset commands.
        /// </summary>
        /// <param name="cancellationToken">Used to inform of test case cancellation.</param>
        /// <returns>A list of all results that are generated in this test suite.</returns>
        /// <exception cref="OperationCanceledException">If cancellation is requested throws an exception.</exception>
        [TestCaseDescription(Path = @"Compulsory.Extended.House", Order = 1)]
        public async System.Threading.Tasks.Task<AbsTestResult> GoPresets(CancellationToken cancellationToken)
        {
            // This has the same shape as GoMinTiltLimit: status starts as Testing, and null or
            // empty caps lists are judged the same way.
            TestResult testResult = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.Testing };
            try
            {
                if (m_stateMachine.PtzCapsList != null && m_stateMachine.PtzCapsList.Count > 0)
                {
                    foreach (EntityCaps ptzCap in m_stateMachine.PtzCapsList)
                    {
                        // If the device supports presets continue with the test
                        Log(TestingMotor + ptzCap.Name, TRACE_INDENT_LEVEL1);
                        // Both preset bounds are required. A motor lacking either ends the whole
                        // test as NotSupported, and no further motors are tried.
                        if (!ptzCap.Params.TryGetValue(ParameterType.PtzBasePreset, out int basePreset) || !ptzCap.Params.TryGetValue(ParameterType.PtzMaxPreset, out int maxPreset))
                        {
                            LogNotSupported("Base preset or max preset were not found in the PtzCaps", 0);
                            testResult.Status = ResultStatus.NotSupported;
                            return testResult;
                        }

                        // basePreset is inclusive and maxPreset exclusive, so base 1 and max 5
                        // visit presets 1 to 4. When maxPreset is not above basePreset, no preset
                        // command is sent for this motor.
                        for (int presetIndex = basePreset; presetIndex < maxPreset; ++presetIndex)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // Send the device to preset index
                            Command gotoPresetCmd = new Command { CommandType = CommandType.CmdPtzGotoPreset };
                            gotoPresetCmd.Params.Add(new ParamValuePairResponse(ParameterType.PtzGotoPresetId, presetIndex.ToString(CultureInfo.InvariantCulture)));
                            gotoPresetCmd.Params.Add(new ParamValuePairResponse(ParameterType.PtzCapsCommandEntityNumber, ptzCap.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                            // The settle wait after a preset is an eighth of m_operationWaitTime.
                            // With 2000 ms that is 250 ms, so presets 1 to 4 wait one second in
                            // all.
                            ResultStatus result = await DoPtzCommand(ParameterType.PtzCapsPresets, ptzCap, gotoPresetCmd.CommandType, gotoPresetCmd, cancellationToken);
                            if (testResult.Status == ResultStatus.Testing) // Cancel wait time if command has been aborted
                            {
                                // Wait a fraction of the wait time for the device to reach the preset.
                                cancellationToken.WaitHandle.WaitOne(m_operationWaitTime / 8);
                                testResult.Status = result;
                            }
                            
                            // Update the test progress
                            string stepName = $"Going to preset #{presetIndex}";
                            Log($"{stepName} ... {testResult.Status}", TRACE_INDENT_LEVEL1);
                            m_engine.ProgressStepName = stepName;
                            // This is an integer percentage of maxPreset, not of the visited
                            // range. Base 1 and max 5 report 20, 40, 60 and 80. Because
                            // presetIndex stays below maxPreset it never reaches 100, and it
                            // starts over for each motor.
                            m_engine.ProgressPercentage = presetIndex * 100 / maxPreset;

                            if (testResult.Status == ResultStatus.Failure) // Skip the remaining presets of this motor on failure
                            {
                                // This leaves only this motor's preset loop. Unlike
                                // GoMinTiltLimit, the next motor is still driven, and the Failure
                                // status stays in place.
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // A null caps list is judged a Failure, while an empty one is NotSupported.
                    if (m_stateMachine.PtzCapsList != null)
                    {
                        // If the driver returns a success and doesn't required Ptz Caps then the test must skip this test.
                        LogNotSupported("PTZ capabilities list is empty.", 0);
                        testResult.Status = ResultStatus.NotSupported;
                    }
                    else
                    {
                        LogFailure("PTZ capabilities list is null.", 0);
                        testResult.Status = ResultStatus.Failure;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(TestCaseException.GetErrorMessage(ex, testResult), 0);
            }

            PrintDriverTraces(cancellationToken);

            return testResult;
        }
    }
}
