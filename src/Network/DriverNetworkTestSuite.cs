/*
 * Runs driver-level network tests against a connected unit: changing its addressing, toggling
 * DHCP, and rebooting it. Each public test builds a TestResult that starts as NotRun and sends
 * configuration or commands through the base-class driver calls. It then follows the unit to its
 * new or restarted address through WaitOnUnit, DiscoverUnit and Connect, and on the way back
 * restores the original settings. The tests share the unit address held in the ConnectParams
 * returned by GetConnectParams, and they rewrite its IPv4 before reconnecting. Retry counts and
 * timeouts are read once from configuration in the constructor.
 */
using System;
using System.Linq;
using System.Text;
// ReSharper disable RedundantAssignment
// ReSharper disable SuspiciousTypeConversion.Global
#pragma warning disable CS0618

using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.ManagedOnlyUtils;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Configurable;
using Genetec.UnitCertificationTool.Utils.Logging;
using ONVIFCommunicationLayer.Discovery;
using TestCoverageGenerator;
using EDCP = Genetec.UnitCertificationTool.ManagedOnlyUtils.EDCP;

namespace DriversTests.Network
{
    /// <summary>
    /// Registers the suite and its test order. The configuration attribute marks
    /// ChangeAllNetworkSettings and Reboot as supported and SetDhcp as unsupported, even though
    /// SetDhcpTest is still defined below.
    /// </summary>
    [TestSuiteDescription(
        Name = "Driver Network Suite",
        Path = "Driver.Network",
        Order = 11,
        EDCPTestSuiteIds = new[] { EDCP.TestSuiteId.Battery1 })]
    [TestSuiteConfiguration(
        SupportedTests = new[] { (int)TestOrder.ChangeAllNetworkSettings, (int)TestOrder.Reboot },
        UnsupportedTests = new[] { (int)TestOrder.SetDhcp })]
    public class DriverNetworkTestSuite : DriverTestSuite
    {
        // Values are used as the Order of each test attribute, so ChangeAllNetworkSettings runs
        // before SetDhcp, which runs before Reboot.
        protected enum TestOrder
        {
            Undefined = 0,
            ChangeAllNetworkSettings = 1,
            SetDhcp = 2,
            Reboot = 3
        }

        // Ping/connect retry count and per-attempt timeout used by WaitOnUnit. The timeout is
        // passed both to Ping.Send as milliseconds and to Task.Delay as milliseconds.
        public readonly int WaitOnUnitNumberOfTries;
        public readonly int WaitOnUnitTimeOut;

        // Probe retry count and timeout for DiscoverUnit. DiscoverUnit waits for this timeout as a
        // number of seconds.
        public readonly int DiscoveryNumberOfTries;
        public readonly int DiscoveryTimeOut;

        // All four values are read eagerly from the engine configuration, so the keys must resolve
        // when the suite is constructed, not only when a test runs.
        public DriverNetworkTestSuite(InitializationParameters initializationParameters, TestEngine engine) : base(initializationParameters, engine)
        {
            WaitOnUnitNumberOfTries = m_engine.Config.GetInt("Network.WaitOnUnitNumberOfTries");
            WaitOnUnitTimeOut = m_engine.Config.GetInt("Network.WaitOnUnitTimeOut");

            DiscoveryNumberOfTries = m_engine.Config.GetInt("Onvif.Network.DiscoveryNumberOfTries");
            DiscoveryTimeOut = m_engine.Config.GetInt("Onvif.Network.DiscoveryTimeOut");
        }

