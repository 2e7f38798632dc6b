/*
 * Runs a firmware upgrade test against a unit in maintenance state, as part of a test suite that
 * changes the unit's state. The test first rejects invalid capability parameters, then reads the
 * firmware upgrade capability as a boolean. When the capability is true, it calls FirmwareUpgrade
 * with a shared response message, and success requires the response, the trace check and the
 * upgrade result all to be good. When the capability is false or absent, the result is
 * NOT_SUPPORTED.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Genetec.DeviceIntegration.UnitDrivers.Interfaces;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;

using System.ComponentModel;

namespace DriversTests.StateChanging
{
    [TestSuiteDescription(Name = "Driver State changing Suite", Path = "Driver.StateChanging", Order = 300)]
    [TestSuiteConfiguration(SupportedTests = new []{ (int)TestOrder.FirmwareUpgrade }, UnsupportedTests = new int[] { })]
    public abstract class DriverStateChangingTestSuite : DriverTestSuite
    {
        // The numeric values feed both the test attribute's Order and the suite's SupportedTests
        // list, so they must stay in step.
        protected enum TestOrder
        {
            FirmwareUpgrade = 1,

            Undefined = 0
        }
        #region Test Descriptions

        // Declared const because attribute arguments such as Description must be compile-time
        // constants.
        public const string TestDescription_DriverGeneral_FirmwareUpgrade = "Upgrade the unit's firmware using firmware file (FirmwareUpgrade.FilePath) specified in Configurable Parameters. GUCT will use UploadDelay and ExpectedDownTime in StartFirmwareUpgrade response if these parameters are returned by unit.";
        #endregion

        protected DriverStateChangingTestSuite(InitializationParameters initializationParameters, TestEngine engine) : base(initializationParameters, engine)
        {
        }

        [TestDescription(Name = "FirmwareUpgrade",
            Description = TestDescription_DriverGeneral_FirmwareUpgrade,
            RequirementLevel = TestRequirementLevel.Optional,
            RequiredConfigurableParameters = new[] { "FirmwareUpgrade.FilePath", "FirmwareUpgrade.Timeout" },
            RequiredUnitState = UnitStates.Maintenance,
            Order = (int)TestOrder.FirmwareUpgrade,
            RequiredCaps = "",
            StateChangingTest = true,
            ExtensionOrDriverBased = true              
                    
            )]
        public async Task<AbsTestResult> FirmwareUpgradeTest(CancellationToken cancellationToken)
        {
            
            // The result starts as FAILED, so any path that never sets a status reports a failure.
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = ResultStatus.FAILED };
            bool fwCap = false;
            if (UnitCapsParamsAreInvalid())
            {
                return result.SetStatus(ResultStatus.FAILED); // Capabilities are missing or have invalid values
            }

            // Get FirmwareUpdate Cap
            ParamValuePair firmwareUpdateCapValuePair;
            // If the capability is absent or its value is not parsable as a boolean, fwCap stays
            // false and the test reports NOT_SUPPORTED. For example, "True" gives true, while "1"
            // gives false.
            if (m_stateMachine.UnitCaps.Params.TryGetValue(ParameterType.FirmwareUpgradeSupport, out firmwareUpdateCapValuePair))
            {
                Boolean.TryParse(firmwareUpdateCapValuePair.Value, out fwCap);
            }

            if (fwCap)
            {

                Log("FirmwareUpgrade is supported", 0);

                var responseMsg = new UnitDriverBase.ResponseMsg();
                var upgrade = await FirmwareUpgrade(responseMsg, cancellationToken);

                // All three checks must pass. The trace check runs even when the response already
                // failed, because && does not short-circuit until a false value is reached.
                if (responseMsg.IsOk() && IsTraceOk() && upgrade)
                {
                    result.Status = ResultStatus.SUCCESS;
                }
                else
                {
                    PrintErrors(responseMsg);
                }
                // Driver traces are printed whether the upgrade succeeded or failed, but not when
                // the capability is unsupported.
                PrintDriverTraces(cancellationToken);                
            }
            else
            {

                Log("FirmwareUpgrade is not supported", 0);

                result.Status = ResultStatus.NOT_SUPPORTED;

            }

            return result;
        }

    }
}
