namespace DriversTests.Ptz
{
    /// <summary>
    /// The PTZ capabilities named in the RequiredCaps of the PTZ tests
    /// </summary>
    public static class PtzCaps
    {
        /// <summary>
        /// Each value is a slash-separated capability path under PTZ, used as written.
        /// </summary>
        public const string PanTilt = "PTZ/PanTilt";
        public const string Zoom = "PTZ/Zoom";
        public const string PresetTour = "PTZ/PresetTour";
        public const string SpecificCmd = "PTZ/SpecificCmd";
    }
}
