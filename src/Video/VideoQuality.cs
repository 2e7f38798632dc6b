/*
 * Holds one named video quality setting as read-only values (framerate, bit rate, GopSize and
 * GopSizeSecond), all set once by the constructor.
 */
namespace  DriversTests.Video
{
    public class VideoQuality
    {
        public int GopSizeSecond { get; }
        public int GopSize { get; }
        public int BitRate { get; }
        public int FrameRate { get; }
        public string QualityName { get; }

        public VideoQuality(string name, int frameRate, int bitRate, int gopSize, int gopSizeSecond)
        {
            QualityName = name;
            FrameRate = frameRate;
            BitRate = bitRate;
            GopSize = gopSize;
            GopSizeSecond = gopSizeSecond;
        }
    }
}