        [TestDescription(
             Name = "ChangeAllNetworkSettings",
             Description =
                 "Change ip address, subnet mask, prefix length and default gateway all at once. The settings should be configured in Configurable parameters.\r\n\r\nHere is a list of the configurable parameters:\r\n Network.AlternativeIPAddress\r\n Network.AlternativeDefaultGateway\r\n Network.AlternativeSubnetMask\r\n Network.AlternativePrefixLength \r\n\r\nAt least one of the configurable fields must be present and valid before running this test.",
             RequirementLevel = TestRequirementLevel.Required,
             RequiredUnitState = UnitStates.Setup,
             EDCPTestCaseId = 5,
             SatisfiedConstraints = new[] { TestConstraintId.ChangeAllNetworkSettings },
             StateChangingTest = true,
             Order = (int)TestOrder.ChangeAllNetworkSettings,
             ExtensionOrDriverBased = true,
             RequiredConfigurableParameters =
                 new[] { "Network.AlternativeIPAddress", "Network.AlternativeDefaultGateway", "Network.AlternativeSubnetMask", "Network.WaitOnUnitNumberOfTries", "Network.WaitOnUnitTimeOut", "Onvif.Network.DiscoveryNumberOfTries", "Onvif.Network.DiscoveryTimeOut" }
         )]
        public async Task<AbsTestResult> ChangeAllNetworkSettingsTest(CancellationToken cancellationToken)
        {
            // NotRun doubles as the in-progress state; later steps overwrite it only while it is
            // still NotRun, so the first non-NotRun status recorded wins.
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotRun };
            // The token of this source is never cancelled here, so driver calls made with it are
            // not interrupted by the caller's cancellationToken while the unit is mid-change.
            using (var fakeCancel = new CancellationTokenSource())
            {
                try
                {
                    // Each flag ends up true only when the caps list has the parameter; the IP
                    // flag also requires that the set-IPv4 command be supported. With null caps
                    // every flag stays false.
                    var fHasIp = false;
                    var fHasSubnetMask = false;
                    var fHasGateway = false;
                    var fHasPrefixLength = false;
                    if (m_stateMachine.UnitCaps != null)
                    {
                        fHasIp = m_stateMachine.UnitCaps.Params[ParameterType.Ipv4Address] != null && IsCommandSupported(m_stateMachine.UnitCaps, ParameterType.Network_SetIpv4Address);
                        fHasSubnetMask = m_stateMachine.UnitCaps.Params[ParameterType.SubnetMask] != null;
                        fHasGateway = m_stateMachine.UnitCaps.Params[ParameterType.Network_Gateway] != null;
                        fHasPrefixLength = m_stateMachine.UnitCaps.Params[ParameterType.Network_PrefixLength] != null;
                    }

                    // Prefix length alone does not qualify: a unit exposing only
                    // Network_PrefixLength falls through to NotSupported.
                    if (fHasIp || fHasSubnetMask || fHasGateway)
                    {
                        await ChangeAllNetworkSettings(result, cancellationToken, fakeCancel, fHasIp, fHasSubnetMask, fHasGateway, fHasPrefixLength);
                    }
                    else if (m_stateMachine.UnitCaps != null)
                    {
                        // Caps exist but none of IP, subnet mask or gateway is settable.
                        Log("NOT SUPPORTED: No network settings can be changed");
                        result.Status = ResultStatus.NotSupported;
                    }
                    else
                    {
                        Log("FAILURE: Unit capabilities list is null.");
                        result.Status = ResultStatus.Failed;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including ones thrown deep inside the reconnection sequence,
                    // is turned into the result by the shared handler instead of escaping the
                    // test.
                    TestCaseException.GenericHandler(this, ex, result);
                }
            }

            // Driver traces are printed whether the test passed, failed or threw.
            PrintDriverTraces(cancellationToken);
            return result;
        }

