// Stand-in for the RTSP client's callback holder: the delegates the client calls while a stream runs.
using System;
using RTSPClientWrapper.RtspClientInterop;

namespace RtspClientInterop
{
    public class FromRtspClientCallbacks : IDisposable
    {
        public Func<string, bool> ReceiveSdpData { get; set; }
        public Action ReceiveRtcpByeMsg { get; set; }
        public Action<uint, DateTime, uint> ReceiveRtcpSenderReportMsg { get; set; }
        public Func<RtpPacket, bool> ReceiveRTPData { get; set; }
        public Action<RtspTimeRange, RtspRtpInfo> ReceiveRtspPlayResponseMsg { get; set; }
        public Func<int, bool> RtspErrorChannel { get; set; }
        public Func<string, bool> RtspErrorChannelStr { get; set; }
        public Action RtspPlaybackStreamStarted { get; set; }

        public void Dispose()
        {
            ReceiveSdpData = null;
            ReceiveRtcpByeMsg = null;
            ReceiveRtcpSenderReportMsg = null;
            ReceiveRTPData = null;
            ReceiveRtspPlayResponseMsg = null;
            RtspErrorChannel = null;
            RtspErrorChannelStr = null;
            RtspPlaybackStreamStarted = null;
        }
    }
}
