// Stand-in for the driver trace relay (UnitDriverCommon): drivers trace (unit, status, details); listeners subscribed for that driver name get it.
using System;
using System.Collections.Generic;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;

namespace UnitDriverCommon
{
    public delegate void DebugTraceHandler(Guid unitGuid, ResponseParams responseParams);

    /// <summary>
    /// Receives the traces of the driver it is subscribed for.
    /// </summary>
    public class DebugTraceListener
    {
        public event DebugTraceHandler OnDebugTrace;

        internal void Notify(Guid unitGuid, ResponseParams responseParams)
        {
            OnDebugTrace?.Invoke(unitGuid, responseParams);
        }
    }

    /// <summary>
    /// Relays driver traces to the listeners subscribed for the driver's name.
    /// </summary>
    public static class DebugTrace
    {
        private static readonly object s_lock = new object();
        private static readonly Dictionary<string, List<DebugTraceListener>> s_listeners =
            new Dictionary<string, List<DebugTraceListener>>(StringComparer.Ordinal);

        public static void SubscribeListener(DebugTraceListener listener, string driverName)
        {
            if (listener == null)
            {
                throw new ArgumentNullException(nameof(listener));
            }

            lock (s_lock)
            {
                if (!s_listeners.TryGetValue(driverName ?? string.Empty, out var listeners))
                {
                    listeners = new List<DebugTraceListener>();
                    s_listeners[driverName ?? string.Empty] = listeners;
                }

                if (!listeners.Contains(listener))
                {
                    listeners.Add(listener);
                }
            }
        }

        /// <summary>
        /// Removes every listener subscribed for the driver.
        /// </summary>
        public static void UnsubscribeListener(string driverName)
        {
            lock (s_lock)
            {
                s_listeners.Remove(driverName ?? string.Empty);
            }
        }

        /// <summary>
        /// Called by a driver: sends (unit, status + details) to the listeners of <paramref name="driverName"/>.
        /// </summary>
        public static void Trace(string driverName, Guid unitGuid, ResponseParams responseParams)
        {
            DebugTraceListener[] listeners;
            lock (s_lock)
            {
                if (!s_listeners.TryGetValue(driverName ?? string.Empty, out var subscribed))
                {
                    return;
                }

                listeners = subscribed.ToArray();
            }

            foreach (var listener in listeners)
            {
                listener.Notify(unitGuid, responseParams);
            }
        }
    }
}