        // Pushes an alternative IP/gateway/subnet-or-prefix set from configuration to the unit and
        // follows it to the new address. It then calls SetNetworkSettingsBack to restore the
        // values captured at the start. Any early return leaves result.Status as Failed with
        // nothing sent to the unit.
        private async Task ChangeAllNetworkSettings(
            TestResult result,
            CancellationToken cancellationToken,
            CancellationTokenSource fakeCancel,
            bool ipChangeSupported,
            bool subnetMaskChangeSupported,
            bool gatewayChangeSupported,
            bool prefixLengthSupported)
        {
            // Collects the current values into one text block that is emitted as a single
            // execution-info event and then cleared.
            var originalAddressBuilder = new StringBuilder();
            var setConfigParamsCommand = new SetConfigParams { EntityGuid = m_stateMachine.UnitGuid };

            // Unsupported fields get the NOT_SUPPORTED placeholder, so they still take part in the
            // later string comparisons without touching the unit caps.
            var originalIp = ipChangeSupported ? m_stateMachine.UnitCaps.Params[ParameterType.Ipv4Address].Value : "NOT_SUPPORTED";
            originalAddressBuilder.AppendLine("Current IP: " + originalIp);
            var originalSubnetMask = subnetMaskChangeSupported ? m_stateMachine.UnitCaps.Params[ParameterType.SubnetMask].Value : "NOT_SUPPORTED";
            originalAddressBuilder.AppendLine("Current Subnet Mask: " + originalSubnetMask);
            var originalGateway = gatewayChangeSupported ? m_stateMachine.UnitCaps.Params[ParameterType.Network_Gateway].Value : "NOT_SUPPORTED";
            originalAddressBuilder.AppendLine("Current default gateway: " + originalGateway);
            var originalPrefixLength = prefixLengthSupported ? m_stateMachine.UnitCaps.Params[ParameterType.Network_PrefixLength].Value : "NOT_SUPPORTED";
            originalAddressBuilder.AppendLine("Current prefix length: " + originalPrefixLength);
            // Generate test coverage event
            OnTestEvent(this, new TestEventInfo(TestEventType.ExecutionInfo, originalAddressBuilder.ToString()));
            originalAddressBuilder.Clear();

            // Keep original values for reboot
            var alternativeIp = originalIp;
            var alternativeSubnetMask = originalSubnetMask;
            var alternativeGateway = originalGateway;
            var alternativePrefixLength = originalPrefixLength;

            // Set as soon as any configured alternative is read, valid or not. It separates the
            // case "nothing configured" from the case "configured but bad".
            var oneConfigurableFieldIsPresent = false;
            // Cleared by any invalid value, but the remaining fields are still read so that every
            // bad value gets logged before the single failure below.
            var alternativeAddressesAreValid = true;

            // Get other original settings
            var originalDhcp = false;
            // Do a try in case the dhcp cap is not supported
            m_stateMachine.UnitCaps.Params.TryGetValue(ParameterType.Network_DhcpEnable, out originalDhcp);

            // If the ip address is supported in the unit caps
            if (ipChangeSupported)
            {
                // Try to get those settings in the configurable parameters
                try
                {
                    // Get the alternative settings
                    alternativeIp = m_engine.Config.GetStringOrThrowIfEmpty("Network.AlternativeIPAddress");
                    // GetStringOrThrowIfEmpty throws ConfigurableParameterException on a missing
                    // or empty value, so reaching this line means a value was supplied.
                    oneConfigurableFieldIsPresent = true;

                    // An invalid address is logged but not added to the command; the whole test
                    // fails later through alternativeAddressesAreValid.
                    if (Helpers.ValidateIpAddress(alternativeIp) == false)
                    {
                        alternativeAddressesAreValid = false;
                        LogFailure("The provided alternative IP Address: " + alternativeIp + " is invalid. Please enter a valid IP Address");
                    }
                    else
                    {
                        // Only validated values are queued, so the command carries just the fields
                        // being changed.
                        setConfigParamsCommand.Params.Add(new ParamValuePair(ParameterType.Ipv4Address, alternativeIp));
                    }
                }
                catch (ConfigurableParameterException)
                {
                    LogWarning("No alternative IP has been provided in the configurable parameters. Ip address won't be changed");
                }
            }

            // If the gateway address is supported in the unit caps
            if (gatewayChangeSupported)
            {
                // Try to get those settings in the configurable parameters
                try
                {
                    //Get the alternative settings
                    alternativeGateway = m_engine.Config.GetStringOrThrowIfEmpty("Network.AlternativeDefaultGateway");
                    oneConfigurableFieldIsPresent = true;

                    if (Helpers.ValidateIpAddress(alternativeGateway) == false)
                    {
                        alternativeAddressesAreValid = false;
                        LogFailure("The provided alternative Gateway: " + alternativeGateway + " is invalid. Please enter a valid Gateway");
                    }
                    else
                    {
                        setConfigParamsCommand.Params.Add(new ParamValuePair(ParameterType.Network_Gateway, alternativeGateway));
                    }
                }
                catch (ConfigurableParameterException)
                {
                    LogWarning("No alternative Gateway has been provided in the configurable parameters. Gateway won't be changed");
                }
            }

            // If the subnet mask address is supported in the unit caps
            if (subnetMaskChangeSupported)
            {
                // Check if the ip address is ipv6 or ipv4
                IPAddress ip;
                // The unit's current connect address decides whether a subnet mask (IPv4) or a
                // prefix length (anything else that parses) is applicable. An unparsable address
                // fails the test before anything is sent.
                if (!IPAddress.TryParse(GetConnectParams().IPv4, out ip))
                {
                    // There was a problem with the ip of the unit, Fail the tests and return
                    result.Status = ResultStatus.Failed;
                    LogFailure("There is a problem with the unit's network configuration. Please check the unit's webpage");
                    return;
                }

                // Try to get those settings in the configurable parameters
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    // The subnet mask is checked with the same address validator as the IP and
                    // gateway.
                    try
                    {
                        //Get the alternative settings
                        alternativeSubnetMask = m_engine.Config.GetStringOrThrowIfEmpty("Network.AlternativeSubnetMask");
                        oneConfigurableFieldIsPresent = true;

                        if (Helpers.ValidateIpAddress(alternativeSubnetMask) == false)
                        {
                            alternativeAddressesAreValid = false;
                            LogFailure("The provided alternative Subnet Mask: " + alternativeSubnetMask + " is invalid. Please enter a valid subnet mask");
                        }
                        else
                        {
                            setConfigParamsCommand.Params.Add(new ParamValuePair(ParameterType.SubnetMask, alternativeSubnetMask));
                        }
                    }
                    catch (ConfigurableParameterException)
                    {
                        LogWarning("No alternative subnet mask has been provided in the configurable parameters. Subnet mask won't be changed");
                    }
                }
                else
                {
                    // GetInt is used without a try, and the value -1 is treated as "not provided".
                    var prefixLengthParam = m_engine.Config.GetInt("Network.AlternativePrefixLength");

                    // Range check for IPv6 prefix lengths. For example, 64 is accepted and sent as
                    // the string "64", 129 is rejected, and -1 was already handled as absent.
                    if (prefixLengthParam == -1)
                    {
                        LogWarning("No alternative Prefix length has been provided in the configurable parameters. Prefix length won't be changed");
                    }
                    else if (prefixLengthParam < 0 || prefixLengthParam > 128)
                    {
                        // An out-of-range prefix counts as present but invalid, so the test fails
                        // below, even though the message is logged as a warning.
                        oneConfigurableFieldIsPresent = true;
                        alternativeAddressesAreValid = false;
                        LogWarning("The provided alternative prefix is invalid. Please enter a valid prefix");
                    }
                    else
                    {
                        oneConfigurableFieldIsPresent = true;
                        alternativePrefixLength = prefixLengthParam.ToString();
                        setConfigParamsCommand.Params.Add(new ParamValuePair(ParameterType.Network_PrefixLength, alternativePrefixLength));
                    }
                }
            }

            // The checks run in this order: nothing configured, then invalid values, then no
            // effective change. Only the first matching reason is reported.
            if (oneConfigurableFieldIsPresent == false)
            {
                result.Status = ResultStatus.Failed;
                LogFailure("No alternative network configuration has been provided. Please enter an alternative configuration");
                return;
            }

            // Any single invalid field aborts the whole change, so the unit is never left with a
            // partial configuration from this test.
            if (alternativeAddressesAreValid == false)
            {
                result.Status = ResultStatus.Failed;
                LogFailure("The alternative network configuration is invalid. Please enter a different alternative configuration");
                return;
            }

