// Stand-in for the unit's driver: a unit driver (AbstractUnitDriver) that logs in to the simulated camera's control service and drives its state.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitDrivers.Base.AbstractUnitDrivers;
using Microsoft.Ccr.Core;
using UnitDriverBase;
using C = Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.CommandType;
using P = Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.ParameterType;

namespace SimulatedUnit
{
    /// <summary>
    /// Driver of the simulated camera. Connect opens a control session (TCP, one line per request) and logs in;
    /// every later call checks the session with a PING, then reads or changes the camera's state. Refusals answer
    /// StatusCode.Fail with the reason and trace it as Fail; successes trace Ok with what was done.
    /// </summary>
    public class SimulatedUnitDriver : AbstractUnitDriver
    {
        public const string DefaultDriverName = "SimulatedUnit";

        private static readonly (string Name, P Flag, P Value)[] Imaging =
        {
            ("Brightness", P.VideoInput_BrightnessSupported, P.VideoInput_Brightness),
            ("Saturation", P.VideoInput_SaturationSupported, P.VideoInput_Saturation),
            ("Contrast", P.VideoInput_ContrastSupported, P.VideoInput_Contrast)
        };

        private static readonly P[] PtzCommands =
        {
            P.ZoomStartSupported, P.ZoomStopSupported, P.PTMoveSupported, P.StopPanTiltCapability, P.GotoPanTiltZoomAbs,
            P.GotoPanTiltZoomADU, P.GetPTZStatus, P.PTZCommandGotoHomePosition, P.PTZCommandLoadPreset, P.PTZCommandQuickSetPreset,
            P.PTZCommandClearPreset, P.PresetTourStopSupported, P.PTZIrisAutoSupported, P.PTZIrisManualSupported
        };

        private readonly object m_calls = new object();
        private ControlLink m_link;
        private Guid m_unitGuid;
        private int m_port;
        private string m_userName;
        private string m_password;
        private string m_rebootedAddress;
        private DateTime m_backAt;

        public SimulatedUnitDriver(SimulatedCamera camera, string driverName = DefaultDriverName)
            : base(driverName)
        {
            Camera = camera ?? throw new ArgumentNullException(nameof(camera));
        }

        public SimulatedCamera Camera { get; }

        public override void Dispose()
        {
            lock (m_calls)
            {
                CloseLink();
            }

            base.Dispose();
        }

        protected override IEnumerator<ITask> DoConnect(Guid unitGuid, ConnectParams connectParams, ResponseMsg responseMsg)
        {
            Answer<ResponseParams>(responseMsg, "Connect", _ =>
            {
                CloseLink();
                m_link = OpenLink(connectParams.IPv4, connectParams.ControlPort, connectParams.UserName, connectParams.Password);
                m_port = connectParams.ControlPort;
                m_userName = connectParams.UserName;
                m_password = connectParams.Password;
                responseMsg.UnitGuid = m_unitGuid = m_link.UnitGuid;
                return $"logged in as {m_userName} to {m_link.Model} {m_unitGuid} at {m_link.Address}:{m_port}, firmware {m_link.Firmware}";
            });
            yield break;
        }

        protected override IEnumerator<ITask> DoGetCapabilities(Guid unitGuid, ResponseMsg responseMsg)
        {
            Answer<OnGetCapabilitiesParams>(responseMsg, "GetCapabilities", answer =>
            {
                var link = Session(unitGuid);
                lock (Camera.SyncRoot)
                {
                    answer.UnitCaps = BuildCaps();
                }

                var counts = answer.UnitCaps.SubEntities.GroupBy(e => e.Type).Select(g => $"{g.Count()} {g.Key}");
                return $"{link.Model} at {link.Address}: {string.Join(", ", counts)}";
            });
            yield break;
        }

        protected override IEnumerator<ITask> DoSetConfig(Guid unitGuid, SetConfigParams setConfigParams, ResponseMsg responseMsg)
        {
            Answer<OnSetConfigParams>(responseMsg, "SetConfig", answer =>
            {
                Session(unitGuid);
                var values = setConfigParams.Params ?? new ParamValuePairContainer();
                Func<string> moveUnit = null;
                EntityCaps caps;
                lock (Camera.SyncRoot)
                {
                    caps = Find(BuildCaps(), setConfigParams.EntityGuid);
                    Ensure(caps != null, $"unknown entity {setConfigParams.EntityGuid}");
                    Ensure(values.Count > 0, $"no value to set on {caps.Name}");
                    if (caps.Type == EntityType.Unit)
                    {
                        moveUnit = CheckNetwork(caps, values);
                    }
                    else
                    {
                        var entity = Entity(caps.Guid);
                        values.Select(pair => Check(caps, entity, pair)).ToList().ForEach(apply => apply());
                    }
                }

                var applied = $"{caps.Name}: {string.Join(", ", values)} applied";
                answer.StreamNeedsToBeRestarted = moveUnit != null;
                return moveUnit == null ? applied : applied + "; " + moveUnit();
            });
            yield break;
        }

