/*
 * Reads the test engine's settings file, starts a simulated camera from its unit and network
 * values, and wraps that camera in a driver. It then builds any named test suite around that
 * driver and the engine. The optional configure callback runs on the engine before its Config is
 * read, so it can change what the camera and connect parameters receive. RunSuiteAsync builds a
 * fresh suite with CreateSuite on each call and hands it to the engine. Dispose releases the
 * driver, then the camera.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DriversTests.Audio;
using DriversTests.General;
using DriversTests.Imaging;
using DriversTests.Network;
using DriversTests.Ptz;
using DriversTests.Rendering;
using DriversTests.StateChanging;
using DriversTests.Streaming;
using DriversTests.Video;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using SimulatedUnit;

namespace DriversTests.Example
{
    /// <summary>
    /// The host's part: reads the settings, starts the simulated unit and builds each suite with the unit's driver,
    /// the way a driver's developer subclasses them.
    /// </summary>
    public sealed class SimulatedUnitSession : IDisposable
    {
        public const string SettingsFile = "DriversTests.settings";

        /// <summary>
        /// Suite factories keyed case-insensitively, so "ptz" and "Ptz" pick the same suite.
        /// "Network" builds DriverNetworkTestSuite directly, while every other entry builds one of
        /// the thin subclasses below.
        /// </summary>
        private static readonly Dictionary<string, Func<InitializationParameters, TestEngine, CameraTestSuite>> Suites =
            new Dictionary<string, Func<InitializationParameters, TestEngine, CameraTestSuite>>(StringComparer.OrdinalIgnoreCase)
            {
                ["General"] = (p, e) => new GeneralSuite(p, e),
                ["Imaging"] = (p, e) => new ImagingSuite(p, e),
                ["Video"] = (p, e) => new VideoSuite(p, e),
                ["VideoStreaming"] = (p, e) => new VideoStreamingSuite(p, e),
                ["VideoRendering"] = (p, e) => new VideoRenderingSuite(p, e),
                ["Audio"] = (p, e) => new AudioSuite(p, e),
                ["AudioInputStreaming"] = (p, e) => new AudioInputStreamingSuite(p, e),
                ["Ptz"] = (p, e) => new PtzSuite(p, e),
                ["Network"] = (p, e) => new DriverNetworkTestSuite(p, e),
                ["StateChanging"] = (p, e) => new StateChangingSuite(p, e),
            };

        /// <summary>
        /// Keys come back spelled as registered here, whatever case a caller used in a lookup.
        /// </summary>
        public static IEnumerable<string> SuiteNames => Suites.Keys;

        /// <summary>
        /// A process-wide counter shared by all sessions. Interlocked.Increment gives each
        /// construction a distinct number, even across threads: the first session's driver ends in
        /// " 1" and the second's in " 2".
        /// </summary>
        private static int s_sessions;

        public SimulatedUnitSession(Action<TestEngine> configure = null)
        {
            Engine = new TestEngine(Path.Combine(AppContext.BaseDirectory, SettingsFile));
            configure?.Invoke(Engine);
            var config = Engine.Config;
            // The address, control port, user name and password read here are read again for
            // ConnectParams, so the driver's connection targets the same unit the simulated camera
            // was given.
            Camera = new SimulatedCamera(config.GetString("Unit.IPAddress"), config.GetInt("Unit.ControlPort"), config.GetInt("Unit.RtspPort"),
                config.GetString("Unit.UserName"), config.GetString("Unit.Password"), config.GetString("Network.DhcpIPAddress"),
                config.GetInt("Network.RebootDuration"));
            Camera.Start();
            // A new driver name per session: the suites' state machine keeps the driver of the name it last saw.
            Driver = new SimulatedUnitDriver(Camera, $"{SimulatedUnitDriver.DefaultDriverName} {Interlocked.Increment(ref s_sessions)}");
            ConnectParams = new ConnectParams
            {
                IPv4 = config.GetString("Unit.IPAddress"),
                ControlPort = config.GetInt("Unit.ControlPort"),
                UserName = config.GetString("Unit.UserName"),
                Password = config.GetString("Unit.Password")
            };
        }

        public TestEngine Engine { get; }
        public SimulatedCamera Camera { get; }
        public SimulatedUnitDriver Driver { get; }
        public ConnectParams ConnectParams { get; }

        /// <summary>
        /// Passing a driver builds the suite around that driver instead of the session's own. The
        /// suite then receives that driver's name, with the session's connect parameters.
        /// </summary>
        public CameraTestSuite CreateSuite(string name, SimulatedUnitDriver driver = null)
        {
            driver ??= Driver;
            var parameters = new InitializationParameters(driver.DriverName, ConnectParams, driver, null);
            // A name missing from the table throws KeyNotFoundException here.
            return Suites[name](parameters, Engine);
        }

        public Task<List<TestRun>> RunSuiteAsync(string name, CancellationToken cancellationToken = default)
        {
            return Engine.RunSuiteAsync(CreateSuite(name), cancellationToken);
        }

        /// <summary>
        /// The driver is disposed before the camera it was built on.
        /// </summary>
        public void Dispose()
        {
            Driver.Dispose();
            Camera.Dispose();
        }
    }

    /// <summary>
    /// Each of these subclasses only forwards its constructor arguments to its base suite.
    /// </summary>
    public class GeneralSuite : DriverGeneralTestSuite
    {
        public GeneralSuite(InitializationParameters p, TestEngine e) : base(p, e) { }
    }

    public class ImagingSuite : DriverImagingTestSuite
    {
        public ImagingSuite(InitializationParameters p, TestEngine e) : base(p, e) { }
    }

    public class VideoSuite : DriverVideoTestSuite
    {
        public VideoSuite(InitializationParameters p, TestEngine e) : base(p, e) { }
    }

    public class VideoStreamingSuite : DriverVideoStreamingTestSuite
    {
        public VideoStreamingSuite(InitializationParameters p, TestEngine e) : base(p, e) { }
    }

    public class VideoRenderingSuite : DriverVideoRenderingTestSuite
    {
        public VideoRenderingSuite(InitializationParameters p, TestEngine e) : base(p, e) { }
    }

    public class AudioSuite : DriverAudioTestSuite
    {
        public AudioSuite(InitializationParameters p, TestEngine e) : base(p, e) { }
    }

    public class AudioInputStreamingSuite : DriverAudioInputStreamingTestSuite
    {
        public AudioInputStreamingSuite(InitializationParameters p, TestEngine e) : base(p, e) { }
    }

    public class PtzSuite : DriverPtzTestSuite
    {
        public PtzSuite(InitializationParameters p, TestEngine e) : base(p, e) { }
    }

    public class StateChangingSuite : DriverStateChangingTestSuite
    {
        public StateChangingSuite(InitializationParameters p, TestEngine e) : base(p, e) { }
    }
}
