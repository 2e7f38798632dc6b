// Stand-in for the certification tool's test attributes and their enums (test/suite descriptions, unit states, coverage ids).
using System;

namespace Genetec.UnitCertificationTool.CertificationTestEngine
{
    public enum TestRequirementLevel
    {
        Mandatory,
        Required,
        Optional,
        OptionalNotImplemented,
        Stateless
    }

    /// <summary>
    /// State the unit must be in before a test. Names of one state share a value; every state a test
    /// names that needs the capabilities is CapabilitiesRetrieved.
    /// </summary>
    public enum UnitStates
    {
        None = 0,
        UNINITIALIZED = None,

        INITIALIZED = 1,
        Disconnected = INITIALIZED,

        Connected = 2,

        CapabilitiesRetrieved = 3,
        Online = CapabilitiesRetrieved,
        Offline = CapabilitiesRetrieved,
        Bound = CapabilitiesRetrieved,
        Started = CapabilitiesRetrieved,
        Found = CapabilitiesRetrieved,
        Setup = CapabilitiesRetrieved,
        IsRecognized = CapabilitiesRetrieved,
        Maintenance = CapabilitiesRetrieved,
        FullyConfigured = CapabilitiesRetrieved,
        PowerOnWithOnline = CapabilitiesRetrieved
    }

    /// <summary>
    /// Marks a test method (public, Task&lt;AbsTestResult&gt; M(CancellationToken)); the engine runs them in Order.
    /// Also the type the suite hands to BeforeTestAsync and returns from GetTestDescription().
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class TestDescription : Attribute
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public TestRequirementLevel RequirementLevel { get; set; } = TestRequirementLevel.Required;

        public UnitStates RequiredUnitState { get; set; } = UnitStates.None;

        public int Order { get; set; }

        public int EDCPTestCaseId { get; set; }

        public TestCoverageGenerator.TestConstraintId[] SatisfiedConstraints { get; set; } = new TestCoverageGenerator.TestConstraintId[0];

        public string RequiredCaps { get; set; }

        public bool ExtensionOrDriverBased { get; set; }

        public bool StateChangingTest { get; set; }

        public string[] RequiredConfigurableParameters { get; set; } = new string[0];

        /// <summary>
        /// Capture filter for the test's network capture.
        /// </summary>
        public string Filter { get; set; }

        public bool Obsolete { get; set; }
    }

    /// <summary>
    /// Older form of TestDescription (Path + Order). Its tests read the capabilities, so they require them;
    /// without a Name the engine names the test after its method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class TestCaseDescription : TestDescription
    {
        public TestCaseDescription()
        {
            RequiredUnitState = UnitStates.CapabilitiesRetrieved;
        }

        public string Path { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class TestSuiteDescriptionAttribute : Attribute
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public int Order { get; set; }

        public Genetec.UnitCertificationTool.ManagedOnlyUtils.EDCP.TestSuiteId[] EDCPTestSuiteIds { get; set; } =
            new Genetec.UnitCertificationTool.ManagedOnlyUtils.EDCP.TestSuiteId[0];
    }

    /// <summary>
    /// Tests (by Order) the suite supports and does not; the engine skips the UnsupportedTests.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class TestSuiteConfigurationAttribute : Attribute
    {
        public int[] SupportedTests { get; set; } = new int[0];

        public int[] UnsupportedTests { get; set; } = new int[0];
    }
}

namespace Genetec.UnitCertificationTool.ManagedOnlyUtils.EDCP
{
    public enum TestSuiteId
    {
        Battery1,
        DriverGeneralTestSuiteID
    }
}

namespace TestCoverageGenerator
{
    public enum TestConstraintId
    {
        GetCapabilityResponseCheck,
        GetCapabilityPollingIntervalCheck,
        ChangeQuality,
        ChangeAllNetworkSettings,
        PtzCapsTestCoverage,
        C_007_PTZ
    }
}

namespace UnitSDK.CertificationTests.TestUtilities
{
    /// <summary>
    /// Order of the functional areas (suite Order values).
    /// </summary>
    public enum FunctionalAreaOrder
    {
        CoreDriver = 0
    }
}
