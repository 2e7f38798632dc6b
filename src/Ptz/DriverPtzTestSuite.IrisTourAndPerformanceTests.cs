/*
 * Runs PTZ certification tests against each PTZ entity the driver reports: turning auto iris off
 * and on, stopping preset tours, and timing 100 random zoom and pan/tilt moves. ForEachPtzTest
 * walks m_stateMachine.PtzCapsList and passes one shared result object through a per-entity
 * delegate. ForEachPtzPresetTest nests a preset-number loop inside that delegate. DoZoom sends a
 * zoom start and then a zoom stop, writing a status into the caller's result only while that
 * result is still Undefined, so the first status recorded is the one that sticks. The four tests
 * print the driver traces once their loops end, whether they finish normally or through a handled
 * exception.
 */
namespace DriversTests.Ptz
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;
    using System.Threading.Tasks;

    using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
    using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
    using Genetec.UnitCertificationTool.CertificationTestEngine;
    using Genetec.UnitCertificationTool.Utils;

    public abstract partial class DriverPtzTestSuite : DriverTestSuite
    {
        /// <summary>
        /// Test the execution of zoom command 
        /// </summary>
        /// <param name="zoomDirection">Zoom direction</param>
        /// <param name="speed">Motor speed</param>
        /// <param name="waitimeUntilStop">Wait time for the motor to stop</param>
        /// <param name="ptzCaps">PTZ capability</param>
        /// <param name="result">Test result</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if the result status is still undefined after the zoom start and stop</returns>
        private async Task<bool> DoZoom(string zoomDirection, PtzSpeed speed, int waitimeUntilStop, EntityCaps ptzCaps,
            AbsTestResult result, CancellationToken cancellationToken)
        {
            // Speed and entity number are formatted with the invariant culture so the text sent to
            // the driver does not depend on the machine's locale; the entity number is the
            // zero-based index from the capabilities.
            Command zoomCommand = new Command { CommandType = CommandType.ZoomCommand };
            zoomCommand.Params.Add(new ParamValuePairResponse(ParameterType.ZoomDirection, zoomDirection));
            zoomCommand.Params.Add(new ParamValuePairResponse(ParameterType.ZoomSpeed, speed.Speed.ToString(CultureInfo.InvariantCulture)));
            zoomCommand.Params.Add(new ParamValuePairResponse(ParameterType.EntityNumber, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
            // ZoomStartSupported is passed as the capability flag for this command; the returned
            // status is used below both for the log and for the result.
            var doPtzCommandStatus = await DoPtzCommand(ParameterType.ZoomStartSupported, ptzCaps, zoomCommand.CommandType, zoomCommand, cancellationToken);
            string logMessage = string.Format("Starting zoom {0} -> {1} : {2}", zoomDirection, speed.Name, speed.Speed);
            Log(logMessage);

            m_engine.ProgressStepName = logMessage;

            // Only a result that is still Undefined takes this status, so an earlier status set by
            // the caller is kept. The wait uses the token's wait handle: cancellation ends the
            // wait early without throwing, and otherwise the zoom runs for waitimeUntilStop
            // milliseconds (20 in the performance test).
            if (result.Status == ResultStatus.Undefined)
            {
                result.Status = doPtzCommandStatus;

                cancellationToken.WaitHandle.WaitOne(waitimeUntilStop);
            }

            LogAppend(string.Format("... {0}", doPtzCommandStatus));
            m_engine.ProgressStepName = logMessage;
            // The stop command is built and sent whatever the start returned, so a zoom that
            // started is always followed by a stop request.
            zoomCommand = new Command { CommandType = CommandType.ZoomStopCommand };
            zoomCommand.Params.Add(new ParamValuePairResponse(ParameterType.EntityNumber, ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));

            doPtzCommandStatus = await DoPtzCommand(ParameterType.ZoomStopSupported, ptzCaps, zoomCommand.CommandType, zoomCommand, cancellationToken);

            // Because the start status was already written if the result was Undefined, the stop
            // status only lands here when the start also returned Undefined.
            if (result.Status == ResultStatus.Undefined)
            {
                result.Status = doPtzCommandStatus;
            }

            Log(string.Format("Stopping zoom {0} ... {1}", zoomDirection, doPtzCommandStatus));

            if (result.Status == ResultStatus.Failed)
            {
                LogFailure("Stopping the test.");
            }

            // True only if neither the start nor the stop moved the status away from Undefined;
            // the performance test ignores this value and reads the shared result object instead.
            return (result.Status == ResultStatus.Undefined);
        }

        [TestDescription(
            Name = "SetAutoIrisOff",
            Description = "Turn auto iris off" + "\r\n\r\n" +
                "The test validate that no error is received.",
            RequirementLevel = TestRequirementLevel.Required,
            RequiredUnitState = UnitStates.Offline,
            Order = 25,
            RequiredCaps = PtzCaps.SpecificCmd,
            ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> SetAutoIrisOffTest(CancellationToken cancellationToken)
        {
            // The result starts Undefined so that the first entity's command status is written
            // into it; later entities' statuses are only logged unless a status is still
            // Undefined. The loop in ForEachPtzTest stops once the result is Failed.
            TestResult result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription());
            result.Status = ResultStatus.Undefined;

            return await ForEachPtzTest(
                result,
                cancellationToken,
                async (ptzCaps, cancel, testResult) =>
                {
                    // The specific command carries the enum name of IrisAutoDisable as its code,
                    // and the capability flag checked is PTZIrisManualSupported, matching the
                    // manual-iris meaning of disabling auto iris.
                    Command command = new Command { CommandType = CommandType.SpecificCommand };
                    command.Params.Add(
                        new ParamValuePairResponse(
                            ParameterType.PTZSpecificCommandCode,
                            PTZSpecificCommandCode.IrisAutoDisable.ToString()));
                    command.Params.Add(
                        new ParamValuePairResponse(
                            ParameterType.EntityNumber,
                            ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                    var commandResult = await DoPtzCommand(ParameterType.PTZIrisManualSupported, ptzCaps, command.CommandType, command, cancel);

                    // First status wins: an entity's status replaces the shared one only while it
                    // is still Undefined.
                    if (testResult.Status == ResultStatus.Undefined)
                    {
                        testResult.Status = commandResult;
                    }

                    Log(string.Format("Setting iris to manual ... {0}", commandResult), TRACE_INDENT_LEVEL1);
                    return testResult;
                });
        }

        [TestDescription(
            Name = "SetAutoIrisOn",
            Description = "Turn auto iris on" + "\r\n\r\n" +
                "The test validate that no error is received.",
            RequirementLevel = TestRequirementLevel.Required,
            RequiredUnitState = UnitStates.Offline,
            Order = 26,
            RequiredCaps = PtzCaps.SpecificCmd,
            ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> SetAutoIrisOnTest(CancellationToken cancellationToken)
        {
            TestResult result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription());
            result.Status = ResultStatus.Undefined;

            return await ForEachPtzTest(
                result,
                cancellationToken,
                async (ptzCaps, cancel, testResult) =>
                {
                    // Mirror of SetAutoIrisOffTest, using the IrisAutoEnable code and the
                    // PTZIrisAutoSupported flag.
                    Command command = new Command { CommandType = CommandType.SpecificCommand };
                    command.Params.Add(
                        new ParamValuePairResponse(
                            ParameterType.PTZSpecificCommandCode,
                            PTZSpecificCommandCode.IrisAutoEnable.ToString()));
                    command.Params.Add(
                        new ParamValuePairResponse(
                            ParameterType.EntityNumber,
                            ptzCaps.NumberZeroBased.ToString(CultureInfo.InvariantCulture)));
                    var commandResult = await DoPtzCommand(ParameterType.PTZIrisAutoSupported, ptzCaps, command.CommandType, command, cancel);

                    if (testResult.Status == ResultStatus.Undefined)
                    {
                        testResult.Status = commandResult;
                    }

                    Log("Setting iris to automatic ... " + commandResult, TRACE_INDENT_LEVEL1);
                    return testResult;
                });
        }

        [TestDescription(
            Name = "StopPresetTour",
            Description = "Stop operating preset tours",
            RequirementLevel = TestRequirementLevel.Required,
            RequiredUnitState = UnitStates.Offline,
            Order = 28,
            RequiredCaps = PtzCaps.PresetTour,
            ExtensionOrDriverBased = true,
            Obsolete = false)]
        public virtual async Task<AbsTestResult> StopPresetTourTest(CancellationToken cancellationToken)
        {
            TestResult result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription());
            result.Status = ResultStatus.Undefined;
            try
            {
                // This test loops over the entities itself rather than through ForEachPtzTest.
                // Each entity gets a capability check and a trace check, and every exception,
                // cancellation included, goes to the general catch below instead of being mapped
                // to Aborted.
                if (m_stateMachine.PtzCapsList != null && m_stateMachine.PtzCapsList.Count > 0)
                {
                    foreach (EntityCaps ptzCaps in m_stateMachine.PtzCapsList)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        Log(TestingMotor + ptzCaps.Name);

                        bool presetTourStopSupported;
                        // A missing flag and a false flag both give NotSupported and break out of
                        // the loop, so the entities after this one are not tried even if they
                        // support stopping tours.
                        if (!ptzCaps.Params.TryGetValue(ParameterType.PresetTourStopSupported, out presetTourStopSupported))
                        {
                            LogNotSupported("StopPresetTourSupported were not found in the PtzCaps");

                            result.Status = ResultStatus.NotSupported;
                            break;
                        }

                        if (!presetTourStopSupported)
                        {
                            LogNotSupported("Stop Preset Tour is not supported");

                            result.Status = ResultStatus.NotSupported;
                            break;
                        }

                        Command command = new Command { CommandType = CommandType.StopPresetTourCommand };

                        // The status returned here is only logged and never stored in the result;
                        // pass or fail is decided by the trace check that follows.
                        var commandResult = await DoPtzCommand(
                            ParameterType.PresetTourStopSupported,
                            ptzCaps,
                            command.CommandType,
                            command,
                            cancellationToken);

                        Log(string.Format("Stopping running tour ... {0}", commandResult), TRACE_INDENT_LEVEL1);

                        // The verdict depends on the driver's last command traces containing this
                        // exact text; without it the test fails and stops at this entity. When
                        // every entity passes, the status stays Undefined.
                        if (!IsTraceContainedInLastCommand("Info: OperatePresetTour Stop succeeded"))
                        {
                            LogFailure("Cannot stop running tour");
                            result.Status = ResultStatus.Failed;
                            break;
                        }
                    }
                }
                else if (m_stateMachine.PtzCapsList != null)
                {
                    // An empty list means there is nothing to test (NotSupported), while a null
                    // list is treated as a failure.
                    LogNotSupported("PTZ capabilities list is empty.");
                    result.Status = ResultStatus.NotSupported;
                }
                else
                {
                    LogFailure("PTZ capabilities list is null.");
                    result.Status = ResultStatus.Failed;
                }
            }
            catch (Exception e)
            {
                // Any exception ends the loop, including the OperationCanceledException from
                // ThrowIfCancellationRequested; its message, built together with the result, is
                // logged and the traces are still printed.
                Log(TestCaseException.GetErrorMessage(e, result));
            }

            PrintDriverTraces(cancellationToken);

            return result;
        }

        [TestDescription(
            Name = "PtzPerformance",
            Description = "Test unit performance to process 100 rapid consecutive commands and output elapsed time." + "\r\n\r\n" +
                "The test validate that no error is received.",
            RequirementLevel = TestRequirementLevel.Required,
            RequiredUnitState = UnitStates.Offline,
            Order = 29,
            RequiredCaps = PtzCaps.PanTilt +
                " AND " + PtzCaps.Zoom,
            ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> PtzPerformanceTest(CancellationToken cancellationToken)
        {
            // The composite result collects one intermediate result per iteration per entity. The
            // unseeded Random gives a different command and speed sequence on each run, and
            // startTime feeds the elapsed time logged at the end.
            CompositeTestResult testResult = new CompositeTestResult(GetTestSuiteNameAttribute(), GetTestDescription());
            Random rand = new Random();
            DateTime startTime = DateTime.UtcNow;

            try
            {
                if (m_stateMachine.PtzCapsList != null && m_stateMachine.PtzCapsList.Count > 0)
                {
                    foreach (EntityCaps ptzCaps in m_stateMachine.PtzCapsList)
                    {
                        // This single object is captured by every delegate built for this entity,
                        // so each DoZoom or DoPanTilt call writes its status into it; it is reset
                        // to Undefined before each iteration.
                        TestResult intermediateResult = new TestResult();

                        Log(TestingMotor + ptzCaps.Name);

                        List<PtzTestCommand> ptzCommands = new List<PtzTestCommand>();

                        // Commands are added only when IsCommandSupported accepts their capability
                        // flag. The zoom delegate always zooms wide and ignores speed2.
                        if (IsCommandSupported(ptzCaps, ParameterType.ZoomStartSupported))
                        {
                            // Add Zoom
                            ptzCommands.Add(async (speed1, speed2) => await DoZoom("wide", speed1, 20, ptzCaps, intermediateResult, cancellationToken));
                        }

                        // The pan/tilt delegates pass signed speed strings: the first value is pan
                        // and the second is tilt, with "0" meaning no movement on that axis. For
                        // example, with speed1.Speed 5 and speed2.Speed 3 this entry sends
                        // "5","-3", and the entry after it sends "5","3".
                        if (IsCommandSupported(ptzCaps, ParameterType.PTMoveSupported))
                        {
                            // Add Pan
                            ptzCommands.Add(
                                async (speed1, speed2) =>
                                await DoPanTilt(speed1.Speed.ToString(CultureInfo.InvariantCulture), "0", 20, ptzCaps, intermediateResult, cancellationToken));

                            // Add Tilt
                            ptzCommands.Add(
                                async (speed1, speed2) =>
                                await DoPanTilt("0", speed1.Speed.ToString(CultureInfo.InvariantCulture), 20, ptzCaps, intermediateResult, cancellationToken));

                            // Add Pan & Tilt
                            ptzCommands.Add(
                                async (speed1, speed2) =>
                                await DoPanTilt(speed1.Speed.ToString(CultureInfo.InvariantCulture), (-1 * speed2.Speed).ToString(CultureInfo.InvariantCulture), 20, ptzCaps, intermediateResult, cancellationToken));

                            ptzCommands.Add(
                                async (speed1, speed2) =>
                                await DoPanTilt(speed1.Speed.ToString(CultureInfo.InvariantCulture), speed2.Speed.ToString(CultureInfo.InvariantCulture), 20, ptzCaps, intermediateResult, cancellationToken));

                            ptzCommands.Add(
                                async (speed1, speed2) =>
                                await DoPanTilt((-1 * speed1.Speed).ToString(CultureInfo.InvariantCulture), speed2.Speed.ToString(CultureInfo.InvariantCulture), 20, ptzCaps, intermediateResult, cancellationToken));

                            ptzCommands.Add(
                                async (speed1, speed2) =>
                                await DoPanTilt((-1 * speed1.Speed).ToString(CultureInfo.InvariantCulture), (-1 * speed2.Speed).ToString(CultureInfo.InvariantCulture), 20, ptzCaps, intermediateResult, cancellationToken));

                            ptzCommands.Add(
                                async (speed1, speed2) =>
                                await DoPanTilt((-1 * speed1.Speed).ToString(CultureInfo.InvariantCulture), "0", 20, ptzCaps, intermediateResult, cancellationToken));

                            ptzCommands.Add(
                                async (speed1, speed2) =>
                                await DoPanTilt("0", (-1 * speed2.Speed).ToString(CultureInfo.InvariantCulture), 20, ptzCaps, intermediateResult, cancellationToken));

                            ptzCommands.Add(
                                async (speed1, speed2) =>
                                await DoPanTilt("0", (-1 * speed2.Speed).ToString(CultureInfo.InvariantCulture), 20, ptzCaps, intermediateResult, cancellationToken));
                        }

                        // An entity with no supported command records NotSupported and the loop
                        // moves on to the next entity.
                        if (ptzCommands.Count == 0)
                        {
                            testResult.AddIntermediateResult(ResultStatus.NotSupported);
                        }
                        else
                        {
                            // Each of the 100 iterations picks two random speeds and one random
                            // command; Random.Next(n) returns a value in 0..n-1, so the indexes
                            // stay in range. If m_ptzSpeeds is empty, Next(0) returns 0 and the
                            // indexing throws, which ends the test in the catch below.
                            for (int i = 0; i < 100; i++)
                            {
                                intermediateResult.Status = ResultStatus.Undefined;

                                PtzSpeed speed1 = m_ptzSpeeds[rand.Next(m_ptzSpeeds.Count)];
                                PtzSpeed speed2 = m_ptzSpeeds[rand.Next(m_ptzSpeeds.Count)];
                                int index = rand.Next(ptzCommands.Count);

                                // Commands are awaited one after another, so each start/wait/stop
                                // finishes before the next command is sent; no two commands run at
                                // the same time.
                                await ptzCommands[index].Invoke(speed1, speed2);
                                testResult.AddIntermediateResult(intermediateResult);

                                // A failure ends the 100-command loop for this entity only; the
                                // outer loop still tests the remaining entities.
                                if (intermediateResult.Status == ResultStatus.Failed)
                                {
                                    LogFailure("PTZ performance test failed to process rapid consecutive commands.", TRACE_INDENT_LEVEL1);
                                    break;
                                }

                                // Cancellation is checked after each command, so at most one more
                                // command runs once cancellation is requested, and the resulting
                                // exception is handled by the catch below.
                                cancellationToken.ThrowIfCancellationRequested();
                            }
                        }
                    }
                }
                else if (m_stateMachine.PtzCapsList != null)
                {
                    LogNotSupported("PTZ capabilities list is empty.");
                    testResult.AddIntermediateResult(ResultStatus.NotSupported);
                }
                else
                {
                    LogFailure("PTZ capabilities list is null.");
                    testResult.AddIntermediateResult(ResultStatus.Failed);
                }
            }
            catch (Exception e)
            {
                // Every exception, cancellation included, is logged here, and the elapsed time and
                // driver traces are still output.
                Log(TestCaseException.GetErrorMessage(e, testResult));
            }

            // The elapsed time covers every entity and includes each command's wait of about 20 ms
            // between start and stop, not only the driver round trips.
            Log(string.Format("Elapsed time: {0}", DateTime.UtcNow - startTime));

            PrintDriverTraces(cancellationToken);

            return testResult;
        }

        #region Protected Members

        /// <summary>
        /// For each ptz and execute test action on it
        /// </summary>
        /// <param name="result">Test result</param>
        /// <param name="cancellationToken">cancelation token</param>
        /// <param name="test">test function delegate</param>
        /// <returns>An awaitable task that returns an AbsTestResult</returns>
        protected async Task<AbsTestResult> ForEachPtzTest(AbsTestResult result, CancellationToken cancellationToken, Func<EntityCaps, CancellationToken, AbsTestResult, Task<AbsTestResult>> test)
        {
            // The result is threaded through each call: whatever object the delegate returns
            // becomes the result for the next entity, so a delegate may replace it. The loop stops
            // at the first entity that leaves the result Failed.
            try
            {
                if (m_stateMachine.PtzCapsList != null && m_stateMachine.PtzCapsList.Count > 0)
                {
                    foreach (EntityCaps ptzCaps in m_stateMachine.PtzCapsList)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        Log(TestingMotor + ptzCaps.Name);
                        result = await test(ptzCaps, cancellationToken, result);                            

                        if (result.Status == ResultStatus.Failed)
                        {
                            break;
                        }
                    }
                }
                else if (m_stateMachine.PtzCapsList != null)
                {
                    // An empty list gives NotSupported and a null list gives Failed; in both cases
                    // the delegate is never called.
                    LogNotSupported("PTZ capabilities list is empty.");
                    result.Status = ResultStatus.NotSupported;
                }
                else
                {
                    LogFailure("PTZ capabilities list is null.");
                    result.Status = ResultStatus.Failed;
                }
            }
            catch (OperationCanceledException)
            {
                // Only cancellation is caught here and mapped to Aborted. Any other exception
                // propagates to the caller, and in that case the driver traces below are not
                // printed.
                result.Status = ResultStatus.Aborted;
            }

            PrintDriverTraces(cancellationToken);

            return result;
        }

        /// <summary>
        /// For each ptz and each of its presets execute test action on it
        /// </summary>
        /// <param name="result">Test result</param>
        /// <param name="cancellationToken">cancelation token</param>
        /// <param name="test">test function delegate, called with the preset id</param>
        /// <returns>An awaitable task that returns an AbsTestResult</returns>
        protected async Task<AbsTestResult> ForEachPtzPresetTest(AbsTestResult result, CancellationToken cancellationToken, Func<EntityCaps, CancellationToken, AbsTestResult, int, Task<AbsTestResult>> test)
        {
            // Runs inside ForEachPtzTest, so entity iteration, cancellation mapping to Aborted,
            // and trace printing all come from there.
            return await ForEachPtzTest(result, cancellationToken, async (ptzCaps, cancel, testResult) =>
            {
                // Both bounds must be present as integers. When either is missing, this entity is
                // marked NotSupported and skipped; because ForEachPtzTest only breaks on Failed,
                // the next entity is still tried, and its delegate may overwrite that status.
                if (!ptzCaps.Params.TryGetValue(ParameterType.PtzBasePreset, out int basePreset) || !ptzCaps.Params.TryGetValue(ParameterType.PtzMaxPreset, out int maxPreset))
                {
                    LogNotSupported("Base preset or max preset were not found in the PtzCaps");
                    testResult.Status = ResultStatus.NotSupported;
                    return testResult;
                }

                // The range is half-open: with base 1 and max 5, presets 1, 2, 3 and 4 are tested.
                // When max is not above base, no preset is tried and the status is left unchanged.
                // A Failed status stops this entity's presets, and ForEachPtzTest then stops the
                // remaining entities as well.
                for (int presetId = basePreset; presetId < maxPreset && testResult.Status != ResultStatus.Failed; ++presetId)
                {
                    // A cancellation thrown here is caught by ForEachPtzTest and turns the result
                    // into Aborted.
                    cancel.ThrowIfCancellationRequested();
                    testResult = await test(ptzCaps, cancel, testResult, presetId);
                    Log($"Preset #{presetId} ... {testResult.Status}", TRACE_INDENT_LEVEL1);
                }

                return testResult;
            });
        }

        #endregion
    }
}
