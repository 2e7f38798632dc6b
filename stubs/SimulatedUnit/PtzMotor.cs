// Stand-in for the PTZ motor of the simulated camera: positions, continuous moves (integrated over time), limits, presets, home, iris and preset tour.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;

namespace SimulatedUnit
{
    /// <summary>
    /// One pan-tilt-zoom motor. Pan and tilt are in degrees, zoom in steps of ZoomMin..ZoomMax (by default percent of the optical range). Continuous moves
    /// run at a speed in percent (-100..100) of the top speed; their position is computed when read. Refusals throw
    /// <see cref="ArgumentException"/> with the reason, as do commands for a part the motor lacks (zoom, presets, preset
    /// tour). Not thread safe: callers hold the camera's SyncRoot.
    /// </summary>
    public sealed class PtzMotor
    {
        private static readonly double[] TopSpeeds = { 90, 45, 25 };   // degrees (zoom: percent) per second at speed 100

        private readonly Dictionary<int, double[]> m_presets = new Dictionary<int, double[]>();
        private readonly Stopwatch m_clock = Stopwatch.StartNew();
        private readonly double[] m_position = new double[3];
        private readonly double[] m_speed = new double[3];
        private double m_since;

        public PtzMotor(int number)
        {
            Number = number;
            Name = "PTZ motor " + (number + 1).ToString(CultureInfo.InvariantCulture);
        }

        public Guid Guid { get; } = Guid.NewGuid();
        public int Number { get; }
        public string Name { get; }
        public int PanMin => -180;
        public int PanMax => 180;
        public int TiltMin => -90;
        public int TiltMax => 90;
        public int ZoomMin => 0;
        public int ZoomMax { get; set; } = 100;
        public int BasePreset => 1;
        public int MaxPreset => 8;
        public bool HasZoom { get; set; } = true;
        public bool HasPresets { get; set; } = true;
        public bool HasPresetTour { get; set; } = true;
        public bool IrisAuto { get; set; } = true;
        public bool PresetTourRunning { get; private set; } = true;
        public double Pan => Settle()[0];
        public double Tilt => Settle()[1];
        public double Zoom => Settle()[2];

        public string Describe()
        {
            var p = Settle();
            return string.Format(CultureInfo.InvariantCulture, "pan {0:0.#}, tilt {1:0.#}, zoom {2:0.#}, iris {3}",
                Math.Round(p[0], 1) + 0.0, Math.Round(p[1], 1) + 0.0, Math.Round(p[2], 1) + 0.0, IrisAuto ? "automatic" : "manual");
        }

        public void StartPanTilt(int panSpeed, int tiltSpeed) => Move(panSpeed, tiltSpeed, null);

        public void StopPanTilt() => Move(0, 0, null);

        public void StartZoom(int speed) => Move(null, null, CheckZoom(speed));

        public void StopZoom() => Move(null, null, CheckZoom(0));

        /// <summary>
        /// Stops every move (the motor powers down at a reboot).
        /// </summary>
        public void Halt() => Move(0, 0, 0);

        /// <summary>
        /// Whether the motor carries out the command a capability flag announces (flags of parts it lacks are false).
        /// </summary>
        public bool Supports(ParameterType flag) => flag switch
        {
            ParameterType.ZoomStartSupported or ParameterType.ZoomStopSupported => HasZoom,
            ParameterType.PTZCommandLoadPreset or ParameterType.PTZCommandQuickSetPreset or ParameterType.PTZCommandClearPreset => HasPresets,
            ParameterType.PresetTourStopSupported => HasPresetTour,
            _ => true
        };

