/*
 * Certification tests for a unit driver's audio support. Three tests walk the audio input caps
 * held by the shared state machine. Each one pushes every advertised data format, AAC sampling
 * rate or AAC bit rate to the driver, one value at a time, through DoSetConfig. The fourth test
 * asks each audio output for a stream URI per supported connection type and checks that the URI
 * parses as absolute. Every test starts its TestResult as Pending, stops iterating once the status
 * becomes Error, and logs any exception through TestCaseException. It then prints the driver
 * traces before returning the result.
 */
using ExtensionInterop;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DriversTests.Audio
{
    /// <summary>
    /// The suite runs fifth among suites, and SupportedTests lists the four TestOrder values
    /// declared below, so each test method here must keep its Order in that list.
    /// </summary>
    [TestSuiteDescription(Name = "Driver Audio Suite", Path = "Driver.Audio", Order = 5)]
    [TestSuiteConfigurationAttribute(SupportedTests = new[] { (int)TestOrder.ChangeInputBitRate, (int)TestOrder.ChangeInputDataFormat, (int)TestOrder.ChangeInputSamplingRate, (int)TestOrder.OutputGetStreamUri }, UnsupportedTests = new int[] { })]
    public abstract class DriverAudioTestSuite : DriverTestSuite
    {
        #region "Static descriptions"

        public const string TestDescription_DriverAudioIn_ForEachAudioIn = "For each audio inputs with more than one ";
        public const string TestDescription_DriverAudioIn_SetAll = " supported by Security Center, set sequentially all supported ";
        public const string TestDescription_DriverAudioIn_ExpectEnd = ". \r\n\r\nThe test expects that no error is received.";
        // Descriptions are const because attribute arguments must be compile-time constants, and
        // each TestDescription attribute below references one of these.
        public const string TestDescription_DriverAudio_ChangeInputDataFormat = "For each audio inputs with more than one audio data format supported by Security Center, set sequentially all supported data formats. \r\n\r\nThe test expects that no error is received.";
        public const string TestDescription_DriverAudio_ChangeInputSamplingRate = "For each audio inputs with more than one sampling rate supported by Security Center, set sequentially all supported AAC sampling rates. \r\n\r\nThe test expects that no error is received.";
        public const string TestDescription_DriverAudio_ChangeInputBitRate = "For each audio inputs with more than one bit rate supported by Security Center, set sequentially all supported AAC bit rates. \r\n\r\nThe test expects that no error is received.";
        public const string TestDescription_DriverAudio_OutputGetStreamUri = "For each audio outputs and supported connection type, get stream uri of the audio output entity. The test expects a well formed uri.";

        #endregion

        // These values set each test's Order attribute and fill the suite's SupportedTests list;
        // Undefined is assigned to no test.
        protected enum TestOrder
        {
            Undefined = 0,
            ChangeInputDataFormat = 1,
            ChangeInputSamplingRate = 2,
            ChangeInputBitRate = 3,
            OutputGetStreamUri = 4,
        }

        protected DriverAudioTestSuite(InitializationParameters initializationParameters, TestEngine engine)
            : base(initializationParameters, engine)
        {
        }

        // The unit must advertise both g711 and AAC data formats, since the test needs more than
        // one format to switch between.
        [TestDescription(Name = "ChangeInputDataFormat",
            Description = TestDescription_DriverAudio_ChangeInputDataFormat,
            EDCPTestCaseId = 4,
            RequirementLevel = TestRequirementLevel.Required,
            RequiredUnitState = UnitStates.FullyConfigured,
            Order = (int)TestOrder.ChangeInputDataFormat,
            RequiredCaps = "AudioIn/DataFormats/g711 AND AudioIn/DataFormats/AAC",
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> ChangeInputDataFormatTest(CancellationToken cancellationToken)
        {
            // Pending marks "no result yet", so the first DoSetConfig result can replace it.
            TestResult testResult = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription());
            testResult.Status = ResultStatus.Pending;
            Log("ChangeInputDataFormat");
            try
            {
                // A null list and an empty list are told apart in the else branch: empty means
                // NotSupported, null means Error.
                if (m_stateMachine.AudioInputCapsList != null && m_stateMachine.AudioInputCapsList.Any())
                {
                    foreach (var audioInputCaps in m_stateMachine.AudioInputCapsList)
                    {
                        Log($"Testing audio encoder {audioInputCaps.Name}");
                        // Level 1 nests the per-format log lines under the "Testing audio encoder"
                        // line.
                        int indentationLvl = 1;
                        // The value is read as a comma-separated list of format names.
                        string supportedDataFormats = audioInputCaps.Params[ParameterType.AudioIn_AudioDataFormats].Value;
                        if(!string.IsNullOrEmpty(supportedDataFormats))
                        {
                            // Split does not trim, so "g711, AAC" yields " AAC" with its leading
                            // space, and that string is sent to the driver as is.
                            var dataFormats = supportedDataFormats.Split(',');
                            // A single format leaves nothing to switch, so the status becomes
                            // NotSupported and break leaves the outer loop, skipping every
                            // remaining input.
                            if(dataFormats.Count() == 1)
                            {
                                LogNotSupported("Only one audio format is supported by the unit: " + dataFormats[0], indentationLvl);
                                testResult.Status = ResultStatus.NotSupported;
                                break;
                            }
                            else
                            {
                                foreach(var dataFormat in dataFormats)
                                {
                                    // Cancellation is checked before each set; the exception it
                                    // throws lands in the catch below.
                                    cancellationToken.ThrowIfCancellationRequested();

                                    // Each set changes only the data format parameter of this
                                    // input, addressed by the caps Guid.
                                    var setConfigParams = new SetConfigParams
                                    {
                                        EntityGuid = audioInputCaps.Guid,
                                        Params = { new ParamValuePairResponse(ParameterType.AudioIn_AudioDataFormats, dataFormat) }
                                    };
                                    ResultStatus result = await DoSetConfig(setConfigParams, cancellationToken);
                                    // Only a Pending status is replaced here. With formats
                                    // g711,AAC returning Success then Error, the status stays
                                    // Success and the loop goes on to the next input.
                                    if (testResult.Status == ResultStatus.Pending)
                                    {
                                        testResult.Status = result;
                                    }
                                    Log("Format: " + dataFormat + " ... " + result.ToString(), indentationLvl);

                                    // The inner loop stops only when the recorded status is Error.
                                    if (testResult.Status == ResultStatus.Error)
                                        break;
                                }
                            }
                        }

                        // This repeats the Error check so the break from the inner loop also ends
                        // the outer loop.
                        if (testResult.Status == ResultStatus.Error)
                            break;
                    }
                }
                else
                {
                    // An empty list means the unit has no audio inputs, reported as NotSupported;
                    // a null list means the caps were never obtained, reported as Error.
                    if(m_stateMachine.AudioInputCapsList != null)
                    {
                        LogNotSupported("AudioInput Caps List is empty.");
                        testResult.Status = ResultStatus.NotSupported;
                    }
                    else
                    {
                        LogFailure("AudioInput Caps List is null.");
                        testResult.Status = ResultStatus.Error;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation, ends the test here, and its message is
                // built with the current testResult.
                Log(TestCaseException.GetErrorMessage(ex, testResult));
            }

            // Traces are printed on every path, after the try/catch, so they appear even when the
            // test failed or was cancelled.
            PrintDriverTraces(cancellationToken);

            return testResult;
        }

        [TestDescription(Name = "ChangeInputSamplingRate",
            Description = TestDescription_DriverAudio_ChangeInputSamplingRate,
            EDCPTestCaseId = 5,
            RequirementLevel = TestRequirementLevel.Required,
            RequiredUnitState = UnitStates.FullyConfigured,
            Order = (int)TestOrder.ChangeInputSamplingRate,
            RequiredCaps = "AudioIn/SamplingRate",
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> ChangeInputSamplingRateTest(CancellationToken cancellationToken)
        {
            TestResult testResult = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription());
            testResult.Status = ResultStatus.Pending;

            Log("ChangeInputSamplingRate");
            try
            {
                if (m_stateMachine.AudioInputCapsList != null && m_stateMachine.AudioInputCapsList.Any())
                {
                    foreach (var audioInputCaps in m_stateMachine.AudioInputCapsList)
                    {
                        int indentationLvl = 1;

                        // Cancellation is checked once per input here and not per sampling rate
                        // inside the inner loop.
                        cancellationToken.ThrowIfCancellationRequested();

                        // Inputs without the AudioIn_SamplingRateSupported flag go to the
                        // NotSupported branch instead of being tested.
                        if (IsCommandSupported(audioInputCaps, ParameterType.AudioIn_SamplingRateSupported))
                        {
                            Log($"Testing audio encoder {audioInputCaps.Name}");

                            string supportedSamplingRates = null;
                            // The parameter entry is null-checked before Value is read, so a
                            // missing rate list falls through to the empty-string failure below.
                            if ((audioInputCaps.Params[ParameterType.AudioIn_AACSamplingRates]) != null)
                            {
                                supportedSamplingRates = audioInputCaps.Params[ParameterType.AudioIn_AACSamplingRates].Value;
                            }
                            if (!String.IsNullOrEmpty(supportedSamplingRates))
                            {
                                var samplingRates = supportedSamplingRates.Split(',');
                                foreach (var samplingRate in samplingRates)
                                {
                                    var setConfigParams = new SetConfigParams
                                    {
                                        EntityGuid = audioInputCaps.Guid,
                                        Params = { new ParamValuePairResponse(ParameterType.AudioIn_AACSamplingRate, samplingRate) }
                                    };

                                    ResultStatus result = await DoSetConfig(setConfigParams, cancellationToken);
                                    // A result replaces the status if nothing is recorded yet or
                                    // if it is Error. With rates r1,r2 returning Success then
                                    // Error, the status goes Pending → Success → Error and the
                                    // loop breaks.
                                    if (testResult.Status == ResultStatus.Pending || result == ResultStatus.Error)
                                    {
                                        testResult.Status = result;
                                    }

                                    Log("Sampling rate: " + samplingRate + " ... " + result.ToString(), indentationLvl);

                                    if (testResult.Status == ResultStatus.Error)
                                        break;
                                }
                            }
                            else
                            {
                                // Unlike the data format test, a missing or empty rate list is
                                // treated as a failure, not skipped.
                                LogFailure("Received empty string in param AudioInput_AACSamplingRates.", indentationLvl);
                                testResult.Status = ResultStatus.Error;
                            }
                        }
                        else
                        {
                            // This overwrites the status from earlier inputs: input A at Success
                            // followed by input B without the flag ends as NotSupported, unless a
                            // later input yields Error.
                            LogNotSupported("Couldn't find parameter AudioInput_SamplingRateSupported or is set to false.", indentationLvl);
                            testResult.Status = ResultStatus.NotSupported;
                        }

                        // Any Error on this input also ends the loop over the remaining inputs.
                        if (testResult.Status == ResultStatus.Error)
                            break;
                    }
                }
                else
                {
                    // This is the same null-versus-empty split as in the other input tests.
                    if(m_stateMachine.AudioInputCapsList != null)
                    {
                        LogNotSupported("AudioInput Caps List is empty.");
                        testResult.Status = ResultStatus.NotSupported;
                    }
                    else
                    {
                        LogFailure("AudioInput Caps List is null.");
                        testResult.Status = ResultStatus.Error;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(TestCaseException.GetErrorMessage(ex, testResult));
            }

            PrintDriverTraces(cancellationToken);

            return testResult;
        }

        // It has the same structure as the sampling rate test, but it uses the bit rate flag and
        // the AAC bit rate list; no EDCPTestCaseId is set.
        [TestDescription(Name = "ChangeInputBitRate",
            Description = TestDescription_DriverAudio_ChangeInputBitRate,
            RequirementLevel = TestRequirementLevel.Required,
            RequiredUnitState = UnitStates.FullyConfigured,
            Order = (int)TestOrder.ChangeInputBitRate,
            RequiredCaps = "AudioIn/BitRate",
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> ChangeInputBitRateTest(CancellationToken cancellationToken)
        {
            TestResult testResult = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription());
            testResult.Status = ResultStatus.Pending;
            Log("ChangeInputBitRate");
            try
            {
                if (m_stateMachine.AudioInputCapsList != null && m_stateMachine.AudioInputCapsList.Any())
                {
                    foreach (var audioInputCaps in m_stateMachine.AudioInputCapsList)
                    {
                        int indentationLvl = 1;

                        // Cancellation is checked per input only; the bit rate loop itself does
                        // not check it.
                        cancellationToken.ThrowIfCancellationRequested();

                        if (IsCommandSupported(audioInputCaps, ParameterType.AudioIn_BitRateSupported))
                        {
                            Log($"Testing audio encoder {audioInputCaps.Name}");

                            string bitRates = null;
                            // The entry is null-checked before Value is read, so a missing list
                            // reaches the LogFailure branch below.
                            if ((audioInputCaps.Params[ParameterType.AudioIn_AACBitRates]) != null)
                            {
                                bitRates = audioInputCaps.Params[ParameterType.AudioIn_AACBitRates].Value;
                            }

                            if ((!String.IsNullOrEmpty(bitRates)))
                            {
                                // Each comma-separated item is sent untrimmed as the AAC bit rate
                                // value.
                                var supportedBitRates = bitRates.Split(',');
                                foreach (var bitRate in supportedBitRates)
                                {
                                    var setConfigParams = new SetConfigParams
                                    {
                                        EntityGuid = audioInputCaps.Guid,
                                        Params = { new ParamValuePairResponse(ParameterType.AudioIn_AACBitRate, bitRate) }
                                    };
                                    ResultStatus result = await DoSetConfig(setConfigParams, cancellationToken);
                                    // Pending or Error results are recorded; a later Success never
                                    // overrides an Error, because the loop breaks on Error first.
                                    if (testResult.Status == ResultStatus.Pending || result == ResultStatus.Error)
                                    {
                                        testResult.Status = result;
                                    }
                                    Log("Bit rate: " + bitRate + " ... " + result.ToString(), indentationLvl);

                                    if (testResult.Status == ResultStatus.Error)
                                        break;
                                }
                            }
                            else
                            {
                                // An empty or missing bit rate list fails the test, just as in the
                                // sampling rate test.
                                LogFailure("Received empty string in param AudioInput_AACBitRates.", indentationLvl);
                                testResult.Status = ResultStatus.Error;
                            }

                        }
                        else
                        {
                            // This replaces any earlier non-Error status with NotSupported for an
                            // input that lacks the bit rate flag.
                            LogNotSupported("Couldn't find parameter AudioInput_BitRateSupported or is set to false.", indentationLvl);
                            testResult.Status = ResultStatus.NotSupported;
                        }

                        // An Error on one input stops testing all later inputs.
                        if (testResult.Status == ResultStatus.Error)
                            break;
                    }
                }
                else
                {
                    if(m_stateMachine.AudioInputCapsList != null)
                    {
                        LogNotSupported("AudioInput Caps list is empty.");
                        testResult.Status = ResultStatus.NotSupported;
                    }
                    else
                    {
                        LogFailure("AudioInput Caps list is null.");
                        testResult.Status = ResultStatus.Error;
                    }
                }
            }
            catch (Exception loException)
            {
                Log(TestCaseException.GetErrorMessage(loException, testResult));
            }

            PrintDriverTraces(cancellationToken);

            return testResult;
        }

        // The multicast port key is listed as a required configurable parameter because the test
        // reads it from the engine config for multicast_udp. The method is virtual so derived
        // suites can replace it.
        [TestDescription(Name = "Output - GetStreamUri",
            Description = TestDescription_DriverAudio_OutputGetStreamUri,
            RequirementLevel = TestRequirementLevel.Required,
            RequiredUnitState = UnitStates.FullyConfigured,
            Order = (int)TestOrder.OutputGetStreamUri,
            RequiredCaps = "AudioOut",
            ExtensionOrDriverBased = true,
            RequiredConfigurableParameters = new string[] { "Onvif.Audio.Multicast.Port" })]
        public virtual async Task<AbsTestResult> OutputGetStreamUriTest(CancellationToken cancellationToken)
        {
            TestResult testResult = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription());
            testResult.Status = ResultStatus.Pending;

            try
            {
                // Audio outputs come from the state machine's output caps list, which is separate
                // from the input list used above.
                if (m_stateMachine.AudioOutputCapsList != null && m_stateMachine.AudioOutputCapsList.Any())
                {
                    foreach (var audioOutput in m_stateMachine.AudioOutputCapsList)
                    {
                        int indentationLvl = 1;
                        cancellationToken.ThrowIfCancellationRequested();
                        Log("Testing Audio Output: " + audioOutput.Name);

                        // The connection type list is read from the
                        // AudioIn_SupportedConnectionTypes key on the output caps and split on
                        // commas without trimming; Value is used without a null check.
                        var supportedConnectionTypes = audioOutput.Params[ParameterType.AudioIn_SupportedConnectionTypes].Value.Split(',');
                        foreach (var connType in supportedConnectionTypes)
                        {
                            Log("Testing connection type: " + connType, indentationLvl);

                            // Only an exact, case-sensitive match with the multicast_udp enum name
                            // takes the configured port; every other type gets 80.
                            int udpPortNumber = connType == ConnectionType.multicast_udp.ToString()
                                ? m_engine.Config.GetInt("Onvif.Audio.Multicast.Port")
                                : 80;

                            string multicastAddress = string.Empty;
                            // This comparison ignores case, unlike the port choice above, so
                            // "MULTICAST_UDP" gets a multicast address but port 80.
                            if (string.Equals(connType, ConnectionType.multicast_udp.ToString(), StringComparison.CurrentCultureIgnoreCase))
                            {
                                // Each multicast connection type takes the next address from the
                                // provider; non-multicast types pass an empty address.
                                multicastAddress = m_multicastAddressProvider.GetNext();
                                LogInfo("Multicast Address: " + multicastAddress, indentationLvl);
                            }

                            // A new ResponseMsg is created for each call, and its contents are not
                            // read afterwards.
                            string sUri = await GetStreamUri(audioOutput, connType, udpPortNumber, multicastAddress, new UnitDriverBase.ResponseMsg(), cancellationToken);
                            // A failure here sets Error but does not break, so every connection
                            // type of every output is still tried and logged.
                            if (string.IsNullOrEmpty(sUri))
                            {
                                LogFailure("Stream uri received is null or empty.", indentationLvl);
                                testResult.Status = ResultStatus.Error;
                            }
                            else
                            {
                                if (Uri.IsWellFormedUriString(sUri, UriKind.Absolute))
                                {
                                    LogSuccess("Stream uri received is valid: " + sUri, indentationLvl);
                                }
                                else
                                {
                                    LogFailure("Stream uri received is not valid: " + sUri, indentationLvl);
                                    testResult.Status = ResultStatus.Error;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // No audio outputs gives NotSupported; a null output list gives Error.
                    if(m_stateMachine.AudioOutputCapsList != null)
                    {
                        LogNotSupported("AudioOutput Caps list is empty.");
                        testResult.Status = ResultStatus.NotSupported;
                    }
                    else
                    {
                        LogFailure("AudioOutput Caps list is null.");
                        testResult.Status = ResultStatus.Error;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including cancellation and a missing config value, end the whole
                // test here, and no remaining outputs are tried.
                Log(TestCaseException.GetErrorMessage(ex, testResult));
            }

            // Driver traces are printed after every path, before the result is returned.
            PrintDriverTraces(cancellationToken);

            return testResult;
        }
    }
}
