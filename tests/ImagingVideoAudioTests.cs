/*
 * Runs Imaging, Video, Audio and AudioInputStreaming jobs against the simulated camera and checks
 * the camera's "Ok: SetConfig" and "Fail: SetConfig" traces in each run log. Failure cases use
 * OverAnnouncingDriver, which lets the base driver build the capabilities and then widens them, so
 * the suite tries values the camera rejects. Not-supported cases work the other way: they strip
 * capabilities from the camera model before the run. CapabilitylessVideoSuite clears the suite's
 * cached capabilities just before the key frame interval jobs, which sends them down the
 * null-encoder-list branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DriversTests.Example;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using Microsoft.Ccr.Core;
using SimulatedUnit;
using UnitDriverBase;
using Xunit;

namespace DriversTests.Tests
{
    public class ImagingVideoAudioTests : SessionTests
    {
        // The unit's "applied" trace for one of the values the job sets (alias names of a value may print either way).
        [Theory]
        [InlineData("Imaging", "Change Brightness", "Video encoder 2: VideoInput_Brightness=0 applied")]
        [InlineData("Imaging", "Change Saturation", "Video encoder 2: VideoInput_Saturation=100 applied")]
        [InlineData("Imaging", "Change Contrast", "Video encoder 1: VideoInput_Contrast=50 applied")]
        [InlineData("Imaging", "Change All", @"Video encoder 1: VideoInput_Brightness=\d+, VideoInput_Saturation=\d+, VideoInput_Contrast=\d+ applied")]
        [InlineData("Video", "ChangeVideoResolution", @"Stream 2: (VideoInput_Stream_Resolution|RESOLUTION)=320x240 applied")]
        [InlineData("Video", "ChangeVideoQuality", @"Stream 1: (VideoInput_Stream_Framerate|FRAMERATE)=10, VideoInput_Stream_BitRate=800, (VideoInput_Stream_IPFrameInterval|ENCODER_GOP)=80, VideoInput_Stream_GopSize=8 applied")]
        [InlineData("Video", "ChangeFrameRate", @"Stream 2: (VideoInput_Stream_Framerate|FRAMERATE)=10 applied")]   // the middle of 2,4,10,15,30
        [InlineData("Video", "ChangeBitRate", "Stream 2: VideoInput_Stream_BitRate=2048 applied")]
        [InlineData("Video", "ChangeKeyframeIntervalSeconds", "Stream 1: VideoInput_Stream_GopSize=20 applied")]
        [InlineData("Video", "ChangeKeyframeIntervalImages", @"Stream 1: (VideoInput_Stream_IPFrameInterval|ENCODER_GOP)=600 applied")]
        [InlineData("Video", "SetCustomVideoQuality", @"Stream 1: VideoInput_Stream_BitRate=\d+, (VideoInput_Stream_Framerate|FRAMERATE)=\d+, VideoInput_Stream_GopSize=\d+ applied")]
        [InlineData("Audio", "ChangeInputDataFormat", @"Audio input 2: (Driver_RTSP_AudioDataFormats|AudioIn_AudioDataFormats)=G711 applied")]
        [InlineData("Audio", "ChangeInputSamplingRate", "Audio input 1: AudioIn_AACSamplingRate=32000 applied")]
        [InlineData("Audio", "ChangeInputBitRate", "Audio input 2: AudioIn_AACBitRate=128000 applied")]
        public async Task Job_passes_and_the_unit_applies_the_value(string suite, string test, string applied)
        {
            var run = await AssertStatus(ResultStatus.Passed, suite, test);
            // Assert.Matches reads the whole string as a regular expression. That is why the rows
            // can use groups such as (VideoInput_Stream_Framerate|FRAMERATE) and \d+. The literal
            // rows contain no regex metacharacters, so they match as written.
            Assert.Matches("Ok: SetConfig: " + applied, run.Log);
        }

        [Fact]
        public async Task Output_GetStreamUri_answers_every_connection_type_and_the_multicast_group_it_was_given()
        {
            var run = await AssertStatus(ResultStatus.Passed, "Audio", "Output - GetStreamUri");

            // The group is the multicast address the job itself logged. The rtsp URI is expected
            // to carry that address and the port from the configuration.
            var group = Regex.Match(run.Log, @"Multicast Address: (\S+)").Groups[1].Value;
            var port = Session.Engine.Config.GetInt("Onvif.Audio.Multicast.Port");
            // The camera address, the RTSP port and the path of audio output 1. Both the rtsp form
            // and the http form must appear among the valid URIs.
            var uri = $"{Camera.Address}:{Camera.RtspPort}/audio/out/1";
            Assert.Contains($"valid: rtsp://{uri}?multicast={group}&port={port}", run.Log);
            Assert.Contains($"valid: http://{uri}", run.Log);
            // The log must hold exactly four success lines, no more and no fewer.
            Assert.Equal(4, Regex.Matches(run.Log, "SUCCESS: Stream uri received is valid").Count);
        }

        [Theory]
        [InlineData("Imaging", "Change Contrast", "Failed - Set Contrast to minimum value: 0")]
        [InlineData("Imaging", "Change All", "VideoInput_Contrast is not a setting of Video encoder 2")]
        [InlineData("Imaging", "Change All", "FAILURE: Could not change custom imaging attributes successfully.")]
        [InlineData("Video", "ChangeVideoResolution", "Setting resolution 1920x1080... Failed")]
        [InlineData("Video", "ChangeBitRate", "Bitrate: 16384... Failed")]   // after the minimum and half the maximum passed
        [InlineData("Audio", "ChangeInputSamplingRate", "Sampling rate: 96000 ... Failed")]
        public async Task A_value_the_unit_refuses_fails_the_job(string suite, string test, string logged)
        {
            // With the widened capabilities, each row's job reaches a value the camera refuses.
            // The camera's Fail trace and the job's own failure line must both appear.
            var run = await AssertStatus(ResultStatus.Failed, suite, test, new OverAnnouncingDriver(Camera));
            Assert.Contains("Fail: SetConfig: ", run.Log);
            Assert.Contains(logged, run.Log);
        }

        [Fact]
        public async Task A_refused_sampling_rate_after_an_input_without_sampling_rates_fails_the_job()
        {
            // Input 1 loses its sampling rates, so the job logs the missing parameter for it. It
            // must still go on to input 2, where the added 96000 is refused, so the not-supported
            // input does not hide the later failure.
            Camera.AudioInputs[0].SamplingRates = Array.Empty<int>();
            var run = await AssertStatus(ResultStatus.Failed, "Audio", "ChangeInputSamplingRate", new OverAnnouncingDriver(Camera));
            Assert.Contains("Couldn't find parameter AudioInput_SamplingRateSupported or is set to false.", run.Log);
            Assert.Contains("Sampling rate: 96000 ... Failed", run.Log);
        }

        // Input 1 does not stream over TCP: the format refused last is the job's last step.
        [Fact]
        public async Task A_refused_data_format_fails_the_audio_input_streaming_job()
        {
            Camera.AudioInputs[0].ConnectionTypes = new[] { "unicast_udp" };
            // On input 2 the camera refuses the added OPUS format, so the failure names audio
            // input 2.
            var run = await AssertStatus(ResultStatus.Failed, "AudioInputStreaming", "RtspOverTcp", new OverAnnouncingDriver(Camera));
            Assert.Contains("FAILURE: Failed to set audio settings for audio input 2", run.Log);
        }

        [Theory]
        [InlineData("ChangeKeyframeIntervalSeconds")]
        [InlineData("ChangeKeyframeIntervalImages")]
        public async Task Key_frame_interval_job_fails_on_a_null_encoder_list(string test)
        {
            // The job runs through the engine directly because the suite is a subclass instance,
            // not one AssertStatus can pick by name.
            var run = await Session.Engine.RunTestAsync(new CapabilitylessVideoSuite(Session), test, CancellationToken.None);
            // Passing the log as the message prints it when the status is not Failed.
            Assert.True(run.Status == ResultStatus.Failed, run.Log);
            Assert.Contains("FAILURE: Video encoder capabilities list is null.", run.Log);
        }

        // Contrast on no encoder, key frame interval on no stream, sampling rates on input 2 only, one data format on input 1.
        // The Video suite logs NOT SUPPORTED and passes (its not-supported outcome is Success).
        [Theory]
        [InlineData("Imaging", "Change Contrast", ResultStatus.NotSupported, "None of the streams support changing Contrast.")]
        [InlineData("Video", "ChangeKeyframeIntervalSeconds", ResultStatus.Passed, "NOT SUPPORTED: All Streams are not supported.")]
        [InlineData("Audio", "ChangeInputSamplingRate", ResultStatus.NotSupported, "Couldn't find parameter AudioInput_SamplingRateSupported or is set to false.")]
        [InlineData("Audio", "ChangeInputDataFormat", ResultStatus.NotSupported, "Only one audio format is supported by the unit: G711")]
        public async Task An_entity_without_the_capability_gives_Not_supported(string suite, string test, ResultStatus expected, string logged)
        {
            // All four rows share these changes, and each row exercises just one of them. Here
            // encoder 1 loses Contrast from its imaging settings.
            Camera.VideoEncoders[0].Imaging.Remove("Contrast");
            // GOP support is turned off on every stream of every encoder, so the key frame
            // interval jobs find no stream to change.
            Camera.VideoEncoders.SelectMany(encoder => encoder.Streams).ToList().ForEach(stream => stream.GopSupported = false);
            Camera.AudioInputs[1].SamplingRates = Array.Empty<int>();
            Camera.AudioInputs[0].DataFormats = new[] { "G711" };

            var run = await AssertStatus(expected, suite, test);
            Assert.Contains(logged, run.Log);
            // No SetConfig failure may appear: a missing capability must stop the job before it
            // tries to set the value.
            Assert.DoesNotContain("Fail: SetConfig: ", run.Log);
        }

        /// <summary>
        /// A Video suite's subclass whose key frame interval jobs run after the capabilities were cleared.
        /// </summary>
        private sealed class CapabilitylessVideoSuite : VideoSuite
        {
            /// <summary>
            /// The parameters reuse the session's driver name, connect parameters and driver. The
            /// last argument is null.
            /// </summary>
            public CapabilitylessVideoSuite(SimulatedUnitSession session)
                : base(new InitializationParameters(session.Driver.DriverName, session.ConnectParams, session.Driver, null), session.Engine)
            {
            }

            public override Task<AbsTestResult> ChangeKeyframeIntervalSecondsTest(CancellationToken cancellationToken)
            {
                // m_stateMachine comes from the base suite. Clearing it right before the base job
                // is what makes the job report a null encoder capabilities list.
                m_stateMachine.ClearCapabilities();
                return base.ChangeKeyframeIntervalSecondsTest(cancellationToken);
            }

            public override Task<AbsTestResult> ChangeKeyframeIntervalImagesTest(CancellationToken cancellationToken)
            {
                m_stateMachine.ClearCapabilities();
                return base.ChangeKeyframeIntervalImagesTest(cancellationToken);
            }
        }

        /// <summary>
        /// Announces more than the camera has: contrast on every encoder, a 1920x1080 resolution first and twice the
        /// maximum bit rate on every stream, a 96000 Hz sampling rate and an OPUS data format on every input. The camera
        /// refuses them.
        /// </summary>
        private class OverAnnouncingDriver : SimulatedUnitDriver
        {
            public OverAnnouncingDriver(SimulatedCamera camera) : base(camera, "OverAnnouncing")
            {
            }

            protected override IEnumerator<ITask> DoGetCapabilities(Guid unitGuid, ResponseMsg responseMsg)
            {
                // The base steps are forwarded first. Only after they finish do the response
                // parameters hold the capabilities to widen.
                var steps = base.DoGetCapabilities(unitGuid, responseMsg);
                while (steps.MoveNext())
                {
                    yield return steps.Current;
                }

                // The cast expects the base driver to have left OnGetCapabilitiesParams in the
                // response. Top-level sub-entities are the encoders and inputs, and their own
                // sub-entities are the streams.
                foreach (var entity in ((OnGetCapabilitiesParams)responseMsg.ResponseParams).UnitCaps.SubEntities)
                {
                    // Announce changes only entities that already carry the parameter as a value
                    // pair. So contrast support is set to true only where the parameter exists.
                    Announce(entity, ParameterType.VideoInput_ContrastSupported, _ => "true");
                    // A list such as "8000,16000" becomes "8000,16000,96000".
                    Announce(entity, ParameterType.AudioIn_AACSamplingRates, rates => rates + ",96000");
                    Announce(entity, ParameterType.AudioIn_AudioDataFormats, formats => formats + ",OPUS");
                    // The resolution is put first, so it is the first one tried: "640x480,320x240"
                    // becomes "1920x1080,640x480,320x240".
                    entity.SubEntities.ForEach(stream => Announce(stream, ParameterType.VideoInput_Stream_AvailResolutions, list => "1920x1080," + list));
                    // The maximum must parse as an int: "4096" becomes "8192". A value that is not
                    // a number throws FormatException.
                    entity.SubEntities.ForEach(stream => Announce(stream, ParameterType.VideoInput_Stream_MaxBitRate, max => (2 * int.Parse(max)).ToString()));
                }
            }

            private static void Announce(EntityCaps caps, ParameterType param, Func<string, string> value)
            {
                // The is pattern skips any result that is not a ParamValuePair, null included.
                if (caps.Params[param] is ParamValuePair pair)
                {
                    // The pair's current value is passed to the function, and the pair is
                    // rewritten in place.
                    pair.Value = value(pair.Value);
                }
            }
        }
    }
}