        protected override IEnumerator<ITask> DoSendCommand(Guid unitGuid, Command command, ResponseMsg responseMsg)
        {
            Answer<OnCommand>(responseMsg, command.CommandType.ToString(), answer =>
            {
                var link = Session(unitGuid);
                if (command.CommandType == C.Ping)
                {
                    var watch = Stopwatch.StartNew();
                    var uptime = long.Parse(link.Request("PING"), CultureInfo.InvariantCulture);
                    return string.Format(CultureInfo.InvariantCulture, "{0} at {1} answered in {2:0.00} ms, up for {3:0.0} s",
                        link.Model, link.Address, watch.Elapsed.TotalMilliseconds, uptime / 1000.0);
                }

                if (command.CommandType == C.Reboot)
                {
                    Ensure(command.EntityGuid == Guid.Empty || command.EntityGuid == link.UnitGuid, $"Reboot goes to the unit, not to entity {command.EntityGuid}");
                    var duration = int.Parse(link.Request("REBOOT"), CultureInfo.InvariantCulture);
                    m_rebootedAddress = link.Address;
                    m_backAt = DateTime.UtcNow.AddMilliseconds(duration + 3000);
                    CloseLink();
                    return $"{link.Model} at {link.Address} restarting, back in {duration} ms";
                }

                lock (Camera.SyncRoot)
                {
                    return command.CommandType == C.GetStreamUri ? StreamUri(link, command, answer)
                        : command.CommandType == C.SendEncoderCommand ? EncoderCommand(command)
                        : Ptz(command, answer);
                }
            });
            yield break;
        }

        protected override IEnumerator<ITask> DoDisconnect(Guid unitGuid, ResponseMsg responseMsg)
        {
            Answer<ResponseParams>(responseMsg, "Disconnect", _ =>
            {
                var address = m_link?.Address;
                CloseLink();
                return address == null ? "not connected" : "logged out from " + address;
            });
            yield break;
        }

        // Uploads the file at FirmwarePath in four chunks and installs it; progress and outcome go out as events.
        protected override IEnumerator<ITask> DoFirmwareUpgrade(FirmwareUpgradeParams upgrade, ResponseMsg responseMsg)
        {
            Answer<OnFirmwareUpgrade>(responseMsg, "FirmwareUpgrade", _ =>
            {
                var path = upgrade.FirmwarePath ?? string.Empty;
                using (var link = OpenLink(upgrade.IPv4, upgrade.ControlPort, upgrade.UserName, upgrade.Password))
                {
                    var unit = responseMsg.UnitGuid = m_unitGuid = link.UnitGuid;
                    if (!File.Exists(path))
                    {
                        Event(unit, (P.General_FileUploaded, false));
                        Event(unit, (P.General_FirmwareUpgradeEnd, false));
                        throw new ArgumentException($"firmware file '{path}' not found: nothing uploaded");
                    }

                    var image = File.ReadAllBytes(path);
                    var chunk = Math.Max(1, (image.Length + 3) / 4);
                    for (var offset = 0; offset < image.Length; offset += chunk)
                    {
                        var sent = Convert.ToBase64String(image, offset, Math.Min(chunk, image.Length - offset));
                        var received = long.Parse(link.Request("UPLOAD " + sent), CultureInfo.InvariantCulture);
                        Event(unit, (P.General_FileUploadPercentage, received * 100 / image.Length));
                    }

                    var reply = link.Exchange("INSTALL");
                    var supported = reply.StartsWith("OK ", StringComparison.Ordinal);
                    Event(unit, (P.General_FileUploaded, true), (P.General_FileSupported, supported));
                    if (!supported)
                    {
                        Event(unit, (P.General_FirmwareUpgradeEnd, false));
                        throw new ArgumentException($"'{path}' is not supported by the unit: {reply}");
                    }

                    for (var percent = 25; percent <= 100; percent += 25)
                    {
                        Event(unit, (P.General_FirmwareUpgradePercentage, percent));
                    }

                    Event(unit, (P.General_FirmwareUpgradeEnd, true));
                    return $"'{path}' ({image.Length} bytes) installed on {link.Model} at {link.Address}: firmware {link.Firmware} -> {reply.Substring(3)}";
                }
            });
            yield break;
        }

