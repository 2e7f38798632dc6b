/*
 * Certification test suite that changes a unit's video stream settings through the driver and
 * records whether each change is accepted. Every test walks the encoder capability list held by
 * the state machine and keeps each encoder's sub-entities that are video streams and not marked
 * unready. For each such stream it builds a SetConfigParams for the stream's Guid and passes it to
 * DoSetConfig. The returned statuses fold into one TestResult that starts as NotSupported: a
 * Failure sticks, and otherwise the latest status wins. An empty encoder list yields Success and a
 * null list yields Failure. SetupAsync must run before ChangeVideoQualityTest, because that test
 * reads the preset qualities setup creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using TestCoverageGenerator;
using Genetec.UnitCertificationTool.Utils;

namespace DriversTests.Video
{
    /// <summary>
    /// Registers the suite under the Driver.Video path with Order 7. SupportedTests casts every
    /// TestOrder member except Undefined and Last to int, and each number equals the Order value
    /// that one test method declares in its TestDescription attribute.
    /// </summary>
    [TestSuiteDescription(Name = "Driver Video Suite", Path = "Driver.Video", Order = 7)]
    [TestSuiteConfiguration(SupportedTests = new[] { (int)TestOrder.ChangeBitRate, (int)TestOrder.ChangeFrameRate, (int)TestOrder.ChangeKeyframeIntervalImages, (int)TestOrder.ChangeKeyframeIntervalSeconds, (int)TestOrder.ChangeVideoQuality, (int)TestOrder.ChangeVideoResolution, (int)TestOrder.SetCustomVideoQuality }, UnsupportedTests = new int[] { })]
    public abstract class DriverVideoTestSuite : DriverTestSuite
    {
        #region Test suite definition
        // Gives each test a stable integer for the attributes. Undefined takes 0, so
        // ChangeVideoResolution is 1 and SetCustomVideoQuality is 7. The seven values between the
        // two sentinels are the ones cast into SupportedTests and into each test's Order property.
        protected enum TestOrder
        {
            /// <summary>
            /// Holds 0, the default value of any uninitialized TestOrder, so no test method shares
            /// the default.
            /// </summary>
            Undefined,
            ChangeVideoResolution,
            ChangeVideoQuality,
            ChangeFrameRate,
            ChangeBitRate,
            ChangeKeyframeIntervalSeconds,
            ChangeKeyframeIntervalImages,
            SetCustomVideoQuality,
            /// <summary>
            /// Sentinel after the last real test; it is not in SupportedTests and no test method
            /// uses it as its Order.
            /// </summary>
            Last
        }

        // These texts feed the Description argument of the TestDescription attributes, and they
        // are const because attribute arguments must be compile-time constants. Each text ends
        // with the same expectation sentence after a blank line.
        public const string TestDescription_DriverVideo_DefaultValidation = " \r\n\r\nThe test expects that no error is received.";
        public const string TestDescription_DriverVideo_ChangeVideoResolution = "For each stream, set video resolution of the unit to lowest and highest supported resolution. \r\n\r\nThe test expects that no error is received.";
        public const string TestDescription_DriverVideo_ChangeQuality = "For each stream, set video quality of the unit to Full motion, High, Medium-high, Low and Very Low quality. \r\n\r\nThe test expects that no error is received.";
        public const string TestDescription_DriverVideo_ChangeFramerate = "For each stream, set framerate of the unit to minimum, median and maximum supported framerate. \r\n\r\nThe test expects that no error is received.";
        public const string TestDescription_DriverVideo_ChangeBitrate = "For each stream, set bitrate of the unit to minimum, half-max and maximum bitrate values. \r\n\r\nThe test expects that no error is received.";
        // The 1, 10 and 20 second values stated here are the literal strings sent through the
        // GopSize parameter in ChangeKeyframeIntervalSecondsTest.
        public const string TestDescription_DriverVideo_ChangeKeyFrameIntervalSec = "For each stream, set key frame interval of the unit to 1, 10 and 20 seconds. \r\n\r\nThe test expects that no error is received.";
        // The 1, 300 and 600 image values stated here are the literal strings sent through the
        // IPFrameInterval parameter in ChangeKeyframeIntervalImagesTest.
        public const string TestDescription_DriverVideo_ChangeKeyFrameIntervalImage = "For each stream, set key frame interval of the unit to 1, 300 and 600 images. \r\n\r\nThe test expects that no error is received.";
        // The custom test draws one random bitrate, one listed frame rate and, when supported, one
        // keyframe interval per stream, and sends them together in a single configuration request.
        public const string TestDescription_DriverVideo_ChangeCustomQuality = "For each stream, set video quality to Custom with random value of framerate, bitrate and keyframe. \r\n\r\nThe test expects that no error is received.";

        #endregion

        // Preset qualities filled in SetupAsync and read only by ChangeVideoQualityTest. The field
        // stays null until SetupAsync has run, so the quality test relies on setup having
        // completed first.
        private List<VideoQuality> m_videoQualitiesList;

        // Passes both arguments unchanged to DriverTestSuite. The state machine, engine, logging
        // helpers and DoSetConfig that the tests call come from the base class hierarchy, not from
        // this class.
        protected DriverVideoTestSuite(InitializationParameters initializationParameters, TestEngine engine)
            : base(initializationParameters, engine)
        {
        }

        // Runs the base setup to completion before building the preset list, so whatever the base
        // prepares is in place first. The list is rebuilt on every call, so repeated setups do not
        // accumulate duplicate presets.
        public override async Task SetupAsync(CancellationToken cancellationToken)
        {
            await base.SetupAsync(cancellationToken);

            // Five presets ordered from highest to lowest frame rate and bitrate. In each preset
            // gopSize is a frame count equal to frameRate times gopSizeSecond: 30 × 3 = 90, 15 × 4
            // = 60, 10 × 8 = 80, 4 × 10 = 40 and 2 × 20 = 40. The quality test sends the frame
            // count under IPFrameInterval and the seconds under GopSize.
            m_videoQualitiesList = new List<VideoQuality>
                {
                    new VideoQuality(name: "Full motion quality", frameRate: 30, bitRate: 4096, gopSize: 90, gopSizeSecond: 3),
                    new VideoQuality(name: "High quality", frameRate: 15, bitRate: 2048, gopSize: 60, gopSizeSecond: 4),
                    new VideoQuality(name: "Medium-high quality", frameRate: 10, bitRate: 800, gopSize: 80, gopSizeSecond: 8),
                    new VideoQuality(name: "Low quality", frameRate: 4, bitRate: 256, gopSize: 40, gopSizeSecond: 10),
                    new VideoQuality(name: "Very low quality", frameRate: 2, bitRate: 200, gopSize: 40, gopSizeSecond: 20)
                };
        }

        #region TestCases

        /// <summary> 
        /// Obtains video encoder capabilities, checks for ResolutionList and set resolution with first and last resolutions in that collection. 
        /// </summary>
        [TestDescription(Name = "ChangeVideoResolution", Description = TestDescription_DriverVideo_ChangeVideoResolution, RequirementLevel = TestRequirementLevel.Mandatory, EDCPTestCaseId = 2, SatisfiedConstraints = new[] { TestConstraintId.ChangeQuality }, RequiredCaps = "Video/ChangeResolution", RequiredUnitState = UnitStates.Started, Order = (int)TestOrder.ChangeVideoResolution, ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> ChangeVideoResolutionTest(CancellationToken cancellationToken)
        {
            // Tries the first and last listed resolutions on every ready stream. Starting at
            // NotSupported lets the encoder-level check after the stream loop tell whether any
            // stream produced a real status. Each DoSetConfig status then replaces it unless a
            // Failure has already been recorded.
            TestResult result = new TestResult(this.GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotSupported };

            // Any exception inside, including the OperationCanceledException from
            // ThrowIfCancellationRequested, is caught below. The method therefore still prints
            // traces and returns a result instead of throwing.
            try
            {
                // Three cases: a non-empty list runs the test, an empty list counts as Success
                // with a not-supported note, and a null list counts as Failure.
                if (m_stateMachine.VideoEncoderCapsList != null && m_stateMachine.VideoEncoderCapsList.Count > 0)
                {
                    int indexEncoder = 0;
                    // Declared outside the encoder loop, so once a stream of any encoder had two
                    // or more resolutions, the flag stays true for every later encoder as well.
                    bool fHasMultipleResolutions = false;
                    foreach (EntityCaps videoEncoderCaps in m_stateMachine.VideoEncoderCapsList)
                    {
                        LogAppend($"Testing video encoder {videoEncoderCaps.Name}");
                        indexEncoder++;

                        int indexStream = 0;
                        // Keeps sub-entities of type VideoInput_Stream whose IsReady parameter is
                        // either absent, or present and readable as true. A stream whose IsReady
                        // is false, or cannot be read as a boolean, is skipped entirely.
                        List<EntityCaps> streams = videoEncoderCaps.SubEntities.FindAll(sub => sub.Type == EntityType.VideoInput_Stream && (!sub.Params.TryGetValue(ParameterType.VideoInput_Stream_IsReady, out ParamValuePair isReady) || (isReady.TryGetBoolValue(out bool ready) && ready)));

                        foreach (EntityCaps stream in streams)
                        {
                            // Checked once per stream before any request, so a pending
                            // cancellation ends the test between streams through the catch.
                            cancellationToken.ThrowIfCancellationRequested();
                            indexStream++;

                            if (m_stateMachine.VideoEncoderCapsList != null)
                            {
                                // Positions are 1-based, so the step reads, for example, Encoder A
                                // (2 of 2) > Stream B (3 of 4).
                                m_engine.ProgressStepName = string.Format("ChangeVideoResolutionTest > Encoder {0} ({1} of {2}) > Stream {3} ({4} of {5})", videoEncoderCaps.Name, indexEncoder, m_stateMachine.VideoEncoderCapsList.Count, stream.Name, indexStream, streams.Count);
                                // Gives the percent completed before this stream, using integer
                                // division. With 2 encoders and 4 streams, encoder 2 and stream 3
                                // give 1*100/2 + (2*100/4)/2 = 50 + 25 = 75. The loop body only
                                // runs when streams is non-empty, so streams.Count is never zero
                                // here.
                                m_engine.ProgressPercentage = (indexEncoder - 1) * 100 / m_stateMachine.VideoEncoderCapsList.Count + ((indexStream - 1) * 100 / streams.Count) / m_stateMachine.VideoEncoderCapsList.Count;
                            }

                            LogAppend($"Testing stream {stream.Name}", TRACE_INDENT_LEVEL1);

                            // The capability value is a comma-separated list. Only its first and
                            // last entries are sent, in the order the capability reports them. A
                            // single value, or an empty string, splits into one element and takes
                            // the warning branch.
                            string[] resolutions = stream.Params[ParameterType.VideoInput_Stream_AvailResolutions].Value.Split(',');

                            if (resolutions.Length > 1)
                            {
                                fHasMultipleResolutions = true;
                                SetConfigParams setConfigParams = new SetConfigParams();
                                // The first request carries only the first listed resolution for
                                // this stream's Guid.
                                setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_Resolution, resolutions[0]));
                                setConfigParams.EntityGuid = stream.Guid;
                                ResultStatus status = await DoSetConfig(setConfigParams, cancellationToken);

                                // Failure is sticky; otherwise the newest status wins. For
                                // example, the sequence Success, Failure, Success leaves Failure,
                                // while NotSupported followed by Success leaves Success.
                                if (result.Status != ResultStatus.Failure)
                                {
                                    result.Status = status;
                                }

                                // Collects both outcomes and logs them as one entry at indent
                                // level 2 after the second call.
                                StringBuilder testDetails = new StringBuilder();
                                testDetails.AppendLine($"Setting resolution {resolutions[0]}... {status}");

                                cancellationToken.ThrowIfCancellationRequested();
                                // A fresh SetConfigParams per request, so the second call carries
                                // only the last resolution and not both.
                                setConfigParams = new SetConfigParams();
                                setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_Resolution, resolutions[resolutions.Length - 1]));
                                setConfigParams.EntityGuid = stream.Guid;
                                status = await DoSetConfig(setConfigParams, cancellationToken);

                                if (result.Status != ResultStatus.Failure)
                                {
                                    result.Status = status;
                                }

                                testDetails.Append($"Setting resolution {resolutions[resolutions.Length - 1]}... {status}");
                                Log(testDetails.ToString(), 2);
                            }
                            else
                            {
                                // Leaves result.Status untouched. If every stream lands here, the
                                // encoder-level check below can still turn NotSupported into
                                // Success.
                                LogWarning(string.Format("Could not test because the capabilities only reported {0} resolutions.", resolutions.Length), TRACE_INDENT_LEVEL1);
                            }
                        }

                        // Runs after each encoder's stream loop. When no stream so far had two or
                        // more resolutions and the status is still NotSupported, the test counts
                        // as passed. An encoder whose streams each report one resolution, or that
                        // has no ready streams, therefore ends with Success.
                        if (!fHasMultipleResolutions && result.Status == ResultStatus.NotSupported)
                        {
                            result.Status = ResultStatus.Success;
                        }
                    }
                }
                else
                {
                    if (m_stateMachine.VideoEncoderCapsList != null)
                    {
                        LogNotSupported("Video encoder capabilities list is empty.");
                        result.Status = ResultStatus.Success;
                    }
                    else
                    {
                        LogFailure("Video encoder capabilities list is null.");
                        result.Status = ResultStatus.Failure;
                    }
                }
            }
            catch (Exception exception)
            {
                // Hands both the exception and the result to GetErrorMessage and logs the returned
                // text. The same result object is then returned below.
                Log(TestCaseException.GetErrorMessage(exception, result));
            }

            // Reached on every path: a completed run, the empty or null branches, or a caught
            // exception. Driver traces are therefore printed before the result goes back.
            PrintDriverTraces(cancellationToken);
            return result;
        }

        /// <summary>
        /// Obtains stream capabilities and set Video Quality of the stream for the different qualities available.
        /// </summary>
        [TestDescription(Name = "ChangeVideoQuality", Description = TestDescription_DriverVideo_ChangeQuality, RequirementLevel = TestRequirementLevel.Mandatory, SatisfiedConstraints = new[] { TestConstraintId.ChangeQuality }, EDCPTestCaseId = 7, RequiredCaps = "Video/ChangeBitRate", RequiredUnitState = UnitStates.Started, Order = (int)TestOrder.ChangeVideoQuality, ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> ChangeVideoQualityTest(CancellationToken cancellationToken)
        {
            // Sends each matching preset quality to every ready stream. Unlike the resolution
            // test, no encoder-level fallback follows the stream loop. If streams exist but no
            // preset fits any of them, the status therefore stays NotSupported.
            TestResult result = new TestResult(this.GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotSupported };

            try
            {
                if (m_stateMachine.VideoEncoderCapsList != null && m_stateMachine.VideoEncoderCapsList.Count > 0)
                {
                    int indexEncoder = 0;
                    foreach (EntityCaps videoEncoderCaps in m_stateMachine.VideoEncoderCapsList)
                    {
                        LogAppend($"Testing video encoder {videoEncoderCaps.Name}");
                        indexEncoder++;
                        int indexStream = 0;

                        // Same ready-stream filter as the other tests: the IsReady parameter must
                        // be absent or read as true.
                        List<EntityCaps> streams = videoEncoderCaps.SubEntities.FindAll(sub => sub.Type == EntityType.VideoInput_Stream && (!sub.Params.TryGetValue(ParameterType.VideoInput_Stream_IsReady, out ParamValuePair isReady) || (isReady.TryGetBoolValue(out bool ready) && ready)));

                        // This loop has no per-stream cancellation check or step name. Progress is
                        // instead updated for each preset inside the inner loop.
                        foreach (EntityCaps stream in streams)
                        {
                            indexStream++;
                            LogAppend($"Testing stream {stream.Name}", TRACE_INDENT_LEVEL1);

                            // Both bitrate limits must be readable as ints before any preset is
                            // tried. They bound the inclusive bitrate check below.
                            if (!stream.Params.TryGetValue(ParameterType.VideoInput_Stream_MinBitRate, out int minBitrate) || !stream.Params.TryGetValue(ParameterType.VideoInput_Stream_MaxBitRate, out int maxBitrate))
                            {
                                LogNotSupported("Min bitrate or max bitrate were not found in the StreamCaps.");
                                // Turns NotSupported into Success but keeps any status already
                                // recorded. A Failure from an earlier stream survives, and a
                                // stream without limits cannot on its own make the test fail.
                                result.Status = result.Status == ResultStatus.NotSupported ? ResultStatus.Success : result.Status;
                                continue;
                            }
                            // Available frame rates as strings. A preset is only sent when its
                            // frame rate equals one of these entries parsed as an int.
                            string[] frameRates = stream.Params[ParameterType.VideoInput_Stream_AvailFrameRate].Value.Split(',');

                            StringBuilder testDetails = new StringBuilder();
                            // 1-based position of the preset being considered, used only for the
                            // progress value.
                            int currentQualityIndex = 0;
                            foreach (VideoQuality videoQuality in m_videoQualitiesList)
                            {
                                currentQualityIndex++;

                                if (m_stateMachine.VideoEncoderCapsList != null)
                                {
                                    // Three nested shares, each computed with integer division.
                                    // With 2 encoders, 4 streams and 5 presets, encoder 1, stream
                                    // 2 and preset 3 give 2*100/2/4/5 = 5, plus 1*100/2/4 = 12,
                                    // plus 0, for 17 percent.
                                    m_engine.ProgressPercentage =
                                        (currentQualityIndex - 1) * 100 / m_stateMachine.VideoEncoderCapsList.Count / streams.Count / m_videoQualitiesList.Count +
                                        (indexStream - 1) * 100 / m_stateMachine.VideoEncoderCapsList.Count / streams.Count +
                                        (indexEncoder - 1) * 100 / m_stateMachine.VideoEncoderCapsList.Count;
                                }

                                // A preset applies only when its bitrate lies within minBitrate to
                                // maxBitrate inclusive and its frame rate is listed. For min 256,
                                // max 2048 and rates 5,10,15,30: Full motion fails on 4096, High
                                // and Medium-high are sent, and Low and Very low fail on frame
                                // rate. int.Parse throws on a non-numeric entry, which ends the
                                // test through the catch.
                                if (minBitrate <= videoQuality.BitRate &&
                                    maxBitrate >= videoQuality.BitRate &&
                                    frameRates.Any(f => int.Parse(f) == videoQuality.FrameRate))
                                {
                                    // The request targets the stream by Guid and is rebuilt for
                                    // every preset, so no parameters carry over from the previous
                                    // preset.
                                    SetConfigParams setConfigParams = new SetConfigParams { EntityGuid = stream.Guid };
                                    // Frame rate and bitrate travel in the same request. Both are
                                    // formatted with the invariant culture, so the text is plain
                                    // digits whatever the machine's culture.
                                    setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_Framerate, videoQuality.FrameRate.ToString(CultureInfo.InvariantCulture)));
                                    setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_BitRate, videoQuality.BitRate.ToString(CultureInfo.InvariantCulture)));

                                    // Keyframe values are added only when IsCommandSupported
                                    // accepts the stream's GopSizeSupported parameter. For High
                                    // quality this adds 60 under IPFrameInterval and 4 under
                                    // GopSize. Without support, the request carries only frame
                                    // rate and bitrate.
                                    if (IsCommandSupported(stream, ParameterType.VideoInput_Stream_GopSizeSupported))
                                    {
                                        setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_IPFrameInterval, videoQuality.GopSize.ToString(CultureInfo.InvariantCulture)));
                                        setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_GopSize, videoQuality.GopSizeSecond.ToString(CultureInfo.InvariantCulture)));
                                    }

                                    // One request per applied preset, so a stream can receive up
                                    // to five requests in a row, from the highest quality down.
                                    ResultStatus status = await DoSetConfig(setConfigParams, cancellationToken);

                                    if (result.Status != ResultStatus.Failure)
                                    {
                                        result.Status = status;
                                    }

                                    // Append adds no line break, so all presets tried on one
                                    // stream appear together on a single log entry line.
                                    testDetails.Append($"Setting {videoQuality.QualityName}... {status}");
                                }
                            }

                            // Logged once per stream even when no preset matched, in which case
                            // the entry is empty.
                            Log(testDetails.ToString(), 2);
                        }
                    }
                }
                else
                {
                    if (m_stateMachine.VideoEncoderCapsList != null)
                    {
                        LogNotSupported("Video encoder capabilities list is empty.");
                        result.Status = ResultStatus.Success;
                    }
                    else
                    {
                        LogFailure("Video encoder capabilities list is null.");
                        result.Status = ResultStatus.Failure;
                    }
                }
            }
            catch (Exception exception)
            {
                Log(TestCaseException.GetErrorMessage(exception, result));
            }

            PrintDriverTraces(cancellationToken);
            return result;
        }

        /// <summary>
        /// Obtains stream capabilities and sets the stream framerate to the first, middle and last available values.
        /// </summary>
        [TestDescription(Name = "ChangeFrameRate", Description = TestDescription_DriverVideo_ChangeFramerate, RequirementLevel = TestRequirementLevel.Mandatory, SatisfiedConstraints = new[] { TestConstraintId.ChangeQuality }, EDCPTestCaseId = 6, RequiredCaps = "Video/ChangeFrameRate", RequiredUnitState = UnitStates.Started, Order = (int)TestOrder.ChangeFrameRate, ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> ChangeFrameRateTest(CancellationToken cancellationToken)
        {
            // Sends the first, middle and last listed frame rates to every ready stream, each as a
            // separate request. A stream is never skipped here, so every ready stream receives
            // three calls.
            TestResult result = new TestResult(this.GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotSupported };

            try
            {
                if (m_stateMachine.VideoEncoderCapsList != null && m_stateMachine.VideoEncoderCapsList.Count > 0)
                {
                    int indexEncoder = 0;
                    foreach (EntityCaps videoEncoderCaps in m_stateMachine.VideoEncoderCapsList)
                    {
                        LogAppend($"Testing video encoder {videoEncoderCaps.Name}");
                        indexEncoder++;
                        int indexStream = 0;

                        List<EntityCaps> streams = videoEncoderCaps.SubEntities.FindAll(sub => sub.Type == EntityType.VideoInput_Stream && (!sub.Params.TryGetValue(ParameterType.VideoInput_Stream_IsReady, out ParamValuePair isReady) || (isReady.TryGetBoolValue(out bool ready) && ready)));

                        foreach (EntityCaps stream in streams)
                        {
                            // Checked before each stream and again between the three requests, so
                            // cancellation can stop a stream partway through.
                            cancellationToken.ThrowIfCancellationRequested();
                            indexStream++;

                            if (m_stateMachine.VideoEncoderCapsList != null)
                            {
                                m_engine.ProgressStepName = string.Format("ChangeFrameRate > Encoder {0} ({1} of {2}) > Stream {3} ({4} of {5})", videoEncoderCaps.Name, indexEncoder, m_stateMachine.VideoEncoderCapsList.Count, stream.Name, indexStream, streams.Count);
                                // Same progress formula as the resolution test. For example, 1
                                // encoder and 3 streams at stream 2 give 0 + (1*100/3)/1 = 33.
                                m_engine.ProgressPercentage = (indexEncoder - 1) * 100 / m_stateMachine.VideoEncoderCapsList.Count + ((indexStream - 1) * 100 / streams.Count) / m_stateMachine.VideoEncoderCapsList.Count;
                            }

                            LogAppend($"Testing stream {stream.Name}", TRACE_INDENT_LEVEL1);

                            // Comma-separated list, used in the order the capability gives it. The
                            // entries are sent as strings without being parsed.
                            string[] frameRateList = stream.Params[ParameterType.VideoInput_Stream_AvailFrameRate].Value.Split(',');

                            SetConfigParams setConfigParams = new SetConfigParams { EntityGuid = stream.Guid };
                            // The first request carries only the first listed frame rate.
                            setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_Framerate, frameRateList[0]));
                            ResultStatus status = await DoSetConfig(setConfigParams, cancellationToken);

                            // Same sticky-Failure folding as in every test: a failed frame rate
                            // keeps the whole test failed even if later rates succeed.
                            if (result.Status != ResultStatus.Failure)
                            {
                                result.Status = status;
                            }

                            StringBuilder testDetails = new StringBuilder();
                            testDetails.AppendLine($"Framerate: {frameRateList[0]}... {status}");

                            cancellationToken.ThrowIfCancellationRequested();
                            setConfigParams = new SetConfigParams { EntityGuid = stream.Guid };
                            //Get the middle value of all the data
                            int middle = frameRateList.Length / 2;

                            if (middle < 0)
                            {
                                middle = 0;
                            }

                            // middle is Length / 2 with integer division. Five entries pick index
                            // 2, four entries also pick index 2 (the upper of the two central
                            // ones), and one entry picks index 0. A single-rate stream therefore
                            // receives that same rate three times.
                            setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_Framerate, frameRateList[middle]));
                            status = await DoSetConfig(setConfigParams, cancellationToken);

                            if (result.Status != ResultStatus.Failure)
                            {
                                result.Status = status;
                            }

                            testDetails.AppendLine($"Framerate: {frameRateList[middle]}... {status}");

                            cancellationToken.ThrowIfCancellationRequested();
                            setConfigParams = new SetConfigParams { EntityGuid = stream.Guid };
                            // The last entry is sent last, so the stream is left at the final
                            // listed frame rate when the test ends.
                            setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_Framerate, frameRateList[frameRateList.Length - 1]));
                            status = await DoSetConfig(setConfigParams, cancellationToken);
                            if (result.Status != ResultStatus.Failure)
                            {
                                result.Status = status;
                            }

                            testDetails.Append($"Framerate: {frameRateList[frameRateList.Length - 1]}... {status}");
                            // All three outcomes are logged together as one indented entry per
                            // stream.
                            Log(testDetails.ToString(), 2);
                        }
                    }
                }
                else
                {
                    if (m_stateMachine.VideoEncoderCapsList != null)
                    {
                        LogNotSupported("Video encoder capabilities list is empty.");
                        result.Status = ResultStatus.Success;
                    }
                    else
                    {
                        LogFailure("Video encoder capabilities list is null.");
                        result.Status = ResultStatus.Failure;
                    }
                }
            }
            catch (Exception exception)
            {
                Log(TestCaseException.GetErrorMessage(exception, result));
            }

            PrintDriverTraces(cancellationToken);
            return result;
        }

        /// <summary>
        /// Obtains stream capabilities and sets the stream bitrate to the minimum, half of the maximum and the maximum values.
        /// </summary>
        [TestDescription(Name = "ChangeBitRate", Description = TestDescription_DriverVideo_ChangeBitrate, SatisfiedConstraints = new[] { TestConstraintId.ChangeQuality }, EDCPTestCaseId = 4, RequirementLevel = TestRequirementLevel.Mandatory, RequiredCaps = "Video/ChangeBitRate", RequiredUnitState = UnitStates.Started, Order = (int)TestOrder.ChangeBitRate, ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> ChangeBitRateTest(CancellationToken cancellationToken)
        {
            // Sends the minimum, half of the maximum, and the maximum bitrate to every ready
            // stream that reports both limits, one request per value.
            TestResult result = new TestResult(this.GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotSupported };

            try
            {
                if (m_stateMachine.VideoEncoderCapsList != null && m_stateMachine.VideoEncoderCapsList.Count > 0)
                {
                    int indexEncoder = 0;
                    foreach (EntityCaps videoEncoderCaps in m_stateMachine.VideoEncoderCapsList)
                    {
                        LogAppend($"Testing video encoder {videoEncoderCaps.Name}");
                        indexEncoder++;
                        int indexStream = 0;

                        List<EntityCaps> streams = videoEncoderCaps.SubEntities.FindAll(sub => sub.Type == EntityType.VideoInput_Stream && (!sub.Params.TryGetValue(ParameterType.VideoInput_Stream_IsReady, out ParamValuePair isReady) || (isReady.TryGetBoolValue(out bool ready) && ready)));

                        foreach (EntityCaps stream in streams)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            indexStream++;

                            if (m_stateMachine.VideoEncoderCapsList != null)
                            {
                                m_engine.ProgressStepName = string.Format("ChangeBitRate > Encoder {0} ({1} of {2}) > Stream {3} ({4} of {5})", videoEncoderCaps.Name, indexEncoder, m_stateMachine.VideoEncoderCapsList.Count, stream.Name, indexStream, streams.Count);
                                // Same integer progress formula as the other per-stream tests,
                                // based on 1-based encoder and stream positions.
                                m_engine.ProgressPercentage = (indexEncoder - 1) * 100 / m_stateMachine.VideoEncoderCapsList.Count + ((indexStream - 1) * 100 / streams.Count) / m_stateMachine.VideoEncoderCapsList.Count;
                            }

                            LogAppend($"Testing stream {stream.Name}", TRACE_INDENT_LEVEL1);

                            // Without both limits, the stream is skipped with a not-supported note
                            // at indent level 1. The status is adjusted as in the quality test:
                            // NotSupported becomes Success, anything else stays.
                            if (!stream.Params.TryGetValue(ParameterType.VideoInput_Stream_MinBitRate, out int minBitrate) || !stream.Params.TryGetValue(ParameterType.VideoInput_Stream_MaxBitRate, out int maxBitrate))
                            {
                                LogNotSupported("Min bitrate or max bitrate were not found in the StreamCaps", TRACE_INDENT_LEVEL1);
                                result.Status = result.Status == ResultStatus.NotSupported ? ResultStatus.Success : result.Status;
                                continue;
                            }

                            //Testing minimum bitrate
                            SetConfigParams setConfigParams = new SetConfigParams { EntityGuid = stream.Guid };
                            // Sends the minimum bitrate exactly as the capability reports it, as
                            // an invariant-culture string.
                            setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_BitRate, minBitrate.ToString(CultureInfo.InvariantCulture)));
                            ResultStatus status = await DoSetConfig(setConfigParams, cancellationToken);

                            if (result.Status != ResultStatus.Failure)
                            {
                                result.Status = status;
                            }

                            StringBuilder testDetails = new StringBuilder();
                            testDetails.AppendLine($"Bitrate: {minBitrate}... {status}");

                            cancellationToken.ThrowIfCancellationRequested();
                            //Testing 50% of max-bitrate
                            setConfigParams = new SetConfigParams { EntityGuid = stream.Guid };

                            // Integer half of the maximum, rounded down: a maximum of 4097 sends
                            // 2048.
                            setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_BitRate, (maxBitrate / 2).ToString(CultureInfo.InvariantCulture)));
                            status = await DoSetConfig(setConfigParams, cancellationToken);

                            if (result.Status != ResultStatus.Failure)
                            {
                                result.Status = status;
                            }

                            // The logged value is computed the same way as the sent one, so the
                            // two always agree.
                            testDetails.AppendLine($"Bitrate: {maxBitrate / 2}... {status}");

                            cancellationToken.ThrowIfCancellationRequested();
                            //Testing max-bitrate
                            setConfigParams = new SetConfigParams { EntityGuid = stream.Guid };
                            // The maximum goes last, leaving the stream at its highest reported
                            // bitrate.
                            setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_BitRate, maxBitrate.ToString(CultureInfo.InvariantCulture)));
                            status = await DoSetConfig(setConfigParams, cancellationToken);

                            if (result.Status != ResultStatus.Failure)
                            {
                                result.Status = status;
                            }

                            testDetails.Append($"Bitrate: {maxBitrate}... {status}");

                            // One log entry per stream with all three results, indented at level
                            // 2.
                            Log(testDetails.ToString(), 2);
                        }
                    }
                }
                else
                {
                    if (m_stateMachine.VideoEncoderCapsList != null)
                    {
                        LogNotSupported("Video encoder capabilities list is empty.");
                        result.Status = ResultStatus.Success;
                    }
                    else
                    {
                        LogFailure("Video encoder capabilities list is null.");
                        result.Status = ResultStatus.Failure;
                    }
                }
            }
            catch (Exception exception)
            {
                Log(TestCaseException.GetErrorMessage(exception, result));
            }

            PrintDriverTraces(cancellationToken);
            return result;
        }

        // Sends keyframe intervals of 1, 10 and 20 seconds through the GopSize parameter to every
        // ready stream whose GOP size support IsCommandSupported accepts. Each value goes in its
        // own request, and unsupported streams are only logged.
        [TestDescription(Name = "ChangeKeyframeIntervalSeconds", Description = TestDescription_DriverVideo_ChangeKeyFrameIntervalSec, RequirementLevel = TestRequirementLevel.Mandatory, SatisfiedConstraints = new[] { TestConstraintId.ChangeQuality }, EDCPTestCaseId = 8, RequiredCaps = "Video/ChangeKFI", RequiredUnitState = UnitStates.Started, Order = (int)TestOrder.ChangeKeyframeIntervalSeconds, ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> ChangeKeyframeIntervalSecondsTest(CancellationToken cancellationToken)
        {
            TestResult result = new TestResult(this.GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotSupported };
            // Stays true until some stream passes the GOP size check. It spans all encoders, so
            // one supporting stream anywhere prevents the override after the loops.
            bool allStreamsNotSupported = true;

            try
            {
                if (m_stateMachine.VideoEncoderCapsList != null && m_stateMachine.VideoEncoderCapsList.Count > 0)
                {
                    foreach (EntityCaps videoEncoderCaps in m_stateMachine.VideoEncoderCapsList)
                    {
                        LogAppend($"Testing video encoder {videoEncoderCaps.Name}");
                        List<EntityCaps> streams = videoEncoderCaps.SubEntities.FindAll(sub => sub.Type == EntityType.VideoInput_Stream && (!sub.Params.TryGetValue(ParameterType.VideoInput_Stream_IsReady, out ParamValuePair isReady) || (isReady.TryGetBoolValue(out bool ready) && ready)));

                        foreach (EntityCaps stream in streams)
                        {
                            LogAppend($"Testing stream {stream.Name}", TRACE_INDENT_LEVEL1);

                            // Only streams accepted by IsCommandSupported for
                            // VideoInput_Stream_GopSizeSupported get the three requests.
                            if (IsCommandSupported(stream, ParameterType.VideoInput_Stream_GopSizeSupported))
                            {
                                allStreamsNotSupported = false;
                                // Checked once before the three requests and again between them,
                                // so cancellation can stop a stream midway.
                                cancellationToken.ThrowIfCancellationRequested();

                                //Testing 1 second
                                SetConfigParams setConfigParams = new SetConfigParams { EntityGuid = stream.Guid };
                                // Values are literal strings in seconds: 1 here, then 10, then 20.
                                setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_GopSize, "1"));
                                ResultStatus status = await DoSetConfig(setConfigParams, cancellationToken);

                                if (result.Status != ResultStatus.Failure)
                                {
                                    result.Status = status;
                                }

                                StringBuilder testDetails = new StringBuilder();
                                testDetails.AppendLine($"Key frame interval: 1 second ... {status}");

                                cancellationToken.ThrowIfCancellationRequested();
                                //Testing 10 second
                                setConfigParams = new SetConfigParams { EntityGuid = stream.Guid };
                                setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_GopSize, "10"));
                                status = await DoSetConfig(setConfigParams, cancellationToken);

                                if (result.Status != ResultStatus.Failure)
                                {
                                    result.Status = status;
                                }

                                testDetails.AppendLine($"Key frame interval: 10 second ... {status}");

                                cancellationToken.ThrowIfCancellationRequested();
                                //Testing 20 seconds
                                setConfigParams = new SetConfigParams { EntityGuid = stream.Guid };
                                setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_GopSize, "20"));
                                status = await DoSetConfig(setConfigParams, cancellationToken);

                                if (result.Status != ResultStatus.Failure)
                                {
                                    result.Status = status;
                                }

                                testDetails.Append($"Key frame interval: 20 second ... {status}");

                                Log(testDetails.ToString(), 2);
                            }
                            else
                            {
                                // Does not change result.Status. When some streams support GOP
                                // size and others do not, the result depends only on the
                                // supporting ones.
                                LogNotSupported("VideoInput_Stream_GopSizeSupported is false or null.", 2);
                            }
                        }
                    }
                }
                else
                {
                    if (m_stateMachine.VideoEncoderCapsList != null)
                    {
                        LogNotSupported("Video encoder capabilities list is empty.");
                        result.Status = ResultStatus.Success;
                    }
                    else
                    {
                        LogFailure("Video encoder capabilities list is null.");
                        result.Status = ResultStatus.Failure;
                    }
                }

                // Runs after both branches. If no stream anywhere passed the check, nothing was
                // sent and the status is forced to Success. With an empty encoder list this fires
                // too, repeating the not-supported note. A null list is excluded, so its Failure
                // stands.
                if (allStreamsNotSupported && m_stateMachine.VideoEncoderCapsList != null)
                {
                    LogNotSupported("All Streams are not supported.");
                    result.Status = ResultStatus.Success;
                }
            }
            catch (Exception exception)
            {
                Log(TestCaseException.GetErrorMessage(exception, result));
            }

            PrintDriverTraces(cancellationToken);
            return result;
        }

        // Sends keyframe intervals of 1, 300 and 600 images through IPFrameInterval to every ready
        // stream whose GOP size support IsCommandSupported accepts. It uses the same gate, status
        // folding and all-unsupported override as the seconds test.
        [TestDescription(Name = "ChangeKeyframeIntervalImages", Description = TestDescription_DriverVideo_ChangeKeyFrameIntervalImage, RequirementLevel = TestRequirementLevel.Mandatory, RequiredCaps = "Video/ChangeKFI", RequiredUnitState = UnitStates.Started, Order = (int)TestOrder.ChangeKeyframeIntervalImages, ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> ChangeKeyframeIntervalImagesTest(CancellationToken cancellationToken)
        {
            TestResult result = new TestResult(this.GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotSupported };
            // Spans all encoders. It turns false at the first stream that passes the GOP size
            // check and is never reset.
            bool allStreamsNotSupported = true;

            try
            {
                if (m_stateMachine.VideoEncoderCapsList != null && m_stateMachine.VideoEncoderCapsList.Count > 0)
                {
                    foreach (EntityCaps videoEncoderCaps in m_stateMachine.VideoEncoderCapsList)
                    {
                        LogAppend($"Testing video encoder {videoEncoderCaps.Name}");
                        List<EntityCaps> streams = videoEncoderCaps.SubEntities.FindAll(sub => sub.Type == EntityType.VideoInput_Stream && (!sub.Params.TryGetValue(ParameterType.VideoInput_Stream_IsReady, out ParamValuePair isReady) || (isReady.TryGetBoolValue(out bool ready) && ready)));

                        foreach (EntityCaps stream in streams)
                        {
                            LogAppend($"Testing stream {stream.Name}", TRACE_INDENT_LEVEL1);

                            // The gate checks the same GopSizeSupported parameter as the seconds
                            // test, even though the value sent here is IPFrameInterval.
                            if (IsCommandSupported(stream, ParameterType.VideoInput_Stream_GopSizeSupported))
                            {
                                allStreamsNotSupported = false;
                                cancellationToken.ThrowIfCancellationRequested();

                                //Testing 1 image
                                SetConfigParams setConfigParams = new SetConfigParams { EntityGuid = stream.Guid };
                                // Values are literal strings counting images: 1 here, then 300,
                                // then 600.
                                setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_IPFrameInterval, "1"));
                                ResultStatus status = await DoSetConfig(setConfigParams, cancellationToken);

                                if (result.Status != ResultStatus.Failure)
                                {
                                    result.Status = status;
                                }

                                StringBuilder testDetails = new StringBuilder();
                                testDetails.AppendLine($"Key frame interval: 1 image... {status}");

                                cancellationToken.ThrowIfCancellationRequested();
                                //Testing 300 Images
                                setConfigParams = new SetConfigParams { EntityGuid = stream.Guid };
                                setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_IPFrameInterval, "300"));
                                status = await DoSetConfig(setConfigParams, cancellationToken);

                                if (result.Status != ResultStatus.Failure)
                                {
                                    result.Status = status;
                                }

                                testDetails.AppendLine($"Key frame interval: 300 images... {status}");

                                cancellationToken.ThrowIfCancellationRequested();
                                //Testing 600 images
                                setConfigParams = new SetConfigParams { EntityGuid = stream.Guid };
                                setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_IPFrameInterval, "600"));
                                status = await DoSetConfig(setConfigParams, cancellationToken);

                                if (result.Status != ResultStatus.Failure)
                                {
                                    result.Status = status;
                                }

                                testDetails.Append($"Key frame interval: 600 images ... {status}");

                                Log(testDetails.ToString(), 2);
                            }
                            else
                            {
                                // Logs the skip at indent level 2 and leaves the status unchanged.
                                LogNotSupported("VideoInput_Stream_GopSizeSupported is false or null.", 2);
                            }
                        }
                    }
                }
                else
                {
                    if (m_stateMachine.VideoEncoderCapsList != null)
                    {
                        LogNotSupported("Video encoder capabilities list is empty.");
                        result.Status = ResultStatus.Success;
                    }
                    else
                    {
                        LogFailure("Video encoder capabilities list is null.");
                        result.Status = ResultStatus.Failure;
                    }
                }

                // Forces Success when no stream passed the check; an empty, non-null encoder list
                // also reaches this with the flag still true. A null list keeps its Failure.
                if (allStreamsNotSupported && m_stateMachine.VideoEncoderCapsList != null)
                {
                    LogNotSupported("All Streams are not supported.");
                    result.Status = ResultStatus.Success;
                }
            }
            catch (Exception exception)
            {
                Log(TestCaseException.GetErrorMessage(exception, result));
            }

            PrintDriverTraces(cancellationToken);
            return result;
        }

        /// <summary>
        /// Obtains video stream capabilities, checks for minimum and maximum bit-rates and set a custom quality with random values using Framerate, Bitrate and KeyFrame.
        /// </summary>
        [TestDescription(Name = "SetCustomVideoQuality", Description = TestDescription_DriverVideo_ChangeCustomQuality, RequirementLevel = TestRequirementLevel.Mandatory, RequiredCaps = "Video/ChangeBitRate", RequiredUnitState = UnitStates.Started, Order = (int)TestOrder.SetCustomVideoQuality, ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> SetCustomVideoQualityTest(CancellationToken cancellationToken)
        {
            // Builds one custom quality per ready stream from random values within the stream's
            // capabilities and sends it as a single request. Each stream therefore contributes
            // exactly one status.
            TestResult result = new TestResult(this.GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotSupported };

            try
            {
                if (m_stateMachine.VideoEncoderCapsList != null && m_stateMachine.VideoEncoderCapsList.Count > 0)
                {
                    foreach (EntityCaps videoEncoderCaps in m_stateMachine.VideoEncoderCapsList)
                    {
                        LogAppend($"Testing video encoder {videoEncoderCaps.Name}");
                        // Same ready-stream filter: the IsReady parameter must be absent or read
                        // as true.
                        List<EntityCaps> streams = videoEncoderCaps.SubEntities.FindAll(sub => sub.Type == EntityType.VideoInput_Stream && (!sub.Params.TryGetValue(ParameterType.VideoInput_Stream_IsReady, out ParamValuePair isReady) || (isReady.TryGetBoolValue(out bool ready) && ready)));
                        foreach (EntityCaps stream in streams)
                        {
                            // One SetConfigParams per stream collects bitrate, frame rate and,
                            // when supported, keyframe interval. The whole custom quality then
                            // goes out in a single DoSetConfig call.
                            SetConfigParams setConfigParams = new SetConfigParams { EntityGuid = stream.Guid };
                            LogAppend($"Testing stream {stream.Name}", TRACE_INDENT_LEVEL1);
                            // Cancellation is checked once per stream, before the bitrate lookup
                            // and before any request is sent.
                            cancellationToken.ThrowIfCancellationRequested();

                            // Without both bitrate limits, the stream is skipped, and a
                            // NotSupported status becomes Success while any other status is kept.
                            if (!stream.Params.TryGetValue(ParameterType.VideoInput_Stream_MinBitRate, out int minBitrate) || !stream.Params.TryGetValue(ParameterType.VideoInput_Stream_MaxBitRate, out int maxBitrate))
                            {
                                LogNotSupported("Min bitrate or max bitrate were not found in the StreamCaps");
                                result.Status = result.Status == ResultStatus.NotSupported ? ResultStatus.Success : result.Status;
                                continue;
                            }

                            // A new Random per stream supplies all three values for that stream.
                            Random randomValues = new Random();
                            // Next excludes its upper bound, so maxBitrate + 1 makes maxBitrate
                            // itself possible. Limits of 200 and 4096 give any integer from 200 to
                            // 4096.
                            int randomBitrate = randomValues.Next(minBitrate, maxBitrate + 1);

                            setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_BitRate, randomBitrate.ToString(CultureInfo.InvariantCulture)));
                            StringBuilder TestCaseStringBuilder = new StringBuilder();
                            TestCaseStringBuilder.AppendLine($"Bit rate: {randomBitrate}");
                            // Comma-separated frame rates. One entry is chosen and sent as the
                            // same string the capability gives.
                            string[] availFramesPerSecond = stream.Params[ParameterType.VideoInput_Stream_AvailFrameRate].Value.Split(',');
                            // A random index from 0 to Length - 1, so every listed frame rate can
                            // be chosen. A single-entry list always picks index 0.
                            int frameRateIndex = randomValues.Next(0, availFramesPerSecond.Length);
                            setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_Framerate, availFramesPerSecond[frameRateIndex]));
                            TestCaseStringBuilder.AppendLine($"Frame rate: {availFramesPerSecond[frameRateIndex]}");

                            if (IsCommandSupported(stream, ParameterType.VideoInput_Stream_GopSizeSupported))
                            {
                                // Next(1, 21) yields 1 to 20 seconds, the same span the seconds
                                // test covers with 1, 10 and 20.
                                int stream_gopSize = randomValues.Next(1, 21);
                                setConfigParams.Params.Add(new ParamValuePairResponse(ParameterType.VideoInput_Stream_GopSize, stream_gopSize.ToString(CultureInfo.InvariantCulture)));
                                TestCaseStringBuilder.AppendLine($"Key frame interval: {stream_gopSize} seconds");
                            }
                            else
                            {
                                // The request then carries only bitrate and frame rate, and the
                                // log records that the keyframe interval was left out.
                                TestCaseStringBuilder.AppendLine("Key frame interval: NOT_SUPPORTED");
                            }

                            // The single request carries every chosen value, so the returned
                            // status covers the whole combination at once.
                            ResultStatus status = await DoSetConfig(setConfigParams, cancellationToken);

                            if (result.Status != ResultStatus.Failure)
                            {
                                result.Status = status;
                            }

                            TestCaseStringBuilder.Append($"Setting custom video quality... {status}");
                            // One log entry per stream lists the chosen values followed by the
                            // outcome.
                            Log(TestCaseStringBuilder.ToString(), 2);
                        }
                    }
                }
                else
                {
                    if (m_stateMachine.VideoEncoderCapsList != null)
                    {
                        LogNotSupported("Video encoder capabilities list is empty.");
                        result.Status = ResultStatus.Success;
                    }
                    else
                    {
                        LogFailure("Video encoder capabilities list is null.");
                        result.Status = ResultStatus.Failure;
                    }
                }
            }
            catch (Exception exception)
            {
                Log(TestCaseException.GetErrorMessage(exception, result));
            }

            // Printed on every path, including after a caught exception, before the result is
            // returned.
            PrintDriverTraces(cancellationToken);
            return result;
        }
        #endregion
    }
}