            // Compares the full four-field set by string. Because unconfigured fields keep their
            // original values, this is true only when every configured alternative exactly matches
            // the current value.
            if (alternativeIp == originalIp
                && alternativeSubnetMask == originalSubnetMask
                && alternativeGateway == originalGateway
                && alternativePrefixLength == originalPrefixLength)
            {
                result.Status = ResultStatus.Failed;
                LogFailure("The current and alternative network configurations are the same. Please enter an alternative configuration");
                LogInfo("Current Network configuration: IpAddress:" + originalIp + ", Gateway:" + originalGateway + ", Subnet: " + originalSubnetMask);
                LogInfo("Alternative Network configuration: IpAddress:" + alternativeIp + ", Gateway:" + alternativeGateway + ", Subnet: " + alternativeSubnetMask);
                return;
            }

            if (originalDhcp)
            {
                // When DHCP was on, it is switched off in the same command as the static values,
                // and SetNetworkSettingsBack turns it on again.
                setConfigParamsCommand.Params.Add(new ParamValuePair(ParameterType.Network_DhcpEnable, bool.FalseString.ToLower()));
            }

            // This response object is filled by DoSetConfig; its ResponseParams are later cast to
            // OnSetConfigParams to read the restart flag.
            var responseMsg = new UnitDriverBase.ResponseMsg();
            m_engine.SetProgress("ChangeNetworkSettings > DoSetConfig", 10);
            // Progress is reported as step name plus percentage: 10 here, 50 and 60 while
            // reconnecting, then 80 and 100 inside SetNetworkSettingsBack.
            var resultStatus = await DoSetConfig(setConfigParamsCommand, fakeCancel.Token, responseMsg);

            // Result status is copied only while still NotRun, so a failure logged earlier is
            // never overwritten by a later step.
            if (result.Status == ResultStatus.NotRun)
            {
                result.Status = resultStatus;
            }

            Log($"Setting network settings at IP = {alternativeIp}, SubnetMask = {alternativeSubnetMask}, Gateway = {alternativeGateway} ... {resultStatus}");
            // The reconnect path runs only while the status is still NotRun, which means
            // DoSetConfig returned NotRun. Any other returned status goes to the else branch,
            // which marks the test Failed.
            if (result.Status == ResultStatus.NotRun)
            {
                m_engine.ProgressStepName = "ChangeNetworkSettings > RebootingUnit";

                // If unit must be rebooted, wait for it to restart using cancellation token because some units won't respond to discovery on the old ip
                if (((OnSetConfigParams)responseMsg.ResponseParams).StreamNeedsToBeRestarted)
                {
                    // Reboot is issued only when the driver reports that the stream must be
                    // restarted. RebootUnit does not wait; the waiting is done by WaitOnUnit
                    // below.
                    await RebootUnit();
                }

                Log("    Disconnecting unit from driver...");
                // Redirects the stored connect address to the alternative IP before waiting, so
                // pings and connection attempts target where the unit should now be.
                GetConnectParams().IPv4 = alternativeIp;

                //Wait on unit to reply
                await WaitOnUnit(GetConnectParams().IPv4, WaitOnUnitNumberOfTries, WaitOnUnitTimeOut, fakeCancel.Token);

                // Reconnect automatically
                m_engine.ProgressPercentage = 50;
                Log("    Connecting to unit at new ip: " + alternativeIp);
                // WaitOnUnit may already have connected. In that case responseMsg still holds the
                // DoSetConfig response, and its IsOk decides whether to continue.
                if (m_stateMachine.State < UnitStates.Connected)
                {
                    responseMsg = new UnitDriverBase.ResponseMsg();
                    await Connect(responseMsg, fakeCancel.Token);
                }

                // Capabilities are refreshed at the new address, and the restore step runs only if
                // both this and the trace check succeed. Otherwise the unit is left on the
                // alternative settings and only a log line is written.
                if (responseMsg.IsOk())
                {
                    // Get new caps
                    Log("    Getting capabilities....");
                    m_engine.SetProgress("ChangeNetworkSettings > GetCapabilities", 60);
                    await GetCapabilities(responseMsg, fakeCancel.Token);

                    // Both the driver response and the recorded traces must be clean before the
                    // originals are pushed back.
                    if (responseMsg.IsOk() && IsTraceOk())
                    {
                        // Now that we connected, we can set those config params back to normal, or else we wont be able to set them back
                        await SetNetworkSettingsBack(
                            ipChangeSupported,
                            subnetMaskChangeSupported,
                            gatewayChangeSupported,
                            prefixLengthSupported,
                            originalIp,
                            originalSubnetMask,
                            originalGateway,
                            originalPrefixLength,
                            originalDhcp,
                            result,
                            cancellationToken,
                            fakeCancel);
                    }
                    else
                    {
                        Log("    Failed to get capabilities of the unit");
                    }
                }
                else
                {
                    // Reaching here does not change result.Status, which stays NotRun.
                    Log("    Failed to reconnect to the unit");
                }
            }
            else
            {
                // the test failed
                result.Status = ResultStatus.Failed;
                // Covers every case where DoSetConfig returned a status other than NotRun.
                Log("    FAILURE: Failed to change network settings...");
            }
        }

