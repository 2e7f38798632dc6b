// Stand-in for the driver SDK parameter pairs (XmlInterface): ParamValuePair, ParamValuePairResponse, ParamValuePairContainer (+ typed lookups in Enums).
using System;
using System.Collections.Generic;
using System.Globalization;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;

namespace Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface
{
    /// <summary>
    /// One parameter and its value, kept as text (invariant culture).
    /// </summary>
    public class ParamValuePair
    {
        public ParamValuePair()
        {
            Value = string.Empty;
        }

        public ParamValuePair(ParameterType param, string value)
        {
            ParamEnum = param;
            Value = value ?? string.Empty;
        }

        public ParamValuePair(ParameterType param, int value)
            : this(param, value.ToString(CultureInfo.InvariantCulture))
        {
        }

        public ParamValuePair(ParameterType param, bool value)
            : this(param, value ? "true" : "false")
        {
        }

        public ParameterType ParamEnum { get; set; }

        /// <summary>
        /// The parameter's name (the ToString of <see cref="ParamEnum"/>).
        /// </summary>
        public string Param
        {
            get { return ParamEnum.ToString(); }
        }

        public string Value { get; set; }

        /// <summary>
        /// Reads the value as a boolean ("true"/"false", any case, or an integer: non zero is true).
        /// </summary>
        public bool TryGetBoolValue(out bool value)
        {
            if (bool.TryParse(Value?.Trim(), out value))
            {
                return true;
            }

            if (long.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
            {
                value = number != 0;
                return true;
            }

            value = false;
            return false;
        }

        public override string ToString()
        {
            return Param + "=" + Value;
        }
    }

    /// <summary>
    /// A parameter pair sent to the driver (SetConfig, commands).
    /// </summary>
    public class ParamValuePairResponse : ParamValuePair
    {
        public ParamValuePairResponse()
        {
        }

        public ParamValuePairResponse(ParameterType param, string value)
            : base(param, value)
        {
        }
    }

    /// <summary>
    /// A list of parameter pairs looked up by parameter type (first pair of that type).
    /// </summary>
    public class ParamValuePairContainer : List<ParamValuePair>
    {
        public ParamValuePair this[ParameterType param]
        {
            get { return GetPairOfType(param); }
        }

        public ParamValuePair GetPairOfType(ParameterType param)
        {
            return Find(pair => pair != null && pair.ParamEnum == param);
        }

        public bool Contains(ParameterType param)
        {
            return GetPairOfType(param) != null;
        }

        public bool TryGetValue(ParameterType param, out ParamValuePair pair)
        {
            pair = GetPairOfType(param);
            return pair != null;
        }

        public void UpdateOrAdd(ParameterType param, string value)
        {
            var pair = GetPairOfType(param);
            if (pair == null)
            {
                Add(new ParamValuePair(param, value));
            }
            else
            {
                pair.Value = value ?? string.Empty;
            }
        }

        public void UpdateOrAdd(ParameterType param, int value)
        {
            UpdateOrAdd(param, value.ToString(CultureInfo.InvariantCulture));
        }
    }
}

namespace Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums
{
    /// <summary>
    /// Typed lookups on a <see cref="ParamValuePairContainer"/>. Extension methods, so that
    /// <c>TryGetValue(p, out var pair)</c> still binds to the instance method returning the pair. They live in the
    /// Enums namespace because every caller imports it (one caller only aliases the XmlInterface namespace).
    /// </summary>
    public static class ParamValuePairContainerExtensions
    {
        public static bool TryGetValue(this ParamValuePairContainer container, ParameterType param, out string value)
        {
            value = null;
            if (container == null || !container.TryGetValue(param, out ParamValuePair pair))
            {
                return false;
            }

            value = pair.Value;
            return true;
        }

        public static bool TryGetValue(this ParamValuePairContainer container, ParameterType param, out int value)
        {
            value = 0;
            return container != null
                && container.TryGetValue(param, out ParamValuePair pair)
                && int.TryParse(pair.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryGetValue(this ParamValuePairContainer container, ParameterType param, out bool value)
        {
            value = false;
            return container != null
                && container.TryGetValue(param, out ParamValuePair pair)
                && pair.TryGetBoolValue(out value);
        }
    }
}