        // Runs one driver call: fills the answer (of type T) and traces the outcome. Refusals (argument and state errors) and lost
        // links answer Fail; other exceptions go to the base class (Fail with the exception).
        private void Answer<T>(ResponseMsg responseMsg, string call, Func<T, string> action) where T : ResponseParams, new()
        {
            lock (m_calls)
            {
                var answer = responseMsg.ResponseParams as T ?? new T();
                responseMsg.ResponseParams = answer;
                try
                {
                    answer.StatusDetails = action(answer);
                    answer.StatusCode = StatusCode.Ok;
                    Trace(m_unitGuid, StatusCode.Ok, $"{call}: {answer.StatusDetails}");
                }
                catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is IOException || ex is SocketException)
                {
                    answer.StatusCode = StatusCode.Fail;
                    answer.StatusDetails = $"{call}: {ex.Message}";
                    Trace(m_unitGuid, StatusCode.Fail, answer.StatusDetails);
                }
            }
        }

        // Opens a logged in session. While the unit this driver rebooted is down, waits for it to come back.
        private ControlLink OpenLink(string address, int port, string userName, string password)
        {
            while (true)
            {
                try
                {
                    return new ControlLink(address, port, userName, password);
                }
                catch (SocketException) when (address == m_rebootedAddress && DateTime.UtcNow < m_backAt)
                {
                    Thread.Sleep(100);
                }
                catch (SocketException ex)
                {
                    throw new IOException($"no unit answers at {address}:{port} ({ex.SocketErrorCode})");
                }
            }
        }

        private ControlLink Session(Guid unitGuid)
        {
            if (m_link == null)
            {
                throw new InvalidOperationException("not connected to the unit");
            }

            Ensure(unitGuid == m_link.UnitGuid, $"unknown unit {unitGuid}");
            try
            {
                m_link.Request("PING");
                return m_link;
            }
            catch (IOException ex)
            {
                CloseLink();
                throw new IOException("connection to the unit lost: " + ex.Message);
            }
        }

        private void CloseLink()
        {
            m_link?.Dispose();
            m_link = null;
        }

        private void Event(Guid unitGuid, params (P Param, object Value)[] values)
        {
            var onEvent = new OnEvent();
            onEvent.Params.AddRange(values.Select(v => new ParamValuePair(v.Param, Text(v.Value))));
            Callbacks?.SendBackEvent(unitGuid, onEvent);
        }

        private object Entity(Guid guid)
        {
            return guid == Camera.Guid ? Camera
                : (object)Camera.VideoEncoders.FirstOrDefault(e => e.Guid == guid)
                ?? (object)Camera.MediaEndpoints.FirstOrDefault(e => e.Guid == guid)
                ?? Camera.PtzMotors.FirstOrDefault(m => m.Guid == guid);
        }

        private static EntityCaps Find(EntityCaps caps, Guid guid)
        {
            return caps.Guid == guid ? caps : caps.SubEntities.Select(sub => Find(sub, guid)).FirstOrDefault(found => found != null);
        }

