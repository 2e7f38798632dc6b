/*
 * Runs Network and StateChanging jobs and records the simulated camera's address and online
 * events, so the tests check what the unit went through as well as the status. Configuration
 * values are read and overwritten through the session engine's Config before a run.
 * DirectNetworkSuite runs SetDhcpTest by hand, wrapped in setup, the before-test step and
 * teardown.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DriversTests.Network;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using Xunit;

namespace DriversTests.Tests
{
    public class NetworkFirmwareTests : SessionTests
    {
        private string Setting(string key) => Session.Engine.Config.GetString(key);

        // The addresses the unit moves to, in order.
        private List<string> RecordMoves()
        {
            // The handler is added to the camera's event and records the address after each
            // change. Nothing here removes it, so the list keeps filling for as long as the camera
            // raises the event.
            var moves = new List<string>();
            Camera.AddressChanged += (_, _) => moves.Add(Camera.Address);
            return moves;
        }

        [Fact]
        public async Task ChangeAllNetworkSettings_moves_the_unit_and_sets_it_back()
        {
            var original = Camera.Address;
            var before = $"{original} {Camera.SubnetMask} {Camera.Gateway}";
            var applied = new List<string>();
            // Each change records a snapshot of the address, mask and gateway taken at that
            // moment.
            Camera.AddressChanged += (_, _) => applied.Add($"{Camera.Address} {Camera.SubnetMask} {Camera.Gateway}");

            await AssertStatus(ResultStatus.Passed, "Network", "ChangeAllNetworkSettings");

            var alternative = $"{Setting("Network.AlternativeIPAddress")} {Setting("Network.AlternativeSubnetMask")} {Setting("Network.AlternativeDefaultGateway")}";
            // Exactly two changes are expected: first to the configured alternative, then back to
            // the settings from before the run. The session's IPv4 must point at the original
            // address again.
            Assert.Equal(new[] { alternative, before }, applied);
            Assert.Equal(original, Session.ConnectParams.IPv4);
        }

        [Fact]
        public async Task Reboot_takes_the_unit_offline_and_back()
        {
            var online = new List<bool>();
            Camera.OnlineChanged += (_, _) => online.Add(Camera.IsOnline);

            await AssertStatus(ResultStatus.Passed, "Network", "Reboot");

            // The unit must go offline once and come back online once, in that order.
            Assert.Equal(new[] { false, true }, online);
        }

        [Fact]
        public async Task SetDhcp_called_directly_moves_the_unit_to_its_DHCP_address_and_back()
        {
            Session.Engine.Config.Set("Onvif.Network.DiscoveryTimeOut", "1");
            var original = Camera.Address;
            var moves = RecordMoves();
            // The suite is built from the session's driver name, connect parameters and driver,
            // the same way the engine would build it.
            var suite = new DirectNetworkSuite(new InitializationParameters(Session.Driver.DriverName, Session.ConnectParams, Session.Driver, null), Session.Engine);

            var result = await suite.RunSetDhcp();

            Assert.Equal(ResultStatus.Passed, result.Status);
            // The unit moves to the configured DHCP address, then back to its original one, and
            // DHCP ends up disabled.
            Assert.Equal(new[] { Setting("Network.DhcpIPAddress"), original }, moves);
            Assert.False(Camera.DhcpEnabled);
        }

        [Theory]
        [InlineData("127.0.0.256", "127.0.0.254", "255.255.0.0", "The provided alternative IP Address: 127.0.0.256 is invalid")]
        [InlineData("127.0.0.2", "127.0.0.1", "255.255.255.0", "The current and alternative network configurations are the same")]
        public async Task ChangeAllNetworkSettings_refuses_an_invalid_or_unchanged_alternative(string address, string gateway, string mask, string message)
        {
            Session.Engine.Config.Set("Network.AlternativeIPAddress", address);
            Session.Engine.Config.Set("Network.AlternativeDefaultGateway", gateway);
            Session.Engine.Config.Set("Network.AlternativeSubnetMask", mask);
            var moves = RecordMoves();

            var run = await AssertStatus(ResultStatus.Failed, "Network", "ChangeAllNetworkSettings");

            Assert.Contains("FAILURE: " + message, run.Log);
            Assert.Empty(moves);
        }

        [Fact]
        public async Task FirmwareUpgrade_installs_the_shipped_firmware()
        {
            // The upgrade must start from version 1.0.0.
            Assert.Equal("1.0.0", Camera.FirmwareVersion);

            await AssertStatus(ResultStatus.Passed, "StateChanging", "FirmwareUpgrade");

            Assert.Equal("1.1.0", Camera.FirmwareVersion);
        }

        [Theory]
        [InlineData("model=OtherCam-9\nversion=9.9.9\n", "not supported by unit")]
        [InlineData(null, "FAILURE: Firmware file upload failed.")]
        public async Task FirmwareUpgrade_fails_for_a_file_the_unit_does_not_take_or_a_missing_one(string content, string logged)
        {
            // The Guid keeps each run's path unique. When content is null, nothing is written, so
            // the job is given a path with no file behind it.
            var path = Path.Combine(Path.GetTempPath(), $"NetworkFirmwareTests-{System.Guid.NewGuid()}.firmware");
            if (content != null)
            {
                File.WriteAllText(path, content);
            }

            Session.Engine.Config.Set("FirmwareUpgrade.FilePath", path);
            try
            {
                var run = await AssertStatus(ResultStatus.Failed, "StateChanging", "FirmwareUpgrade");
                Assert.Contains(logged, run.Log);
                Assert.Equal("1.0.0", Camera.FirmwareVersion);
            }
            finally
            {
                // File.Delete does not throw when the file does not exist, so the null-content row
                // is cleaned up too.
                File.Delete(path);
            }
        }

        [Fact]
        public async Task FirmwareUpgrade_without_the_capability_is_not_supported()
        {
            Camera.FirmwareUpgradeSupported = false;
            var run = await AssertStatus(ResultStatus.NotSupported, "StateChanging", "FirmwareUpgrade");
            Assert.Contains("FirmwareUpgrade is not supported", run.Log);
        }

        /// <summary>
        /// SetDHCP is in the suite's UnsupportedTests, so the engine skips it: this does the engine's part for it.
        /// </summary>
        private class DirectNetworkSuite : DriverNetworkTestSuite
        {
            public DirectNetworkSuite(InitializationParameters p, TestEngine e) : base(p, e)
            {
            }

            public async Task<AbsTestResult> RunSetDhcp()
            {
                // GetMethod finds only public methods, so this needs SetDhcpTest to stay public on
                // DriverNetworkTestSuite and to carry a TestDescription.
                var description = typeof(DriverNetworkTestSuite).GetMethod(nameof(SetDhcpTest)).GetCustomAttribute<TestDescription>();
                // The order is setup, then the before-test step, then the job. Teardown sits in
                // finally, so it runs even when the before-test step or the job throws.
                await SetupAsync(CancellationToken.None);
                try
                {
                    await BeforeTestAsync(description, CancellationToken.None);
                    return await SetDhcpTest(CancellationToken.None);
                }
                finally
                {
                    await TearDownAsync();
                }
            }
        }
    }
}
