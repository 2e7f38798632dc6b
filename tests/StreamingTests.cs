/*
 * Runs the video streaming, audio input streaming and video rendering suites against the simulated
 * camera, checking each run's status and specific lines of its log. Several tests first shrink the
 * camera to its MJPEG streams and set a short duration. Two pass a driver that alters the
 * GetStreamUri answer after the base driver has built it, so the suite receives an unknown path or
 * a stream whose resolution changed. One test checks the UDP listener's result-to-status mapping
 * directly, without a session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DriversTests.Streaming;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.Utils;
using Microsoft.Ccr.Core;
using SimulatedUnit;
using UnitDriverBase;
using Xunit;

namespace DriversTests.Tests
{
    public class StreamingTests : SessionTests
    {
        [Theory]
        [InlineData("RtspUnicastUDP")]
        [InlineData("RtspMulticastUDP")]
        [InlineData("RtspOverTcp")]
        [InlineData("RTSPStreamOverHTTP")]
        public async Task Video_streaming_streams_every_stream_listing_the_connection_type(string test)
        {
            // The UDP listener gets up to Streaming.Duration for its packets; the suite goes on as soon as it has them.
            Session.Engine.Config.Set("Streaming.Duration", "5000");
            var run = await AssertStatus(ResultStatus.Passed, "VideoStreaming", test);
            // Beyond the status, the SDP in the log must list both an H264 payload 96 and a JPEG
            // payload 26.
            Assert.Contains("a=rtpmap:96 H264/90000", run.Log);
            Assert.Contains("a=rtpmap:26 JPEG/90000", run.Log);
            Assert.Contains("SUCCESS: Data received", run.Log);
        }

        [Theory]
        [InlineData("RtspOverTcp")]
        [InlineData("RtspOverHttp")]
        [InlineData("RtspUnicastUdp")]
        [InlineData("RtspMulticastUdp")]
        public async Task Audio_input_streaming_streams_every_data_format(string test)
        {
            var run = await AssertStatus(ResultStatus.Passed, "AudioInputStreaming", test);
            Assert.Contains("a=rtpmap:0 PCMU/8000", run.Log);
            Assert.Contains("MPEG4-GENERIC/16000", run.Log);
            // Requires that no step logged a failure, in addition to the overall Passed status.
            Assert.DoesNotContain("FAILURE", run.Log);
        }

        [Theory]
        [InlineData("RtspUnicastUDP")]
        [InlineData("RtspMulticastUDP")]
        [InlineData("RtspOverTcp")]
        [InlineData("RTSPStreamOverHTTP")]
        public async Task Rendering_passes_when_the_decoded_codec_and_resolution_match_the_caps(string test)
        {
            StreamOnlyTheMjpegStreamBriefly();
            var run = await AssertStatus(ResultStatus.Passed, "VideoRendering", test);
            // The stream decodes as JPEG while the caps say MJPEG, and the suite logs this pairing
            // as a success.
            Assert.Contains("SUCCESS: Codec of the stream is 'JPEG', expected 'MJPEG'", run.Log);
            Assert.Contains("SUCCESS: Resolution of the stream is '640x480', expected '640x480'", run.Log);
            Assert.DoesNotContain("WARNING", run.Log);
        }

        [Fact]
        public async Task A_stream_uri_the_server_does_not_know_gives_no_SDP()
        {
            StreamOnlyTheMjpegStreamBriefly();
            // Only the URI parameter is rewritten, for example a path containing /video/ gets
            // /nothing/ instead, so the RTSP server answers 404 and no SDP reaches the suite.
            var driver = new StreamUriDriver(Camera, "UnknownPath", (_, answer) =>
            {
                // First throws if the answer has no URI parameter; the driver only calls back for
                // answers with at least one parameter.
                var uri = answer.Params.First(p => p.ParamEnum == ParameterType.VideoInput_Stream_URI);
                uri.Value = uri.Value.Replace("/video/", "/nothing/");
            });
            var run = await AssertStatus(ResultStatus.Failed, "VideoStreaming", "RtspOverTcp", driver);
            Assert.Contains("answered 404 Not Found", run.Log);
            Assert.Contains("FAILURE: No SDP received", run.Log);
        }

        [Fact]
        public async Task A_connection_type_no_audio_input_lists_is_not_supported()
        {
            // Camera changes are made under SyncRoot, as everywhere in these tests, so they don't
            // interleave with other holders of that lock.
            lock (Camera.SyncRoot)
            {
                // Only input 0 is changed here, dropping HTTP from its list; the test still
                // expects input 2 to report RTSP_HTTP unsupported as well.
                Camera.AudioInputs[0].ConnectionTypes = new[] { "unicast_udp", "rtsp_tcp" };
            }

            var run = await AssertStatus(ResultStatus.NotSupported, "AudioInputStreaming", "RtspOverHttp");
            Assert.Contains("RTSP_HTTP is not supported for input 'Audio input 1'", run.Log);
            Assert.Contains("RTSP_HTTP is not supported for input 'Audio input 2'", run.Log);
        }

        [Theory]
        [InlineData(SocketListenerResult.PacketsReceived, ResultStatus.Passed, "SUCCESS: Data received")]
        [InlineData(SocketListenerResult.FailedToStart, ResultStatus.INCONCLUSIVE, "")]
        [InlineData(SocketListenerResult.FailedWhileListening, ResultStatus.Failed, "FAILURE: No data received")]
        [InlineData(SocketListenerResult.Undefined, ResultStatus.Aborted, "")]
        public void The_udp_listener_result_maps_to_its_status(SocketListenerResult result, ResultStatus expected, string logged)
        {
            var desc = new StringBuilder();
            // The mapping returns the status and appends any log line to desc; for FailedToStart
            // and Undefined, desc holds nothing after Trim.
            Assert.Equal(expected, SocketListener.GetResultStatusFromSocketListenerResult(result, desc));
            Assert.Equal(logged, desc.ToString().Trim());
        }

        [Fact]
        public async Task Rendering_fails_when_the_SDP_announces_another_resolution_than_the_caps()
        {
            StreamOnlyTheMjpegStreamBriefly();
            // The unit switches the stream to its smallest resolution when asked for its URI, after announcing the current one.
            var driver = new StreamUriDriver(Camera, "ResolutionSwitch", (command, _) =>
            {
                lock (Camera.SyncRoot)
                {
                    // Single throws unless exactly one stream across all encoders has the
                    // command's entity Guid.
                    var stream = Camera.VideoEncoders.SelectMany(e => e.Streams).Single(s => s.Guid == command.EntityGuid);
                    // Index 0 gives 320x240 in this camera, as the expected log shows, while the
                    // caps still announce 640x480.
                    stream.Resolution = stream.Resolutions[0];
                }
            });
            var run = await AssertStatus(ResultStatus.Failed, "VideoRendering", "RtspOverTcp", driver);
            Assert.Contains("SUCCESS: Codec of the stream is 'JPEG', expected 'MJPEG'", run.Log);
            Assert.Contains("FAILURE: Resolution of the stream is '320x240', expected '640x480'", run.Log);
        }

        [Fact]
        public async Task Rendering_fails_when_no_frame_is_decoded()
        {
            StreamOnlyTheMjpegStreamBriefly();
            // No time to stream once the graph is started: the frames of the session before it must not count.
            Session.Engine.Config.Set("Streaming.Duration", "0");
            var run = await AssertStatus(ResultStatus.Failed, "VideoRendering", "RtspOverTcp");
            Assert.Contains("No frames were decoded.", run.Log);
        }

        // Rendering waits 10 s per stream plus Streaming.Duration, a missing SDP 12 s: those tests stream the MJPEG stream only, briefly.
        private void StreamOnlyTheMjpegStreamBriefly()
        {
            // With 300, each remaining stream costs about 10 s plus 0.3 s of rendering.
            Session.Engine.Config.Set("Streaming.Duration", "300");
            lock (Camera.SyncRoot)
            {
                foreach (var encoder in Camera.VideoEncoders)
                {
                    // Every non-MJPEG stream is dropped; an encoder with no MJPEG stream is left
                    // with no streams at all.
                    encoder.Streams.RemoveAll(s => s.Codec != "MJPEG");
                }
            }
        }

        /// <summary>
        /// Answers every command as the unit does, then lets the test act on a GetStreamUri answer.
        /// </summary>
        private class StreamUriDriver : SimulatedUnitDriver
        {
            /// <summary>
            /// Called with the command and its answer, only for GetStreamUri answers that carry at
            /// least one parameter.
            /// </summary>
            private readonly Action<Command, OnCommand> m_onStreamUri;

            public StreamUriDriver(SimulatedCamera camera, string name, Action<Command, OnCommand> onStreamUri) : base(camera, name)
            {
                m_onStreamUri = onStreamUri;
            }

            protected override IEnumerator<ITask> DoSendCommand(Guid unitGuid, Command command, ResponseMsg responseMsg)
            {
                // Every step of the base driver is replayed first, so the answer is fully built
                // before the callback changes it; yielding each step lets the CCR iterator run
                // them in order.
                var steps = base.DoSendCommand(unitGuid, command, responseMsg);
                while (steps.MoveNext())
                {
                    yield return steps.Current;
                }

                // The type pattern skips answers that are not OnCommand or have no parameters, so
                // the callbacks never see an empty answer.
                if (command.CommandType == CommandType.GetStreamUri && responseMsg.ResponseParams is OnCommand answer && answer.Params.Count > 0)
                {
                    m_onStreamUri(command, answer);
                }
            }
        }
    }
}