        /// <summary>
        /// Moves the given axes to absolute positions (degrees, zoom percent); every position is checked first.
        /// </summary>
        public void Goto(double? pan, double? tilt, double? zoom)
        {
            if (pan == null && tilt == null && zoom == null)
            {
                throw new ArgumentException("no position given");
            }

            CheckRange("pan", pan, PanMin, PanMax);
            CheckRange("tilt", tilt, TiltMin, TiltMax);
            CheckRange("zoom", CheckZoom(zoom), ZoomMin, ZoomMax);
            Settle();
            var target = new[] { pan, tilt, zoom };
            for (var axis = 0; axis < 3; axis++)
            {
                m_position[axis] = target[axis] ?? m_position[axis];
                m_speed[axis] = target[axis].HasValue ? 0 : m_speed[axis];
            }

            PresetTourRunning = false;
        }

        /// <summary>
        /// Moves the given axes to positions in percent (0..100) of their ranges.
        /// </summary>
        public void GotoPercent(double? pan, double? tilt, double? zoom)
        {
            CheckRange("pan (percent of range)", pan, 0, 100);
            CheckRange("tilt (percent of range)", tilt, 0, 100);
            CheckRange("zoom (percent of range)", zoom, 0, 100);
            Goto(PanMin + pan * (PanMax - PanMin) / 100, TiltMin + tilt * (TiltMax - TiltMin) / 100, ZoomMin + zoom * (ZoomMax - ZoomMin) / 100);
        }

        public void GotoHome() => Goto(0, 0, HasZoom ? ZoomMin : null);

        public void SetPreset(int preset) => m_presets[CheckPreset(preset)] = (double[])Settle().Clone();

        public void ClearPreset(int preset) => m_presets.Remove(CheckPreset(preset));

        /// <summary>
        /// Goes to a preset; false (and no move) when the preset slot is empty.
        /// </summary>
        public bool LoadPreset(int preset)
        {
            if (!m_presets.TryGetValue(CheckPreset(preset), out var position))
            {
                return false;
            }

            Goto(position[0], position[1], HasZoom ? position[2] : null);
            return true;
        }

        /// <summary>
        /// Stops the preset tour; returns whether one was running.
        /// </summary>
        public bool StopPresetTour()
        {
            if (!HasPresetTour)
            {
                throw new ArgumentException(Name + " has no preset tour");
            }

            var wasRunning = PresetTourRunning;
            PresetTourRunning = false;
            return wasRunning;
        }

        private void Move(int? pan, int? tilt, int? zoom)
        {
            var speeds = new[] { pan, tilt, zoom };
            var names = new[] { "pan", "tilt", "zoom" };
            for (var axis = 0; axis < 3; axis++)
            {
                CheckRange(names[axis] + " speed", speeds[axis], -100, 100);
            }

            Settle();
            for (var axis = 0; axis < 3; axis++)
            {
                m_speed[axis] = speeds[axis].HasValue ? speeds[axis].Value * TopSpeeds[axis] / 100 : m_speed[axis];
            }
        }

        private double[] Settle()
        {
            var now = m_clock.Elapsed.TotalSeconds;
            var elapsed = now - m_since;
            m_since = now;
            m_position[0] = Math.Clamp(m_position[0] + m_speed[0] * elapsed, PanMin, PanMax);
            m_position[1] = Math.Clamp(m_position[1] + m_speed[1] * elapsed, TiltMin, TiltMax);
            m_position[2] = Math.Clamp(m_position[2] + m_speed[2] * elapsed, ZoomMin, ZoomMax);
            return m_position;
        }

        private int CheckPreset(int preset) => !HasPresets ? throw new ArgumentException(Name + " has no presets")
            : preset >= BasePreset && preset <= MaxPreset ? preset
            : throw new ArgumentException($"preset {preset} is out of range {BasePreset}..{MaxPreset}");

        private T CheckZoom<T>(T zoom) => !HasZoom && zoom != null ? throw new ArgumentException(Name + " has no zoom") : zoom;

        private static void CheckRange(string what, double? value, double min, double max)
        {
            if (value.HasValue && (double.IsNaN(value.Value) || value < min || value > max))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "{0} {1} is out of range {2}..{3}", what, value, min, max));
            }
        }
    }
}