        // Sends the captured original values back for every supported field, whether or not that
        // field was actually changed. It also re-enables DHCP if it was on originally, then
        // follows the unit back to its original IP.
        private async Task SetNetworkSettingsBack(
            bool ipChangeSupported,
            bool subnetMaskChangeSupported,
            bool gatewayChangeSupported,
            bool prefixLengthSupported,
            string originalIp,
            string originalSubnetMask,
            string originalGateway,
            string originalPrefixLength,
            bool originalDhcp,
            TestResult result,
            CancellationToken cancellationToken,
            CancellationTokenSource fakeCancel)
        {
            // A fresh command is built; fields the unit caps marked unsupported are left out
            // rather than sent as NOT_SUPPORTED.
            var setConfigParam = new SetConfigParams { EntityGuid = m_stateMachine.UnitGuid };

            // Supported fields are always included, so an unchanged field is simply rewritten with
            // its current value.
            if (ipChangeSupported)
            {
                setConfigParam.Params.Add(new ParamValuePair(ParameterType.Ipv4Address, originalIp));
            }

            if (subnetMaskChangeSupported)
            {
                setConfigParam.Params.Add(new ParamValuePair(ParameterType.SubnetMask, originalSubnetMask));
            }

            if (gatewayChangeSupported)
            {
                setConfigParam.Params.Add(new ParamValuePair(ParameterType.Network_Gateway, originalGateway));
            }

            if (prefixLengthSupported)
            {
                setConfigParam.Params.Add(new ParamValuePair(ParameterType.Network_PrefixLength, originalPrefixLength));
            }

            // Mirrors the disable step in ChangeAllNetworkSettings; DHCP is sent back as the
            // lowercase string "true".
            if (originalDhcp)
            {
                setConfigParam.Params.Add(new ParamValuePair(ParameterType.Network_DhcpEnable, bool.TrueString.ToLower()));
            }

            var responseMsg = new UnitDriverBase.ResponseMsg();
            m_engine.SetProgress("ChangeNetworkSettings > DoSetConfig", 80);
            // Uses the uncancelled token again, so the restore is not interrupted by the caller.
            var resultStatus = await DoSetConfig(setConfigParam, fakeCancel.Token, responseMsg);

            // A failed restore is recorded only if nothing earlier set the status; the reboot and
            // wait below run whatever DoSetConfig returned.
            if (result.Status == ResultStatus.NotRun)
            {
                result.Status = resultStatus;
            }

            Log($"Setting network settings back to IP = {originalIp}, SubnetMask = {originalSubnetMask}, Gateway = {originalGateway}, PrefixLength = {originalPrefixLength} ... {resultStatus}");
            m_engine.ProgressStepName = "ChangeNetworkSettings > RebootingUnit";

            // If unit must be rebooted, wait for it to restart using cancellation token because some units won't respond to discovery on the old ip
            if (((OnSetConfigParams)responseMsg.ResponseParams).StreamNeedsToBeRestarted)
            {
                await RebootUnit();
            }

            // Points the stored connect address back to the original IP before waiting on the
            // unit.
            GetConnectParams().IPv4 = originalIp;
            // Unlike the driver calls, this wait uses the caller's token, so cancellation can stop
            // polling for the unit to come back; WaitOnUnit's return value is not checked.
            await WaitOnUnit(GetConnectParams().IPv4, WaitOnUnitNumberOfTries, WaitOnUnitTimeOut, cancellationToken);
            m_engine.ProgressPercentage = 100;
        }

        [TestDescription(
             Name = "SetDHCP",
             Description =
                 "Toggle DHCP setting, rediscover unit and set it back.",
             RequirementLevel = TestRequirementLevel.Required,
             RequiredUnitState = UnitStates.Setup,
             StateChangingTest = true,
             Order = (int)TestOrder.SetDhcp,
             ExtensionOrDriverBased = true
         )]
        public async Task<AbsTestResult> SetDhcpTest(CancellationToken cancellationToken)
        {
            // Toggles DHCP, finds the unit again by UUID because its address may change, restores
            // DHCP and the original IP, then reboots and waits for the unit.
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotRun };

            // Discovery runs before the try block, so an exception from DiscoverUnit is not routed
            // through TestCaseException.GenericHandler.
            m_engine.SetProgress("SetDHCP > DiscoverUnit", 10);

