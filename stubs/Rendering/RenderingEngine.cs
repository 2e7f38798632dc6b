// Stand-in for the video rendering engine: a renderer fed by the frame sink; it draws nothing and tries to save a frame every TimeBetweenSavedFrames.
using System;
using System.Diagnostics;
using System.Threading;
using Genetec.Media.Graph;

namespace ExtensionTests.Rendering.Video.Dependencies
{
    public class RenderingEngine : IDisposable
    {
        public class InitParams
        {
            public int MaxWindowWidth { get; set; }
            public int MaxWindowHeight { get; set; }
            public int TimeBetweenSavedFrames { get; set; }
        }

        private RenderingFrameSink m_frameSink;
        private CancellationTokenRegistration m_cancellation;

        public VideoRenderer Renderer { get; private set; }

        public void Init(RenderingFrameSink frameSink, InitParams initParams, string streamUri, CancellationToken cancellationToken)
        {
            Renderer = new VideoRenderer(initParams.TimeBetweenSavedFrames);
            m_frameSink = frameSink;
            m_frameSink.FrameReceived += Renderer.OnFrame;
            m_cancellation = cancellationToken.Register(Detach);
        }

        public void Dispose()
        {
            m_cancellation.Dispose();
            Detach();
        }

        private void Detach()
        {
            if (m_frameSink != null && Renderer != null)
            {
                m_frameSink.FrameReceived -= Renderer.OnFrame;
            }
        }
    }

    public class VideoRenderer
    {
        private readonly object m_lock = new object();
        private readonly Stopwatch m_clock = Stopwatch.StartNew();
        private readonly int m_timeBetweenSavedFrames;
        private TimeSpan? m_lastSave;
        private int m_failedSaves;

        internal VideoRenderer(int timeBetweenSavedFrames)
        {
            m_timeBetweenSavedFrames = timeBetweenSavedFrames;
        }

        // Set once a frame arrives with packets missing: the renderer cannot draw it.
        public bool IsCorrupted { get; private set; }

        public bool ContainsErrors()
        {
            return IsCorrupted || HasFailedAttemptsOfSavingAFrame();
        }

        public bool HasFailedAttemptsOfSavingAFrame()
        {
            lock (m_lock)
            {
                return m_failedSaves > 0;
            }
        }

        // Saving a frame fails when the frame holds no data.
        internal void OnFrame(int size, bool complete)
        {
            lock (m_lock)
            {
                if (!complete)
                {
                    IsCorrupted = true;
                }

                var now = m_clock.Elapsed;
                if (m_lastSave.HasValue && (now - m_lastSave.Value).TotalMilliseconds < m_timeBetweenSavedFrames)
                {
                    return;
                }

                m_lastSave = now;
                if (size == 0)
                {
                    m_failedSaves++;
                }
            }
        }
    }
}