        // The capabilities tree, from the camera's current state (caller holds the camera's SyncRoot).
        private EntityCaps BuildCaps()
        {
            var unit = Caps(Camera.Guid, EntityType.Unit, 0, Camera.Model,
                (P.Ipv4Address, Camera.Address), (P.SubnetMask, Camera.SubnetMask), (P.Network_Gateway, Camera.Gateway),
                (P.Network_PrefixLength, BitOperations.PopCount(Bits(Camera.SubnetMask))), (P.Network_DhcpEnable, Camera.DhcpEnabled),
                (P.Network_SetIpv4Address, true), (P.Network_SetDhcpStatus, true), (P.Unit_RebootSupportedCap, true),
                (P.General_FirmwareVersion, Camera.FirmwareVersion), (P.FirmwareUpgradeSupport, Camera.FirmwareUpgradeSupported), (P.Network_Uuid, Camera.Guid));
            foreach (var encoder in Camera.VideoEncoders)
            {
                var imaging = Imaging.SelectMany(setting => new (P, object)[]
                {
                    (setting.Flag, encoder.Imaging.ContainsKey(setting.Name)),
                    (setting.Value, encoder.Imaging.TryGetValue(setting.Name, out var value) ? value : null)
                });
                var commands = encoder.Commands.Length > 0 ? string.Join(";", encoder.Commands) : null;
                var caps = Caps(encoder.Guid, EntityType.VideoEncoder, encoder.Number, encoder.Name, imaging.Append((P.Video_EncoderCommands, commands)).ToArray());
                foreach (var stream in encoder.Streams)
                {
                    var gop = stream.GopSupported ? stream.GopFrames : (int?)null;
                    caps.SubEntities.Add(Caps(stream.Guid, EntityType.VideoInput_Stream, stream.Number, stream.Name, Media(stream,
                        (P.CODEC, stream.Codec), (P.VideoInput_Stream_AvailResolutions, string.Join(",", stream.Resolutions)),
                        (P.VideoInput_Stream_Resolution, stream.Resolution), (P.VideoInput_Stream_AvailFrameRate, string.Join(",", stream.FrameRates)),
                        (P.VideoInput_Stream_Framerate, stream.FrameRate), (P.VideoInput_Stream_MinBitRate, stream.MinBitRate),
                        (P.VideoInput_Stream_MaxBitRate, stream.MaxBitRate), (P.VideoInput_Stream_BitRate, stream.BitRate),
                        (P.VideoInput_Stream_GopSizeSupported, stream.GopSupported), (P.VideoInput_Stream_IsReady, true),
                        (P.VideoInput_Stream_IPFrameInterval, gop), (P.VideoInput_Stream_GopSize, gop.HasValue ? Math.Max(1, gop.Value / stream.FrameRate) : null))));
                }

                unit.SubEntities.Add(caps);
            }

            foreach (var input in Camera.AudioInputs)
            {
                var rates = input.SamplingRates.Length > 0;
                var bitRates = input.BitRates.Length > 0;
                unit.SubEntities.Add(Caps(input.Guid, EntityType.AudioInput, input.Number, input.Name, Media(input,
                    (P.AudioIn_AudioDataFormats, string.Join(",", input.DataFormats)), (P.Driver_CurrentDataFormat, input.Codec),
                    (P.AudioIn_SamplingRateSupported, rates), (P.AudioIn_BitRateSupported, bitRates),
                    (P.AudioIn_AACSamplingRates, rates ? string.Join(",", input.SamplingRates) : null), (P.AudioIn_AACSamplingRate, rates ? input.SamplingRate : null),
                    (P.AudioIn_AACBitRates, bitRates ? string.Join(",", input.BitRates) : null), (P.AudioIn_AACBitRate, bitRates ? input.BitRate : null))));
            }

            unit.SubEntities.AddRange(Camera.AudioOutputs.Select(output => Caps(output.Guid, EntityType.AudioOutput, output.Number, output.Name,
                Media(output, (P.AudioIn_AudioDataFormats, output.Codec), (P.Driver_CurrentDataFormat, output.Codec)))));
            foreach (var motor in Camera.PtzMotors)
            {
                unit.SubEntities.Add(Caps(motor.Guid, EntityType.PTZ, motor.Number, motor.Name, PtzCommands.Select(command => (command, (object)motor.Supports(command))).Concat(new (P, object)[]
                {
                    (P.MotorIndex, motor.Number), (P.PtzPanMin, motor.PanMin), (P.PtzPanMax, motor.PanMax), (P.PtzMinTilt, motor.TiltMin),
                    (P.PtzMaxTilt, motor.TiltMax), (P.PtzBasePreset, motor.HasPresets ? motor.BasePreset : null), (P.PtzMaxPreset, motor.HasPresets ? motor.MaxPreset : null),
                    (P.PanPosition, (int)Math.Round(motor.Pan)), (P.TiltPosition, (int)Math.Round(motor.Tilt)), (P.ZoomPosition, (int)Math.Round(motor.Zoom))
                }).ToArray()));
            }

            return unit;
        }

        // An entity's capabilities; values given as null are left out.
        private static EntityCaps Caps(Guid guid, EntityType type, int number, string name, params (P Param, object Value)[] values)
        {
            var caps = new EntityCaps { Guid = guid, Type = type, NumberZeroBased = number, Name = name };
            caps.Params.AddRange(values.Where(v => v.Value != null).Select(v => new ParamValuePair(v.Param, Text(v.Value))));
            return caps;
        }