            // Discover unit
            var discoveryResult = DiscoverUnit(ParameterType.Network_UnitId, GetConnectParams().IPv4, DiscoveryNumberOfTries, DiscoveryTimeOut);
            // The token from fakeCancel is never cancelled, so the configuration and connection
            // calls below ignore the caller's cancellation.
            using (var fakeCancel = new CancellationTokenSource())
            {
                try
                {
                    // The first discovery matches the unit by Network_UnitId against the current
                    // connect address. Its result is needed later for the UUID.
                    if (discoveryResult == null)
                    {
                        LogFailure("Failed to discover unit. Cancelling this test.");
                        result.Status = ResultStatus.Failed;
                    }
                    // Check if command supported
                    else if (IsCommandSupported(m_stateMachine.UnitCaps, ParameterType.Network_SetDhcpStatus))
                    {
                        // Captured before anything changes; the final wait pings this original
                        // address.
                        var address = GetConnectParams().IPv4;

                        var fDhcp = false;
                        // The comparison is true only when caps exist and lack the DHCP entry.
                        // With null caps the expression is null, which is not equal to false, so
                        // the test continues with fDhcp false.
                        if (m_stateMachine.UnitCaps?.Params.TryGetValue(ParameterType.Network_DhcpEnable, out fDhcp) == false)
                        {
                            //Dhcp  was not found in the capabilities 
                            LogNotSupported("DHCP was not found in the UnitCaps");
                            result.Status = ResultStatus.NotSupported;
                            // This early return exits before PrintDriverTraces is called.
                            return result;
                        }

                        // Toggle dhcp
                        var setConfigParams = new SetConfigParams { EntityGuid = m_stateMachine.UnitGuid };

                        // Sends the inverse of the current state as a lowercase "true" or "false".
                        setConfigParams.Params.Add(new ParamValuePair(ParameterType.Network_DhcpEnable, (!fDhcp).ToString().ToLower()));

                        m_engine.SetProgress("SetDHCP > DoSendConfig", 20);
                        // This DoSetConfig overload takes no response object, so no restart flag
                        // is read on this path.
                        var resultStatus = await DoSetConfig(setConfigParams, fakeCancel.Token);

                        if (result.Status == ResultStatus.NotRun)
                        {
                            result.Status = resultStatus;
                        }

                        Log($"Changing DHCP parameter to {(!fDhcp).ToString().ToLower()}... {resultStatus}");
                        // Continues only while DoSetConfig's returned status is NotRun. Any other
                        // status is already stored in the result and ends the test with no further
                        // steps.
                        if (result.Status == ResultStatus.NotRun)
                        {
                            Log("Disconnecting device from driver.", TRACE_INDENT_LEVEL1);
                            // Disconnects before rediscovery, since the unit may no longer be
                            // reachable at the old address.
                            await Disconnect(new UnitDriverBase.ResponseMsg());

                            // Device unique id did not change
                            var uidAfterCommand = discoveryResult.Params[ParameterType.Network_Uuid].Value;

                            // The UUID from the first discovery identifies the unit regardless of
                            // which address DHCP gave it.
                            Log("Trying to discover unit with it's UUID: " + uidAfterCommand, TRACE_INDENT_LEVEL1);
                            // The DiscoverUnit call here searches by UUID, and a match returns the
                            // full event, whose Network_UnitId holds the unit's current address.
                            discoveryResult = DiscoverUnit(ParameterType.Network_Uuid, uidAfterCommand, DiscoveryNumberOfTries, DiscoveryTimeOut);

                            if (discoveryResult != null)
                            {
                                var responseMsg = new UnitDriverBase.ResponseMsg();
                                // The stored address has not been changed since the start of the
                                // test, so this equals address from above; it is the IP restored
                                // below.
                                var originalIpAddress = GetConnectParams().IPv4;
                                // Temporarily points connections at the address found by
                                // discovery.
                                GetConnectParams().IPv4 = discoveryResult.Params[ParameterType.Network_UnitId].Value;

                                Log("Unit discovered: " + GetConnectParams().IPv4, TRACE_INDENT_LEVEL1);
                                Log("Trying to connect to the device...", TRACE_INDENT_LEVEL1);

                                // Connect
                                m_engine.SetProgress("SetDHCP > Connect", 30);
                                // Connect and GetCapabilities both use the uncancelled token, and
                                // each step must pass both IsOk and IsTraceOk to go on.
                                await Connect(responseMsg, fakeCancel.Token);

                                if (responseMsg.IsOk() && IsTraceOk())
                                {
                                    Log("Trying to get device's capabilities...", TRACE_INDENT_LEVEL1);

                                    // Get caps
                                    m_engine.SetProgress("SetDHCP > GetCapabilities", 50);
                                    await GetCapabilities(responseMsg, fakeCancel.Token);

                                    if (responseMsg.IsOk() && IsTraceOk())
                                    {
                                        // Set back those settings
                                        setConfigParams = new SetConfigParams { EntityGuid = m_stateMachine.UnitGuid };

                                        // Restores DHCP to its captured value and also pins the IP
                                        // back to the original, in the same command.
                                        setConfigParams.Params.Add(new ParamValuePair(ParameterType.Network_DhcpEnable, fDhcp.ToString().ToLower()));
                                        setConfigParams.Params.Add(new ParamValuePair(ParameterType.Ipv4Address, originalIpAddress));

                                        m_engine.SetProgress("SetDHCP > DoSetConfig", 60);
                                        // Status is again taken only if nothing earlier set it.
                                        // The reconnect below runs regardless of the returned
                                        // status.
                                        resultStatus = await DoSetConfig(setConfigParams, fakeCancel.Token);

                                        if (result.Status == ResultStatus.NotRun)
                                        {
                                            result.Status = resultStatus;
                                        }

                                        Log("Setting DHCP back to " + fDhcp.ToString().ToLower() + " ... " + resultStatus, TRACE_INDENT_LEVEL1);

                                        // Switches the stored address back to the original before
                                        // reconnecting.
                                        GetConnectParams().IPv4 = originalIpAddress;

                                        // Drops the session opened on the discovered address, so
                                        // the next Connect goes to the original address.
                                        await Disconnect(new UnitDriverBase.ResponseMsg());

                                        // Connect
                                        m_engine.SetProgress("SetDHCP > DoSetConfig", 70);
                                        await Connect(responseMsg, fakeCancel.Token);

                                        if (responseMsg.IsOk())
                                        {
                                            // Get caps
                                            m_engine.SetProgress("SetDHCP > GetCapabilities", 80);
                                            // From here on the caller's token is used, so
                                            // cancellation can interrupt the final capability read
                                            // and wait.
                                            await GetCapabilities(responseMsg, cancellationToken);

                                            m_engine.SetProgress("SetDHCP > Reboot", 90);
                                            if (responseMsg.IsOk())
                                            {
                                                // The reboot runs only after a successful reconnect
                                                // and capability read. A failure at either step is
                                                // not recorded in result.Status.
                                                await RebootUnit();

                                                Log("Waiting on unit to be back online before finishing test...", TRACE_INDENT_LEVEL1);
                                                // Waits on the address captured at the start of the
                                                // test.
                                                await WaitOnUnit(address, WaitOnUnitNumberOfTries, WaitOnUnitTimeOut, cancellationToken);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Failure to read caps after the DHCP change fails the
                                        // test, and DHCP is left toggled.
                                        result.Status = ResultStatus.Failed;
                                        Log("FAILURE: Failed to get device's capabilities.", TRACE_INDENT_LEVEL1);
                                    }
                                }
                                else
                                {
                                    result.Status = ResultStatus.Failed;
                                    Log("FAILURE: Failed to reconnect to the unit.", TRACE_INDENT_LEVEL1);
                                }
                            }
                            else
                            {
                                result.Status = ResultStatus.Failed;
                                Log("FAILURE: Failed to discover unit.", TRACE_INDENT_LEVEL1);
                            }
                        }
                    }
                    else if (m_stateMachine.UnitCaps != null)
                    {
                        // Caps exist but the set-DHCP command is not among the supported commands.
                        Log("NOT_SUPPORTED: Network_SetDHCPSupported not supported.", TRACE_INDENT_LEVEL1);
                        result.Status = ResultStatus.NotSupported;
                    }
                    else
                    {
                        result.Status = ResultStatus.Failed;
                        Log("FAILURE: Unit capabilities list is null.", TRACE_INDENT_LEVEL1);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the toggle, rediscovery and restore sequence are all
                    // converted into the result here.
                    TestCaseException.GenericHandler(this, ex, result);
                }
            }

            PrintDriverTraces(cancellationToken);
            return result;
        }

        [TestDescription(
             Name = "Reboot",
             Description =
                 "Reboot unit and test for unit response. *WARNING* will wait up to 120 seconds to give a chance to unit to restart!",
             RequirementLevel = TestRequirementLevel.Required,
             RequiredUnitState = UnitStates.Setup,
             StateChangingTest = true,
             Order = (int)TestOrder.Reboot,
             ExtensionOrDriverBased = true
         )]
        public async Task<AbsTestResult> RebootTest(CancellationToken cancellationToken)
        {
            // On success the status stays NotRun; only unsupported, failure or exception paths
            // change it.
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.NotRun };
            try
            {
                // The reboot capability is checked before any command is sent; with null caps, the
                // branches below are decided by whether the list exists.
                if (IsCommandSupported(m_stateMachine.UnitCaps, ParameterType.Unit_RebootSupportedCap))
                {
                    var cmd = new Command
                    {
                        EntityGuid = m_stateMachine.UnitGuid,
                        CommandType = CommandType.Reboot
                    };

                    var responseMsg = new UnitDriverBase.ResponseMsg();
                    // Unlike RebootUnit, this sends with the caller's token.
                    await SendCommand(cmd, responseMsg, cancellationToken);

                    if (responseMsg.IsOk() && IsTraceOk())
                    {
                        // Blocks the thread for up to 10 seconds so the unit has time to go down
                        // before pinging starts. A cancelled token releases the wait early.
                        cancellationToken.WaitHandle.WaitOne(10000); // it will take a few moments for the camera to go down...
                        Log("Reboot command sent successfully...waiting on unit to reconnect...");
                        // Its boolean result is ignored, so an unreachable unit after reboot does
                        // not by itself change the status.
                        await WaitOnUnit(GetConnectParams().IPv4, WaitOnUnitNumberOfTries, WaitOnUnitTimeOut, cancellationToken);
                    }
                    else
                    {
                        LogFailure("Failed to send reboot command.");
                        result.Status = ResultStatus.Failed;
                    }
                }
                else if (m_stateMachine.UnitCaps != null)
                {
                    // Caps exist but the reboot capability is absent.
                    Log("Command Unit_RebootSupportedCap not supported.");
                    result.Status = ResultStatus.NotSupported;
                }
                else
                {
                    LogFailure("Unit capabilities list is null.");
                    result.Status = ResultStatus.Failed;
                }
            }
            catch (Exception ex)
            {
                TestCaseException.GenericHandler(this, ex, result);
            }

            PrintDriverTraces(cancellationToken);
            return result;
        }

        // Repeats a discover-all probe until an event whose parameterFilter value equals
        // discoverValue arrives or the tries run out, returning that event or null.
        private OnDiscoveryEvent DiscoverUnit(ParameterType parameterFilter, string discoverValue, int nbOfTries, int discoveryTimeout)
        {
            // Captured by the DeviceFound handler, so a match from any probe becomes visible to
            // the loop after its wait ends.
            OnDiscoveryEvent returnValue = null;
            do
            {
                // Decremented before logging, so the log shows tries left after this one. With
                // nbOfTries = 3, three probes log 2, 1 and 0. Because of do-while, a value of 0 or
                // less still sends one probe.
                nbOfTries--;
                Log($"Trying to discover unit... {nbOfTries} tries left.");
                // Each attempt gets its own event and probe, so a signal from an earlier attempt
                // cannot release a later wait.
                var waitEvent = new ManualResetEvent(false);
                var probe = new DiscoveryProbe();
                // The wait ends when the probe completes or when the matching device is seen,
                // whichever comes first.
                probe.ProbeCompleted += p => waitEvent.Set();
                probe.DeviceFound += foundEvent =>
                {
                    // Only the requested parameter is compared. Devices that do not match are
                    // ignored, and the wait continues until probe completion or the timeout.
                    if (foundEvent.Params[parameterFilter].Value.CompareTo(discoverValue) == 0)
                    {
                        returnValue = foundEvent;
                        waitEvent.Set();
                    }
                };

                // Probes all devices with empty credentials and no target entity.
                var discoveryCommand = new DiscoveryCommand
                {
                    DiscoveryCommandType = DiscoveryCommandType.DiscoverAll,
                    EntityGuid = Guid.Empty,
                    Params = new ParamValuePairContainer
                    {
                        new ParamValuePair(ParameterType.Network_Username, string.Empty),
                        new ParamValuePair(ParameterType.Network_Password, string.Empty)
                    }
                };

                // discoveryTimeout is handed to the probe as is, and the wait below interprets the
                // same value as seconds.
                probe.SendProbe(discoveryCommand, discoveryTimeout, string.Empty);

                // We might have to re-send probe, so don't wait forever...
                waitEvent.WaitOne(TimeSpan.FromSeconds(discoveryTimeout));
                // The probe is cancelled after each wait, whether or not a match was found.
                probe.CancelProbe();

                // If this wasn't our target, retry.
                if (returnValue != null)
                {
                    // The first match ends the search; later tries are skipped.
                    return returnValue;
                }
            } while (nbOfTries > 0);

            return null;
        }

        // Sends a reboot command and logs the driver's status code without waiting for the unit;
        // callers follow up with WaitOnUnit.
        private async Task RebootUnit()
        {
            var cmd = new Command
            {
                EntityGuid = m_stateMachine.UnitGuid,
                CommandType = CommandType.Reboot
            };

            var responseMsg = new UnitDriverBase.ResponseMsg();

            // Uses a token that is never cancelled, so the reboot request cannot be aborted by the
            // test's cancellation.
            using (var fake = new CancellationTokenSource())
            {
                await SendCommand(cmd, responseMsg, fake.Token);
            }

            // The status code is only logged, never checked, so a rejected reboot does not stop
            // the caller.
            Log("Rebooting unit ... " + responseMsg.ResponseParams.StatusCode);
        }

        // Waits for the unit to come back: disconnects, pings until it answers, then polls
        // Connect. It returns true when the last ping succeeded, even if no connection was made.
        private async Task<bool> WaitOnUnit(string ipAddress, int numberOfTries, int timeOut, CancellationToken cancellationToken)
        {
            // Drops any existing session so the Connect calls below start from a disconnected
            // state.
            if (m_stateMachine.State >= UnitStates.Connected)
            {
                await Disconnect(new UnitDriverBase.ResponseMsg());
            }

            // One counter is shared by both loops, and the post-increment condition allows
            // numberOfTries + 1 attempts in total. With 3 tries and no reply, pings run at i = 0
            // through 3. If the ping succeeds at i = 2, only connect attempts at i = 2 and 3
            // remain.
            var i = 0;
            var pingReply = default(PingReply);
            using var pingSender = new Ping();

            // Repeat ping until reply from IP address still unavailable or maximum tries exceeded
            do
            {
                // Checks cancellation before each ping; a cancelled token throws instead of
                // returning false.
                cancellationToken.ThrowIfCancellationRequested();
                LogAppend($"Trying to Ping... {numberOfTries - i} tries left");
                // timeOut is the ping timeout in milliseconds; a failed ping returns straight to
                // the loop condition without any extra delay.
                pingReply = pingSender.Send(ipAddress, timeOut);
                if (pingReply != null && pingReply.Status == IPStatus.Success)
                {
                    break;
                }
            } while (i++ < numberOfTries);
            LogAppend("Ping... " + (pingReply?.Status.ToString() ?? "failed"));

            // If ping was success, try to connect to Unit
            if (pingReply is { Status: IPStatus.Success })
            {
                // Entered only after a successful ping, and continues counting with i from where
                // the ping loop stopped.
                do
                {
                    LogAppend($"Trying to connect to unit... {numberOfTries - i} tries left");
                    // Poll for unit to start responding
                    await Task.Delay(timeOut, cancellationToken);

                    // Each attempt uses a fresh response object, so only the latest Connect result
                    // decides whether to stop.
                    var responseMsg = new UnitDriverBase.ResponseMsg();
                    // Each attempt is preceded by a Task.Delay of timeOut milliseconds, which
                    // throws if the caller's token is cancelled.
                    await Connect(responseMsg, cancellationToken);
                    if (responseMsg.IsOk())
                    {
                        break;
                    }
                } while (i++ < numberOfTries);
            }

            // The log line reflects the state machine rather than the return value, so it can say
            // the connect failed while the method returns true.
            Log(m_stateMachine.State == UnitStates.Connected ? "Connect successfull!" : "Connect failed!");

            // Reports reachability only: true when the last ping reply was Success.
            return pingReply is { Status: IPStatus.Success };
        }
        // The tests read the unit's address from this object and assign a new IPv4 to it whenever
        // they move the unit to another address.
        protected ConnectParams GetConnectParams()
        {
            return InitializationParameters.ConnectParams;
        }
    }
}
