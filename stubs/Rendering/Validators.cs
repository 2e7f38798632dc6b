// Stand-in for the decoding checks: stream information (codec, resolution, framerate) and its comparison with the expected values.
using System;
using System.Text;
using System.Text.RegularExpressions;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;

namespace Genetec.UnitCertificationTool.CertificationTestEngine.Decoding
{
    public class StreamInformation
    {
        public StreamInformation(string codecName, string resolution, int framerate)
        {
            CodecName = codecName;
            Resolution = resolution;
            Framerate = framerate;
        }

        // The chosen fields of 'source'; a field not chosen stays unset (null / -1) and is not checked.
        public StreamInformation(StreamInformation source, bool codecName, bool resolution, bool framerate)
            : this(codecName ? source.CodecName ?? string.Empty : null, resolution ? source.Resolution ?? string.Empty : null, framerate ? source.Framerate : -1)
        {
            FramerateChecked = framerate;
        }

        public string CodecName { get; private set; }
        public string Resolution { get; private set; }
        public int Framerate { get; private set; }
        internal bool FramerateChecked { get; private set; }
    }

    public static class Validators
    {
        // Each field the graph reports is compared with the expected one; every check is written into desc.
        public static TestResult ValidateStreamValues(StringBuilder desc, StreamInformation graphInfo, StreamInformation expectedInfo)
        {
            var passed = true;
            if (graphInfo.CodecName != null)
            {
                passed &= Check(desc, "Codec", graphInfo.CodecName, expectedInfo.CodecName, NormalizeCodec(graphInfo.CodecName) == NormalizeCodec(expectedInfo.CodecName));
            }

            if (graphInfo.Resolution != null)
            {
                passed &= Check(desc, "Resolution", graphInfo.Resolution, expectedInfo.Resolution, NormalizeResolution(graphInfo.Resolution) == NormalizeResolution(expectedInfo.Resolution));
            }

            if (graphInfo.FramerateChecked && expectedInfo.Framerate > 0)
            {
                var tolerance = Math.Max(1, expectedInfo.Framerate / 10);
                passed &= Check(desc, "Framerate", graphInfo.Framerate.ToString(), expectedInfo.Framerate.ToString(),
                    graphInfo.Framerate > 0 && Math.Abs(graphInfo.Framerate - expectedInfo.Framerate) <= tolerance);
            }

            return new TestResult
            {
                Description = "Stream values of the decoded stream",
                Status = passed ? ResultStatus.SUCCESS : ResultStatus.FAILED
            };
        }

        private static bool Check(StringBuilder desc, string what, string actual, string expected, bool ok)
        {
            desc.AppendLine((ok ? "SUCCESS: " : "FAILURE: ") + what + " of the stream is '" + actual + "', expected '" + expected + "'");
            return ok;
        }

        private static string NormalizeCodec(string codec)
        {
            var name = Regex.Replace((codec ?? string.Empty).ToUpperInvariant(), "[^A-Z0-9]", string.Empty);
            switch (name)
            {
                case "AVC":
                    return "H264";
                case "HEVC":
                    return "H265";
                case "MJPEG":
                case "MJPG":
                    return "JPEG";
                case "MP4VES":
                case "MP4V":
                    return "MPEG4";
                default:
                    return name;
            }
        }

        private static string NormalizeResolution(string resolution)
        {
            var numbers = Regex.Matches(resolution ?? string.Empty, "[0-9]+");
            return numbers.Count == 2 ? numbers[0].Value + "x" + numbers[1].Value : (resolution ?? string.Empty).Trim();
        }
    }
}
