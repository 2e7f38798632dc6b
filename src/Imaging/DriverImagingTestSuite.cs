/*
 * Defines an abstract imaging test suite that drives color settings on each video encoder of the
 * unit under test and grades whether the set operations succeed. Each single-setting test
 * (brightness, saturation, contrast) builds a result marked NotTested, then delegates to SetParam
 * with the matching support flag and value parameter. SetParam and ChangeAllTest walk the state
 * machine's video encoder caps list and send SetConfigParams through DoSetConfig. The result keeps
 * the status of the first set call it receives, and ends as NotSupported when no encoder
 * qualifies. Each test catches all exceptions into the result and then prints driver traces before
 * returning.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;

namespace DriversTests.Imaging
{
    /// <summary>
    /// Generic test suite for imaging
    /// </summary>
    [TestSuiteDescription(Name = "Driver Imaging Suite", Path = "Imaging", Order = 1)]
    [TestSuiteConfiguration(SupportedTests = new[] {
                                (int)TestOrder.ChangeAll
                                ,(int)TestOrder.ChangeBrightness
                                ,(int)TestOrder.ChangeContrast
                                ,(int)TestOrder.ChangeSaturation
                            }
                           ,UnsupportedTests = new int[] { })]
    public abstract class DriverImagingTestSuite : DriverTestSuite
    {
        #region Const Fields

        // A fragment with a leading space, meant to follow a setting name; none of the test
        // attributes shown here reference it.
        public const string TestDescription_DriverImagingSetParam    = " of the video encoder(s) to minimum, maximum and median value, then validate that no error is received";
        public const string TestDescription_DriverChangeBrightness   = "Set brightness of the video encoder(s) to minimum, maximum and median value, then validate that no error is received";
        public const string TestDescription_DriverChangeSaturation   = "Set saturation of the video encoder(s) to minimum, maximum and median value, then validate that no error is received";
        public const string TestDescription_DriverChangeContrast     = "Set contrast of the video encoder(s) to minimum, maximum and median value, then validate that no error is received";
        // The escaped line breaks put a blank line between the two sentences wherever the
        // description is displayed.
        public const string TestDescription_DriverChangeAll          = "Set simultaneously supported color settings (brightness, saturation and/or contrast) of the video to valid random values. \r\n\r\nThe test expects that no error is received";

        #endregion

        #region Public Test cases

        #region Test cases 5.3

        // Order casts TestOrder.ChangeBrightness, which is 2, because the enum starts at Undefined
        // = 0 and ChangeAll = 1.
        [TestDescription(
                            Name                       = "Change Brightness"
                           ,Description                = TestDescription_DriverChangeBrightness
                           ,RequirementLevel           = TestRequirementLevel.Mandatory
                           ,RequiredUnitState          = UnitStates.Found
                           ,Order                      = (int)TestOrder.ChangeBrightness
                           ,EDCPTestCaseId             = 2
                           ,RequiredCaps               = "Video/ChangeBrightness"
                           ,ExtensionOrDriverBased = true)
        ]
        public async Task<AbsTestResult> ChangeBrightnessTest(CancellationToken cancellationToken)
        {
            // Starting at NotTested lets SetParam tell that no set call has reported yet, so the
            // first returned status can be adopted.
            TestResult result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotTested };
            try
            {
                // The first flag only gates whether an encoder is exercised; the second is the
                // parameter actually written with the values 0, 100 and 50.
                await SetParam(ParameterType.VideoInput_BrightnessSupported, ParameterType.VideoInput_Brightness, "Brightness", result, cancellationToken);
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation thrown inside SetParam, ends the test
                // here, and the message is built against the same result object.
                Log(TestCaseException.GetErrorMessage(ex, result));
            }

            // Runs after both success and exception, so traces are printed for every outcome.
            PrintDriverTraces(cancellationToken);
            return result;
        }

        // Order resolves to 3 (TestOrder.ChangeSaturation).
        [TestDescription(
                            Name = "Change Saturation"
                           , Description = TestDescription_DriverChangeSaturation
                           , RequirementLevel = TestRequirementLevel.Mandatory
                           , RequiredUnitState = UnitStates.Found
                           , Order = (int)TestOrder.ChangeSaturation
                           , EDCPTestCaseId = 5
                           , RequiredCaps = "Video/ChangeSaturation"
                           , ExtensionOrDriverBased = true)
        ]
        public async Task<AbsTestResult> ChangeSaturationTest(CancellationToken cancellationToken)
        {
            TestResult result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotTested };
            try
            {
                // Same flow as the brightness test; only the parameter pair and the display name
                // differ.
                await SetParam(ParameterType.VideoInput_SaturationSupported, ParameterType.VideoInput_Saturation, "Saturation", result, cancellationToken);
            }
            catch (Exception ex)
            {
                Log(TestCaseException.GetErrorMessage(ex, result));
            }

            PrintDriverTraces(cancellationToken);
            return result;
        }

        // Order resolves to 4 (TestOrder.ChangeContrast).
        [TestDescription(
                            Name                       = "Change Contrast"
                           ,Description                = TestDescription_DriverChangeContrast
                           ,RequirementLevel           = TestRequirementLevel.Mandatory
                           ,RequiredUnitState          = UnitStates.Found
                           ,Order                      = (int)TestOrder.ChangeContrast
                           ,EDCPTestCaseId             = 3
                           ,RequiredCaps               = "Video/ChangeContrast"
                           ,ExtensionOrDriverBased = true)
        ]
        public async Task<AbsTestResult> ChangeContrastTest(CancellationToken cancellationToken)
        {
            TestResult result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotTested };
            try
            {
                // Same flow as the brightness test, using the contrast flag and value.
                await SetParam(ParameterType.VideoInput_ContrastSupported, ParameterType.VideoInput_Contrast, "Contrast", result, cancellationToken);
            }
            catch (Exception ex)
            {
                Log(TestCaseException.GetErrorMessage(ex, result));
            }

            PrintDriverTraces(cancellationToken);
            return result;
        }

        #endregion

        #endregion

        // Gets its outcome by mutating the passed result rather than returning one, so callers
        // must create it first and read its Status afterwards.
        public async Task SetParam(ParameterType requiredParameter,ParameterType parameter, string friendlyParamName, TestResult result, CancellationToken cancellationToken)
        {
            // Cleared as soon as one encoder supports the setting; if it is still set after the
            // loop, the result is forced to NotSupported unless it already holds Failure.
            bool allStreamNotSupported = true;
            // Three cases follow: a non-empty list is tested, an empty list is NotSupported, and a
            // null list is Failure.
            if (m_stateMachine.VideoEncoderCapsList != null && m_stateMachine.VideoEncoderCapsList.Count > 0)
            {
                foreach (EntityCaps vidEncoderCaps in m_stateMachine.VideoEncoderCapsList)
                {
                    LogAppend("Testing video encoder " + vidEncoderCaps.Name);
                    // Checked once per encoder before any set call, so cancellation stops the run
                    // between encoders and raises an exception to the calling test.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Encoders without the flag are only logged; they neither change the status
                    // nor block testing of the remaining encoders.
                    if(IsCommandSupported(vidEncoderCaps, requiredParameter))
                    {
                        allStreamNotSupported = false;
                        // A fresh SetConfigParams is built for each value so that each call
                        // carries exactly one parameter for this encoder.
                        SetConfigParams setConfig = new SetConfigParams { EntityGuid = vidEncoderCaps.Guid };
                        setConfig.Params.Add(new ParamValuePair(parameter, 0));

                        ResultStatus testResultStatus = await DoSetConfig(setConfig, cancellationToken);
                        // Only the first reported status is kept: if the minimum set returns
                        // Success and a later set returns Failure, the result stays Success and
                        // the later failure appears only in the log.
                        if (result.Status == ResultStatus.NotTested)
                        {
                            result.Status = testResultStatus;
                        }
                        // Logs the outcome of each individual set with its value, whatever status
                        // the result ended up keeping.
                        LogAppend(string.Format("{0} - Set {1} to minimum value: {2}", testResultStatus, friendlyParamName, 0), TRACE_INDENT_LEVEL1);

                        setConfig = new SetConfigParams { EntityGuid = vidEncoderCaps.Guid };
                        // 100 is used as the maximum and 0 as the minimum, the same 0 to 100 range
                        // ChangeAllTest draws its random values from.
                        setConfig.Params.Add(new ParamValuePair(parameter, 100));

                        testResultStatus = await DoSetConfig(setConfig, cancellationToken);
                        if (result.Status == ResultStatus.NotTested)
                        {
                            result.Status = testResultStatus;
                        }
                        LogAppend(string.Format("{0} - Set {1} to maximum value: {2}", testResultStatus, friendlyParamName, 100), TRACE_INDENT_LEVEL1);

                        setConfig = new SetConfigParams { EntityGuid = vidEncoderCaps.Guid };
                        // 50 is the midpoint of the 0 to 100 range and is the last value written,
                        // so it is the setting left on the encoder.
                        setConfig.Params.Add(new ParamValuePair(parameter, 50));

                        testResultStatus = await DoSetConfig(setConfig, cancellationToken);
                        if (result.Status == ResultStatus.NotTested)
                        {
                            result.Status = testResultStatus;
                        }
                        // Unlike the two earlier steps, this line uses Log rather than LogAppend.
                        Log(string.Format("{0} - Set {1} to middle value: {2}", testResultStatus, friendlyParamName, 50), TRACE_INDENT_LEVEL1);
                    }
                    else
                    {
                        // Prints the support flag's enum name, not the friendly name.
                        LogNotSupported(string.Format("Couldn't find parameter {0} or is set to false.", requiredParameter), TRACE_INDENT_LEVEL1);
                    }
                }
            }
            else if (m_stateMachine.VideoEncoderCapsList != null)
            {
                LogNotSupported("Video encoder caps list is empty.");
                // Empty is treated as the unit offering nothing to test, not as an error.
                result.Status = ResultStatus.NotSupported;
            }
            else
            {
                LogFailure("Video encoder caps list is null.");
                // A null list means the caps were never obtained, which counts as a failure.
                result.Status = ResultStatus.Failure;
            }

            // Also catches the empty-list case, which logs a second NotSupported line here and
            // keeps NotSupported; the Failure check preserves the null-list outcome.
            if (allStreamNotSupported && result.Status != ResultStatus.Failure)
            {
                LogNotSupported("None of the streams support changing " + friendlyParamName + ".");
                result.Status = ResultStatus.NotSupported;
            }
        }

        #region Public Test cases
        // Order resolves to 1 (TestOrder.ChangeAll); RequiredCaps names all three settings joined
        // by OR.
        [TestDescription(Name = "Change All", Description = TestDescription_DriverChangeAll,
            RequirementLevel = TestRequirementLevel.Mandatory, RequiredUnitState = UnitStates.Found, EDCPTestCaseId = 7,
            Order = (int)TestOrder.ChangeAll, RequiredCaps = "Video/ChangeSaturation OR Video/ChangeContrast OR Video/ChangeBrightness", ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> ChangeAllTest(CancellationToken cancellationToken)
        {
            TestResult result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotTested };
            // Same meaning as in SetParam: cleared when any encoder supports at least one of the
            // three settings.
            bool allStreamNotSupported = true;
            // The whole body sits in this try, so a cancellation at the top of the loop is caught
            // below like any other exception.
            try
            {
                if (m_stateMachine.VideoEncoderCapsList != null && m_stateMachine.VideoEncoderCapsList.Count > 0)
                {
                    foreach (EntityCaps vidEncoderCaps in m_stateMachine.VideoEncoderCapsList)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Builds a per-encoder summary so the chosen values and unsupported
                        // settings are logged together in one entry before the set call.
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("Testing video encoder " + vidEncoderCaps.Name);
                        // One SetConfigParams collects every supported setting, so all chosen
                        // values for this encoder go out in a single DoSetConfig call.
                        SetConfigParams setConfig = new SetConfigParams { EntityGuid = vidEncoderCaps.Guid };
                        // The encoder is tested if any one flag is supported; unsupported settings
                        // are left out of the request and noted in the summary.
                        if (IsCommandSupported(vidEncoderCaps, ParameterType.VideoInput_BrightnessSupported) ||
                            IsCommandSupported(vidEncoderCaps, ParameterType.VideoInput_SaturationSupported) ||
                            IsCommandSupported(vidEncoderCaps, ParameterType.VideoInput_ContrastSupported))
                        {
                            allStreamNotSupported = false;
                            // Drives all three random draws for this encoder.
                            Random rnd = new Random();

                            if (IsCommandSupported(vidEncoderCaps, ParameterType.VideoInput_BrightnessSupported))
                            {
                                // The upper bound of Next is exclusive, so values range from 0 to
                                // 100 inclusive, matching the range SetParam uses.
                                int rndBrightnessValue = rnd.Next(0, 101);
                                sb.AppendLine(string.Format("\tBrightness: {0}", rndBrightnessValue));
                                setConfig.Params.Add(new ParamValuePair(ParameterType.VideoInput_Brightness, rndBrightnessValue));
                            }
                            else
                            {
                                // Printing a line for each unsupported setting keeps the summary
                                // listing all three settings for every tested encoder.
                                sb.AppendLine("\tBrightness: NOT SUPPORTED - Couldn't find parameter VideoInput_Brightness or set to false.");
                            }

                            if (IsCommandSupported(vidEncoderCaps, ParameterType.VideoInput_SaturationSupported))
                            {
                                int rndSaturationValue = rnd.Next(0, 101);
                                sb.AppendLine(string.Format("\tSaturation: {0}", rndSaturationValue));
                                setConfig.Params.Add(new ParamValuePair(ParameterType.VideoInput_Saturation, rndSaturationValue));
                            }
                            else
                            {
                                sb.AppendLine("\tSaturation: NOT SUPPORTED - Couldn't find parameter VideoInput_SaturationSupported or set to false.");
                            }

                            if (IsCommandSupported(vidEncoderCaps, ParameterType.VideoInput_ContrastSupported))
                            {
                                int rndContrastValue = rnd.Next(0, 101);
                                sb.AppendLine(string.Format("\tContrast: {0}", rndContrastValue));
                                setConfig.Params.Add(new ParamValuePair(ParameterType.VideoInput_Contrast, rndContrastValue));
                            }
                            else
                            {
                                sb.AppendLine("\tContrast: NOT SUPPORTED - Couldn't find parameter VideoInput_ContrastSupported or set to false.");
                            }

                            // The summary is logged before sending, so the values appear in the
                            // log even if DoSetConfig throws.
                            LogAppend(sb.ToString());
                            // If, say, only brightness and contrast are supported, this single
                            // call carries those two pairs and omits saturation.
                            ResultStatus testResultStatus = await DoSetConfig(setConfig, cancellationToken);
                            // As in SetParam, only the first encoder's status is stored; later
                            // encoders are reported through the success and failure messages
                            // below.
                            if (result.Status == ResultStatus.NotTested)
                            {
                                result.Status = testResultStatus;
                            }
                            // Anything other than Success, including NotSupported, is logged as a
                            // failure message here.
                            if (testResultStatus == ResultStatus.Success)
                            {
                                LogSuccess("Changed custom imaging attributes successfully.");
                            }
                            else
                            {
                                LogFailure("Could not change custom imaging attributes successfully.");
                            }
                        }
                        else
                        {
                            // This encoder is skipped without touching the result; the flag check
                            // after the loop decides NotSupported when every encoder lands here.
                            LogNotSupported("Couldn't find parameters VideoInput_BrightnessSupported, VideoInput_SaturationSupported and VideoInput_ContrastSupported or they were set to false.");
                        }
                    }
                }
                else if (m_stateMachine.VideoEncoderCapsList != null)
                {
                    LogNotSupported("Video encoder caps list is empty.");
                    // Empty list gives NotSupported, mirroring SetParam.
                    result.Status = ResultStatus.NotSupported;
                }
                else
                {
                    LogFailure("Video encoder caps list is null.");
                    // Null list gives Failure, mirroring SetParam.
                    result.Status = ResultStatus.Failure;
                }

                // With no supported encoder, NotSupported replaces NotTested; a Failure from the
                // null-list case is kept.
                if (allStreamNotSupported && result.Status != ResultStatus.Failure)
                {
                    LogNotSupported("None of the streams support changing imaging attributes.");
                    result.Status = ResultStatus.NotSupported;
                }
            }
            catch (Exception ex)
            {
                // The message is built against the same result object that this method returns.
                Log(TestCaseException.GetErrorMessage(ex, result));
            }

            // Runs after the try and catch, so traces are printed for every outcome.
            PrintDriverTraces(cancellationToken);
            return result;
        }
        #endregion
        // Protected because the class is abstract; concrete suites pass their initialization
        // parameters and engine through to DriverTestSuite.
        protected DriverImagingTestSuite(InitializationParameters initializationParameters, TestEngine engine) : base(initializationParameters, engine) { }

        /// <summary>
        /// An enumeration of all test methods.
        /// </summary>
        protected enum TestOrder { Undefined = 0, ChangeAll, ChangeBrightness, ChangeSaturation, ChangeContrast };
    }

}
