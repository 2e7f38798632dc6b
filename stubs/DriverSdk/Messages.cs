// Stand-in for the driver SDK messages (XmlInterface): requests to the driver and the answers/events it sends back.
using System;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;

namespace Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface
{
    /// <summary>
    /// How to reach a unit.
    /// </summary>
    public class ConnectParams
    {
        public string IPv4 { get; set; }

        public int ControlPort { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Address of the archiver (the test machine) that connects to the unit.
        /// </summary>
        public string ArchiverIPv4 { get; set; }

        public string FirstAddFeatureSet { get; set; }
    }

    /// <summary>
    /// A command sent to an entity of the unit.
    /// </summary>
    public class Command
    {
        public Command()
        {
            Params = new ParamValuePairContainer();
        }

        public Guid EntityGuid { get; set; }

        public CommandType CommandType { get; set; }

        public ParamValuePairContainer Params { get; set; }
    }

    /// <summary>
    /// Configuration values to apply to an entity of the unit.
    /// </summary>
    public class SetConfigParams
    {
        public SetConfigParams()
        {
            Params = new ParamValuePairContainer();
        }

        public Guid EntityGuid { get; set; }

        public ParamValuePairContainer Params { get; set; }
    }

    /// <summary>
    /// Firmware upgrade request.
    /// </summary>
    public class FirmwareUpgradeParams
    {
        public string IPv4 { get; set; }

        public int ControlPort { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string FirmwarePath { get; set; }
    }

    /// <summary>
    /// Discovery request.
    /// </summary>
    public class DiscoveryCommand
    {
        public DiscoveryCommand()
        {
            Params = new ParamValuePairContainer();
        }

        public DiscoveryCommandType DiscoveryCommandType { get; set; }

        public Guid EntityGuid { get; set; }

        public ParamValuePairContainer Params { get; set; }
    }

    /// <summary>
    /// Status of a driver answer (Ok until the driver says otherwise).
    /// </summary>
    public class ResponseParams
    {
        public ResponseParams()
        {
            StatusCode = StatusCode.Ok;
            StatusDetails = string.Empty;
        }

        public StatusCode StatusCode { get; set; }

        public string StatusDetails { get; set; }
    }

    /// <summary>
    /// Answer to a command: the values the command returns.
    /// </summary>
    public class OnCommand : ResponseParams
    {
        public OnCommand()
        {
            Params = new ParamValuePairContainer();
        }

        public ParamValuePairContainer Params { get; set; }
    }

    /// <summary>
    /// Answer to SetConfig.
    /// </summary>
    public class OnSetConfigParams : ResponseParams
    {
        /// <summary>
        /// True when the applied values only take effect after a restart of the streams/unit.
        /// </summary>
        public bool StreamNeedsToBeRestarted { get; set; }
    }

    /// <summary>
    /// Answer to GetCapabilities.
    /// </summary>
    public class OnGetCapabilitiesParams : ResponseParams
    {
        public EntityCaps UnitCaps { get; set; }
    }

    /// <summary>
    /// Answer to FirmwareUpgrade (progress comes as events).
    /// </summary>
    public class OnFirmwareUpgrade : ResponseParams
    {
    }

    /// <summary>
    /// An event sent by the unit.
    /// </summary>
    public class OnEvent : ResponseParams
    {
        public OnEvent()
        {
            Params = new ParamValuePairContainer();
        }

        public ParamValuePairContainer Params { get; set; }
    }

    /// <summary>
    /// A unit found by discovery.
    /// </summary>
    public class OnDiscoveryEvent : ResponseParams
    {
        public OnDiscoveryEvent()
        {
            Params = new ParamValuePairContainer();
        }

        public ParamValuePairContainer Params { get; set; }
    }
}