        private static (P, object)[] Media(MediaEndpoint endpoint, params (P, object)[] values)
        {
            var multicast = endpoint.MulticastAddress.Length > 0;
            return values.Append((P.Driver_RTSP_ConnectionTypes, string.Join(",", endpoint.ConnectionTypes)))
                .Append((P.Driver_RTSP_MulticastAddress, multicast ? endpoint.MulticastAddress : null))
                .Append((P.Driver_RTSP_MulticastPort, multicast ? endpoint.MulticastPort : null)).ToArray();
        }

        private static string Text(object value)
        {
            return value is bool flag ? (flag ? "true" : "false")
                : value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        // Checks one value against the entity's capabilities (the list, range or flag that publishes it); returns what applies it.
        private static Action Check(EntityCaps caps, object entity, ParamValuePair pair)
        {
            var stream = entity as VideoStream;
            var input = entity as AudioInput;
            var endpoint = entity as MediaEndpoint;
            var imaging = Imaging.FirstOrDefault(setting => setting.Value == pair.ParamEnum);
            return pair.ParamEnum switch
            {
                P.VideoInput_Stream_Resolution => Set(OneOf(caps, P.VideoInput_Stream_AvailResolutions, pair), v => stream.Resolution = v),
                P.VideoInput_Stream_Framerate => Set(int.Parse(OneOf(caps, P.VideoInput_Stream_AvailFrameRate, pair)), v => stream.FrameRate = v),
                P.VideoInput_Stream_BitRate => Set(Number(Require(caps, P.VideoInput_Stream_MaxBitRate, pair), stream?.MinBitRate ?? 0, stream?.MaxBitRate ?? 0),
                    v => stream.BitRate = v),
                P.VideoInput_Stream_IPFrameInterval => Set(Number(Require(caps, P.VideoInput_Stream_GopSizeSupported, pair), 1, 1800), v => stream.GopFrames = v),
                P.VideoInput_Stream_GopSize => Set(Number(Require(caps, P.VideoInput_Stream_GopSizeSupported, pair), 1, 60), v => stream.GopFrames = v * stream.FrameRate),
                P.AudioIn_AudioDataFormats or P.Driver_CurrentDataFormat => Set(OneOf(caps, P.AudioIn_AudioDataFormats, pair), v => endpoint.Codec = v),
                P.AudioIn_AACSamplingRate => Set(int.Parse(OneOf(caps, P.AudioIn_AACSamplingRates, pair)), v => input.SamplingRate = v),
                P.AudioIn_AACBitRate => Set(int.Parse(OneOf(caps, P.AudioIn_AACBitRates, pair)), v => input.BitRate = v),
                P.VideoInput_Brightness or P.VideoInput_Saturation or P.VideoInput_Contrast =>
                    Set(Number(Require(caps, imaging.Flag, pair), 0, 100), v => ((VideoEncoder)entity).Imaging[imaging.Name] = v),
                P.Driver_RTSP_MulticastAddress => Set(Ipv4(Require(caps, P.Driver_RTSP_ConnectionTypes, pair).Value, pair.Param, true), v => endpoint.MulticastAddress = v),
                P.Driver_RTSP_MulticastPort => Set(Number(Require(caps, P.Driver_RTSP_ConnectionTypes, pair), 1, 65535), v => endpoint.MulticastPort = v),
                _ => throw new ArgumentException($"{pair.Param} is not a setting of {caps.Name}")
            };
        }

        private static Action Set<T>(T value, Action<T> apply)
        {
            return () => apply(value);
        }

        // Checks the unit's network settings together; returns what applies them (and reopens the session there).
        private Func<string> CheckNetwork(EntityCaps caps, ParamValuePairContainer values)
        {
            string address = Camera.Address, staticAddress = null, mask = null, gateway = Camera.Gateway;
            var dhcp = Camera.DhcpEnabled;
            var prefix = -1;
            foreach (var pair in values)
            {
                switch (pair.ParamEnum)
                {
                    case P.Ipv4Address:
                        Require(caps, P.Network_SetIpv4Address, pair);
                        address = staticAddress = Ipv4(pair.Value, pair.Param);
                        break;
                    case P.SubnetMask:
                        mask = Ipv4(pair.Value, pair.Param);
                        Ensure(Bits(mask) == Mask(BitOperations.PopCount(Bits(mask))), $"{mask} is not a subnet mask");
                        break;
                    case P.Network_Gateway:
                        gateway = Ipv4(pair.Value, pair.Param);
                        break;
                    case P.Network_PrefixLength:
                        prefix = Number(pair, 0, 32);
                        break;
                    case P.Network_DhcpEnable:
                        Require(caps, P.Network_SetDhcpStatus, pair);
                        Ensure(pair.TryGetBoolValue(out dhcp), $"{pair.Param} '{pair.Value}' is not a boolean");
                        break;
                    default:
                        throw new ArgumentException($"{pair.Param} is not a setting of {caps.Name}");
                }
            }

            if (prefix >= 0)
            {
                Ensure(mask == null || Bits(mask) == Mask(prefix), $"subnet mask {mask} and prefix length {prefix} disagree");
                var bytes = new byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(bytes, Mask(prefix));
                mask = new IPAddress(bytes).ToString();
            }

            mask = mask ?? Camera.SubnetMask;
            var effective = dhcp ? Camera.DhcpAddress : address;
            Ensure(!dhcp || staticAddress == null, $"a static address ({staticAddress}) can't be set while DHCP is on");
            Ensure(IPAddress.IsLoopback(IPAddress.Parse(effective)), $"{effective} is not a loopback address: the unit lives on this machine only");
            Ensure((Bits(effective) & Bits(mask)) == (Bits(gateway) & Bits(mask)), $"gateway {gateway} is outside the subnet of {effective}/{mask}");
            return () =>
            {
                if (!Camera.ApplyNetwork(address, mask, gateway, dhcp))
                {
                    return $"the unit stays at {effective}";
                }

                CloseLink();
                if (dhcp)
                {
                    return $"the unit took its DHCP address {effective}: connect to it there";
                }

                m_link = OpenLink(effective, m_port, m_userName, m_password);
                return $"the unit moved to {effective}, session reopened there";
            };
        }

        // The URI of a stream, an audio input or output for a connection type. A multicast group and port, or a data format, given with
        // the command become the entity's: the RTSP server serves what the URI names.
        private string StreamUri(ControlLink link, Command command, OnCommand answer)
        {
            var endpoint = Camera.MediaEndpoints.FirstOrDefault(e => e.Guid == command.EntityGuid);
            Ensure(endpoint != null, $"entity {command.EntityGuid} has no media stream");
            var type = command.Params.TryGetValue(P.VideoInput_Stream_ConnectionType, out string given) ? given.Trim() : string.Empty;
            Ensure(endpoint.ConnectionTypes.Contains(type), $"connection type '{type}' is not one of {endpoint.Name}'s ({string.Join(",", endpoint.ConnectionTypes)})");
            string group = endpoint.MulticastAddress, format = endpoint.Codec;
            var port = endpoint.MulticastPort;
            var query = new List<string>();
            if (type == "multicast_udp")
            {
                group = Ipv4(command.Params.TryGetValue(P.VideoInput_Stream_MulticastIP, out string address) && address.Length > 0 ? address : group, "multicast address", true);
                port = command.Params.TryGetValue(P.VideoInput_Stream_MulicastPort, out ParamValuePair portPair) ? Number(portPair, 1, 65535) : port;
                Ensure(port > 0, $"no multicast port given or set for {endpoint.Name}");
                query.Add($"multicast={group}&port={port}");
            }
            else if (command.Params.TryGetValue(P.VideoInput_Stream_UnicastPort, out ParamValuePair unicast))
            {
                Number(unicast, 1, 65535);
            }

            if (endpoint is AudioInput input && command.Params.TryGetValue(P.Driver_CurrentDataFormat, out format))
            {
                Ensure(input.DataFormats.Contains(format), $"data format '{format}' is not one of {input.Name}'s ({string.Join(",", input.DataFormats)})");
                query.Add("format=" + format);
            }

            endpoint.MulticastAddress = group;
            endpoint.MulticastPort = port;
            endpoint.Codec = format;
            var uri = $"{(type == "rtsp_http" ? "http" : "rtsp")}://{link.Address}:{Camera.RtspPort}/{endpoint.Path}"
                + (query.Count > 0 ? "?" + string.Join("&", query) : string.Empty);
            answer.Params.Add(new ParamValuePair(P.VideoInput_Stream_URI, uri));
            return $"{endpoint.Name} over {type}: {uri}";
        }

        private string EncoderCommand(Command command)
        {
            var name = command.Params.TryGetValue(P.Command_EncoderCommand, out string given) ? given.Trim() : string.Empty;
            var encoders = Camera.VideoEncoders.Where(e => command.EntityGuid == Guid.Empty || e.Guid == command.EntityGuid).ToList();
            Ensure(encoders.Count > 0, $"entity {command.EntityGuid} is not a video encoder");
            var encoder = encoders.FirstOrDefault(e => e.Commands.Contains(name, StringComparer.OrdinalIgnoreCase));
            Ensure(encoder != null, $"encoder command '{name}' is not supported ({string.Join(";", encoders.SelectMany(e => e.Commands))})");
            var on = !(encoder.CommandStates.TryGetValue(name, out var state) && state);
            encoder.CommandStates[name] = on;
            return $"{encoder.Name}: {name} {(on ? "on" : "off")}";
        }

        private string Ptz(Command command, OnCommand answer)
        {
            var motor = Camera.PtzMotors.FirstOrDefault(m => m.Guid == command.EntityGuid);
            if (command.Params.TryGetValue(P.MotorIndex, out ParamValuePair index))
            {
                var number = Number(index, 0, int.MaxValue);
                var named = Camera.PtzMotors.FirstOrDefault(m => m.Number == number);
                Ensure(named != null, $"unknown PTZ motor {number}");
                Ensure(motor == null || motor == named, $"motor {number} is not entity {command.EntityGuid}");
                motor = named;
            }

            Ensure(motor != null, $"no PTZ motor named (entity {command.EntityGuid})");
            var direction = command.Params.TryGetValue(P.ZoomDirection, out string text) ? text.Trim().ToLowerInvariant() : string.Empty;
            var iris = command.Params.TryGetValue(P.PTZSpecificCommandCode, out string code) ? code : string.Empty;
            var irisAuto = iris == nameof(PTZSpecificCommandCode.IrisAutoEnable) ? true : iris == nameof(PTZSpecificCommandCode.IrisAutoDisable) ? false : (bool?)null;
            var result = command.CommandType switch
            {
                C.ZoomCommand => Done(() => motor.StartZoom((Integer(command, P.ZoomSpeed) ?? 50) * direction switch
                {
                    "tele" or "in" => 1,
                    "wide" or "out" => -1,
                    _ => throw new ArgumentException($"zoom direction '{direction}' is neither tele nor wide")
                })),
                C.ZoomStopCommand => Done(motor.StopZoom),
                C.PanTill => Done(() => motor.StartPanTilt(Integer(command, P.PanSpeed) ?? 0, Integer(command, P.TiltSpeed) ?? 0)),
                C.StopPanTilt => Done(motor.StopPanTilt),
                C.GotoPanTiltZoomAbs => Done(() => motor.Goto(Real(command, P.PanPosition), Real(command, P.TiltPosition), Real(command, P.ZoomPosition))),
                C.GotoPanTiltZoomADU => Done(() => motor.GotoPercent(Real(command, P.PanPosition), Real(command, P.TiltPosition), Real(command, P.ZoomPosition))),
                C.GetPTZStatus => Done(() => answer.Params.AddRange(new[] { (P.PanPosition, motor.Pan), (P.TiltPosition, motor.Tilt), (P.ZoomPosition, motor.Zoom) }
                    .Select(axis => new ParamValuePair(axis.Item1, (int)Math.Round(axis.Item2))))),
                C.PTZCommandGotoHomePosition => Done(motor.GotoHome),
                C.PTZCommandLoadPreset => motor.LoadPreset(Preset(command)) ? null : $"{motor.Name}: preset {Preset(command)} is empty, position kept ({motor.Describe()})",
                C.PTZCommandQuickSetPreset => Done(() => motor.SetPreset(Preset(command))),
                C.PTZCommandClearPreset => Done(() => motor.ClearPreset(Preset(command))),
                C.SpecificCommand => Done(() => motor.IrisAuto = irisAuto ?? throw new ArgumentException($"unknown PTZ specific command '{iris}'")),
                C.StopPresetTourCommand => $"{motor.Name}: preset tour {(motor.StopPresetTour() ? "stopped" : "was not running")}",
                _ => throw new ArgumentException($"command {command.CommandType} is not supported")
            };
            if (command.CommandType == C.StopPresetTourCommand)
            {
                Trace(m_unitGuid, StatusCode.Info, "OperatePresetTour Stop succeeded");
            }

            return result ?? $"{motor.Name}: {command.CommandType} done, {motor.Describe()}";
        }

        private static string Done(Action action)
        {
            action();
            return null;
        }

        private static int Preset(Command command)
        {
            return Integer(command, P.PresetId) ?? throw new ArgumentException("no preset given");
        }

        private static int? Integer(Command command, P param)
        {
            var value = Real(command, param);
            return value.HasValue ? (int)Math.Round(value.Value) : (int?)null;
        }

        private static double? Real(Command command, P param)
        {
            return !command.Params.TryGetValue(param, out ParamValuePair pair) ? (double?)null
                : double.TryParse(pair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value
                : throw new ArgumentException($"{pair.Param} '{pair.Value}' is not a number");
        }

        private static void Ensure(bool condition, string refusal)
        {
            if (!condition)
            {
                throw new ArgumentException(refusal);
            }
        }

        private static ParamValuePair Require(EntityCaps caps, P needed, ParamValuePair pair)
        {
            Ensure(caps.Params.TryGetValue(needed, out string value) && value != "false", $"{pair.Param} is not a setting of {caps.Name} ({needed} is not set)");
            return pair;
        }

        private static string OneOf(EntityCaps caps, P list, ParamValuePair pair)
        {
            Require(caps, list, pair);
            var allowed = caps.Params[list].Value.Split(',');
            Ensure(allowed.Contains(pair.Value.Trim()), $"{pair.Param} '{pair.Value}' is not in the {list} of {caps.Name} ({string.Join(",", allowed)})");
            return pair.Value.Trim();
        }

        private static int Number(ParamValuePair pair, int min, int max)
        {
            var valid = int.TryParse(pair.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= min && value <= max;
            Ensure(valid, $"{pair.Param} '{pair.Value}' is not a number in {min}..{max}");
            return value;
        }

        private static string Ipv4(string value, string what, bool multicast = false)
        {
            var valid = IPAddress.TryParse(value, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork;
            Ensure(valid && (!multicast || (ip.GetAddressBytes()[0] & 0xF0) == 0xE0), $"{what} '{value}' is not an IPv4{(multicast ? " multicast" : string.Empty)} address");
            return ip.ToString();
        }

        private static uint Bits(string address)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(address).GetAddressBytes());
        }

        private static uint Mask(int prefix)
        {
            return prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
        }

        // A logged in control session: one request line, one answer line.
        private sealed class ControlLink : IDisposable
        {
            private readonly TcpClient m_client = new TcpClient { ReceiveTimeout = 5000, SendTimeout = 5000 };
            private readonly StreamReader m_reader;
            private readonly StreamWriter m_writer;

            public ControlLink(string address, int port, string userName, string password)
            {
                Address = Ipv4(address, "unit address");
                try
                {
                    var connect = m_client.ConnectAsync(IPAddress.Parse(Address), port);
                    if (!connect.Wait(3000))
                    {
                        throw new SocketException((int)SocketError.TimedOut);
                    }

                    m_reader = new StreamReader(m_client.GetStream(), Encoding.ASCII);
                    m_writer = new StreamWriter(m_client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
                    var login = Exchange($"LOGIN {userName} {password}").Split(' ');
                    UnitGuid = login[0] == "OK" && login.Length == 4 ? Guid.Parse(login[1])
                        : throw new InvalidOperationException($"login to {Address}:{port} as {userName} refused: {string.Join(" ", login.Skip(1))}");
                    Model = login[2];
                    Firmware = login[3];
                }
                catch (Exception ex)
                {
                    m_client.Dispose();
                    throw ex is AggregateException && ex.InnerException is SocketException refused ? refused : ex;
                }
            }

            public string Address { get; }
            public Guid UnitGuid { get; }
            public string Model { get; }
            public string Firmware { get; }

            public string Exchange(string request)
            {
                m_writer.WriteLine(request);
                return m_reader.ReadLine() ?? throw new IOException("the unit closed the connection");
            }

            /// <summary>
            /// Sends a request the unit must accept; returns what follows "OK ".
            /// </summary>
            public string Request(string request)
            {
                var reply = Exchange(request);
                return reply.StartsWith("OK ", StringComparison.Ordinal) ? reply.Substring(3)
                    : throw new InvalidOperationException($"the unit refused {request.Split(' ')[0]}: {reply}");
            }

            public void Dispose()
            {
                try
                {
                    m_writer.WriteLine("QUIT");
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    // already closed by the unit
                }

                m_client.Dispose();
            }
        }
    }
}
