// Stand-in for the driver SDK enums (Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums): parameter, entity, command, status and discovery kinds.
namespace Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums
{
    /// <summary>
    /// Names of the parameters exchanged with a unit driver. The names at the end (the aliases block) name the same
    /// datum as an earlier member and share its value, so a unit publishes and reads each datum once.
    /// </summary>
    public enum ParameterType
    {
        // General / unit
        General_FirmwareVersion,
        General_FileSupported,
        General_FileUploaded,
        General_FileUploadPercentage,
        General_FirmwareUpgradePercentage,
        General_FirmwareUpgradeEnd,
        FirmwareUpgradeSupport,
        Unit_RebootSupportedCap,
        Video_EncoderCommands,
        Command_EncoderCommand,

        // Network
        Ipv4Address,
        SubnetMask,
        Network_Gateway,
        Network_PrefixLength,
        Network_DhcpEnable,
        Network_SetDhcpStatus,
        Network_SetIpv4Address,
        Network_UnitId,
        Network_Uuid,
        Network_Username,
        Network_Password,

        // Video input / stream
        VideoInput_IsSource,
        VideoInput_Brightness,
        VideoInput_BrightnessSupported,
        VideoInput_Contrast,
        VideoInput_ContrastSupported,
        VideoInput_Saturation,
        VideoInput_SaturationSupported,
        CODEC,
        VideoInput_Stream_Resolution,
        VideoInput_Stream_AvailResolutions,
        VideoInput_Stream_Framerate,
        VideoInput_Stream_AvailFrameRate,
        VideoInput_Stream_BitRate,
        VideoInput_Stream_MinBitRate,
        VideoInput_Stream_MaxBitRate,
        VideoInput_Stream_GopSize,
        VideoInput_Stream_GopSizeSupported,
        VideoInput_Stream_IPFrameInterval,
        VideoInput_Stream_IsReady,
        VideoInput_Stream_ConnectionType,
        VideoInput_Stream_UnicastPort,
        VideoInput_Stream_MulticastIP,
        VideoInput_Stream_MulicastPort,
        VideoInput_Stream_URI,

        // Streaming (driver side)
        Driver_RTSP_ConnectionTypes,
        Driver_RTSP_AudioDataFormats,
        Driver_RTSP_RequestType,
        Driver_CurrentDataFormat,
        Driver_MulticastTimeToLive,

        // Audio
        AudioIn_AACSamplingRate,
        AudioIn_AACSamplingRates,
        AudioIn_AACBitRate,
        AudioIn_AACBitRates,
        AudioIn_SamplingRateSupported,
        AudioIn_BitRateSupported,

        // PTZ
        MotorIndex,
        GotoPanTiltZoomAbs,
        GotoPanTiltZoomADU,
        GetPTZStatus,
        PanPosition,
        TiltPosition,
        ZoomPosition,
        PanSpeed,
        TiltSpeed,
        ZoomSpeed,
        ZoomDirection,
        ZoomStartSupported,
        ZoomStopSupported,
        PTMoveSupported,
        StopPanTiltCapability,
        PtzPanMin,
        PtzPanMax,
        PtzMinTilt,
        PtzMaxTilt,
        PtzBasePreset,
        PtzMaxPreset,
        PresetId,
        PTZCommandLoadPreset,
        PTZCommandQuickSetPreset,
        PTZCommandClearPreset,
        PTZCommandGotoHomePosition,
        PresetTourStopSupported,
        PTZSpecificCommandCode,
        PTZIrisAutoSupported,
        PTZIrisManualSupported,

        // Aliases: other names of a datum above (same value). Nothing below may be left without "=".
        MotorNumber = MotorIndex,
        EntityNumber = MotorIndex,
        PtzCapsCommandEntityNumber = MotorIndex,
        EntityZeroBasedNumberU32 = MotorIndex,
        Network_SubnetMask = SubnetMask,
        RESOLUTION = VideoInput_Stream_Resolution,
        FRAMERATE = VideoInput_Stream_Framerate,
        ENCODER_GOP = VideoInput_Stream_IPFrameInterval,
        Driver_RTSP_MulticastAddress = VideoInput_Stream_MulticastIP,
        Driver_RTSP_MulticastPort = VideoInput_Stream_MulicastPort,
        AudioIn_SupportedConnectionTypes = Driver_RTSP_ConnectionTypes,
        AudioIn_AudioDataFormats = Driver_RTSP_AudioDataFormats,
        PtzPanPosition = PanPosition,
        PtzTiltPos = TiltPosition,
        PtzGotoVerticalPosition = TiltPosition,
        PtzMinTiltLimit = PtzMinTilt,
        PtzMaxTiltLimit = PtzMaxTilt,
        PtzGotoPresetId = PresetId,
        PtzCapsPresets = PTZCommandLoadPreset,
        PtzCapsType = GotoPanTiltZoomAbs,
        PtzPanControlType = GotoPanTiltZoomAbs,
        PtzTiltControlType = GotoPanTiltZoomAbs,
        PanTiltCommandCapability = PTMoveSupported
    }

    /// <summary>
    /// Kinds of entities in a unit's capabilities tree.
    /// </summary>
    public enum EntityType
    {
        Unit,
        VideoEncoder,
        VideoInput,
        AudioInput,
        AudioOutput,
        InputPin,
        OutputPin,
        PTZ,

        // A stream under a video encoder is its video input.
        VideoInput_Stream = VideoInput
    }

    /// <summary>
    /// Commands a unit driver executes. Aliases at the end share the value of the command they name.
    /// </summary>
    public enum CommandType
    {
        Ping,
        Reboot,
        GetStreamUri,
        SendEncoderCommand,
        SpecificCommand,
        GotoPanTiltZoomAbs,
        GotoPanTiltZoomADU,
        GetPTZStatus,
        PanTill,
        StopPanTilt,
        ZoomCommand,
        ZoomStopCommand,
        PTZCommandLoadPreset,
        PTZCommandQuickSetPreset,
        PTZCommandClearPreset,
        PTZCommandGotoHomePosition,
        StopPresetTourCommand,

        // Aliases: absolute moves (the axes whose positions are given) and going to a preset.
        CmdPtzGoto = GotoPanTiltZoomAbs,
        PtzPan = GotoPanTiltZoomAbs,
        PtzTilt = GotoPanTiltZoomAbs,
        CmdPtzGotoPreset = PTZCommandLoadPreset
    }

    /// <summary>
    /// Status of a driver answer or trace.
    /// </summary>
    public enum StatusCode
    {
        Ok = 0,
        Fail,
        KeepAlive,
        Info
    }

    /// <summary>
    /// Kinds of discovery requests.
    /// </summary>
    public enum DiscoveryCommandType
    {
        DiscoverAll
    }

    /// <summary>
    /// Codes of the PTZ specific commands (value of ParameterType.PTZSpecificCommandCode).
    /// </summary>
    public enum PTZSpecificCommandCode
    {
        IrisAutoEnable,
        IrisAutoDisable
    }
}
