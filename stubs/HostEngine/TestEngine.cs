// Stand-in for the certification tool's test engine: settings (Key=Value file), progress, unit config, and the runner that runs a suite's tests in Order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Configurable;

namespace Genetec.UnitCertificationTool.Utils.Configurable
{
    public class ConfigurableParameterException : Exception
    {
        public ConfigurableParameterException(string parameterName, string message) : base(message)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; }
    }

    /// <summary>
    /// The engine's settings: `Key=Value` lines; blank lines and lines starting with `#` are skipped.
    /// Getters throw ConfigurableParameterException for a key that is missing (GetInt also for a non-integer
    /// value, GetStringOrThrowIfEmpty also for an empty value). Set overrides or adds a value.
    /// </summary>
    public class ConfigurableParameters
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly object m_lock = new object();

        private ConfigurableParameters()
        {
        }

        public static ConfigurableParameters Load(string path)
        {
            var parameters = new ConfigurableParameters();
            var lines = File.ReadAllLines(path);
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                var separator = line.IndexOf('=');
                if (separator <= 0)
                {
                    throw new FormatException($"{path}:{i + 1}: expected Key=Value, got \"{line}\"");
                }

                var key = line.Substring(0, separator).Trim();
                if (parameters.m_values.ContainsKey(key))
                {
                    throw new FormatException($"{path}:{i + 1}: key {key} is set twice");
                }

                parameters.m_values[key] = line.Substring(separator + 1).Trim();
            }

            return parameters;
        }

        public string GetString(string key)
        {
            lock (m_lock)
            {
                if (m_values.TryGetValue(key, out var value))
                {
                    return value;
                }
            }

            throw new ConfigurableParameterException(key, $"Configurable parameter {key} is not set.");
        }

        public string GetStringOrThrowIfEmpty(string key)
        {
            var value = GetString(key);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ConfigurableParameterException(key, $"Configurable parameter {key} is empty.");
            }

            return value;
        }

        public int GetInt(string key)
        {
            var value = GetString(key);
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
            {
                throw new ConfigurableParameterException(key, $"Configurable parameter {key} is not an integer: \"{value}\".");
            }

            return result;
        }

        public void Set(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("The key is empty.", nameof(key));
            }

            lock (m_lock)
            {
                m_values[key.Trim()] = value ?? string.Empty;
            }
        }
    }
}

namespace Genetec.UnitCertificationTool.CertificationTestEngine
{
    /// <summary>
    /// The unit under test, from the settings Unit.IPAddress, Unit.UserName and Unit.Password.
    /// </summary>
    public class UnitConfig
    {
        public string IPAddress { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }

    /// <summary>
    /// What the engine recorded for one test.
    /// </summary>
    public class TestRun
    {
        public TestRun(string suiteName, string testName, string methodName, int order, ResultStatus status, AbsTestResult result, string log)
        {
            SuiteName = suiteName;
            TestName = testName;
            MethodName = methodName;
            Order = order;
            Status = status;
            Result = result;
            Log = log;
        }

        public string SuiteName { get; }

        public string TestName { get; }

        public string MethodName { get; }

        public int Order { get; }

        public ResultStatus Status { get; }

        /// <summary>
        /// One name per status value: Passed, Failed, NotSupported, Aborted, Warning, Inconclusive.
        /// </summary>
        public string StatusName
        {
            get { return StatusText.Name(Status); }
        }

        /// <summary>
        /// What the test returned (null if it threw or was not run).
        /// </summary>
        public AbsTestResult Result { get; }

        /// <summary>
        /// What the suite logged from BeforeTestAsync to the end of the test, then the result's message and details.
        /// </summary>
        public string Log { get; }

        public override string ToString()
        {
            return $"{SuiteName} :: {TestName} :: {StatusName}";
        }
    }

    /// <summary>
    /// The host engine: settings, progress, session, unit config and the runner.
    /// </summary>
    public class TestEngine
    {
        private int m_progressPercentage;

        public TestEngine(string settingsPath)
        {
            Config = ConfigurableParameters.Load(settingsPath);
            SessionName = Path.GetFileNameWithoutExtension(settingsPath) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Raised at the end of each run (after the suite's TearDownAsync).
        /// </summary>
        public event EventHandler TestSessionEnded;

        public ConfigurableParameters Config { get; }

        public string SessionName { get; set; }

        public string ProgressStepName { get; set; }

        /// <summary>
        /// Progress of the current step, kept within 0..100.
        /// </summary>
        public int ProgressPercentage
        {
            get { return m_progressPercentage; }
            set { m_progressPercentage = Math.Max(0, Math.Min(100, value)); }
        }

        public void SetProgress(string stepName, int percentage)
        {
            ProgressStepName = stepName;
            ProgressPercentage = percentage;
        }

        public UnitConfig GetUnitConfig()
        {
            return new UnitConfig
            {
                IPAddress = Config.GetString("Unit.IPAddress"),
                UserName = Config.GetString("Unit.UserName"),
                Password = Config.GetString("Unit.Password")
            };
        }

        /// <summary>
        /// Runs every test of the suite (see RunAsync).
        /// </summary>
        public Task<List<TestRun>> RunSuiteAsync(CameraTestSuite suite, CancellationToken cancellationToken)
        {
            return RunAsync(suite, null, cancellationToken);
        }

        /// <summary>
        /// Runs one test, named by its method name or its TestDescription Name, the same way (setup, before test,
        /// test, teardown, end of session).
        /// </summary>
        public async Task<TestRun> RunTestAsync(CameraTestSuite suite, string testName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(testName))
            {
                throw new ArgumentException("No test name given.", nameof(testName));
            }

            var runs = await RunAsync(suite, testName, cancellationToken);
            return runs.Single();
        }

        /// <summary>
        /// SetupAsync; then each public method carrying TestDescription (or TestCaseDescription) in Order, skipping
        /// the Orders the suite's TestSuiteConfiguration lists as UnsupportedTests: BeforeTestAsync, the test,
        /// its result and log. An exception from BeforeTestAsync or the test ends it as TestCaseException says
        /// (a TestCaseException's status, Aborted on cancellation, Failed otherwise) with the message in the log.
        /// If SetupAsync fails, the tests are recorded as Failed without running. Once cancellation is requested,
        /// no further test starts. Then TearDownAsync and TestSessionEnded, whatever happened.
        /// </summary>
        private async Task<List<TestRun>> RunAsync(CameraTestSuite suite, string testName, CancellationToken cancellationToken)
        {
            if (suite == null)
            {
                throw new ArgumentNullException(nameof(suite));
            }

            var tests = FindTests(suite);
            if (testName != null)
            {
                tests = tests.Where(t => t.Method.Name == testName || t.Name == testName).ToList();
                if (tests.Count == 0)
                {
                    throw new ArgumentException($"{suite.GetType().Name} has no test {testName} to run (or it is listed in UnsupportedTests).", nameof(testName));
                }
            }

            var suiteName = suite.GetTestSuiteNameAttribute();
            var runs = new List<TestRun>();
            string setupFailure = null;

            suite.TakeLog();
            try
            {
                await suite.SetupAsync(cancellationToken);
            }
            catch (Exception exception)
            {
                setupFailure = TestCaseException.Unwrap(exception).Message;
                suite.WriteLog($"FAILURE: {suiteName} setup failed: {setupFailure}", 0);
            }

            suite.TakeLog();

            try
            {
                foreach (var test in tests)
                {
                    if (setupFailure != null)
                    {
                        runs.Add(new TestRun(suiteName, test.Name, test.Method.Name, test.Order, ResultStatus.Failed, null,
                            $"FAILURE: not run, the suite setup failed: {setupFailure}{Environment.NewLine}"));
                        continue;
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    runs.Add(await RunOneAsync(suite, suiteName, test, cancellationToken));
                }
            }
            finally
            {
                suite.SetCurrentTest(null);
                try
                {
                    await suite.TearDownAsync();
                }
                catch (Exception exception)
                {
                    suite.WriteLog($"FAILURE: {suiteName} teardown failed: {TestCaseException.Unwrap(exception).Message}", 0);
                }

                suite.TakeLog();
                TestSessionEnded?.Invoke(this, EventArgs.Empty);
            }

            return runs;
        }

        private async Task<TestRun> RunOneAsync(CameraTestSuite suite, string suiteName, TestMethod test, CancellationToken cancellationToken)
        {
            suite.TakeLog();
            suite.SetCurrentTest(test.Description);
            SetProgress(test.Name, 0);

            AbsTestResult result = null;
            ResultStatus status;
            try
            {
                await suite.RunBeforeTestAsync(test.Description, cancellationToken);
                var task = (Task<AbsTestResult>)test.Method.Invoke(suite, new object[] { cancellationToken });
                result = await task;
                if (result == null)
                {
                    status = ResultStatus.Failed;
                    suite.WriteLog("FAILURE: the test returned no result.", 0);
                }
                else
                {
                    status = result.Status;
                }
            }
            catch (Exception exception)
            {
                var failure = new TestResult();
                suite.WriteLog(TestCaseException.GetErrorMessage(exception, failure), 0);
                status = failure.Status;
            }

            SetProgress(test.Name, 100);

            var log = new StringBuilder(suite.TakeLog());
            if (result is TestResult testResult)
            {
                if (!string.IsNullOrWhiteSpace(testResult.Message))
                {
                    log.AppendLine(testResult.Message);
                }

                if (!string.IsNullOrWhiteSpace(testResult.Details))
                {
                    log.AppendLine(testResult.Details);
                }
            }

            return new TestRun(suiteName, test.Name, test.Method.Name, test.Order, status, result, log.ToString());
        }

        private static List<TestMethod> FindTests(CameraTestSuite suite)
        {
            var type = suite.GetType();
            var unsupported = type.GetCustomAttribute<TestSuiteConfigurationAttribute>(true)?.UnsupportedTests ?? new int[0];
            var tests = new List<TestMethod>();
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                var description = method.GetCustomAttribute<TestDescription>(true);
                if (description == null)
                {
                    continue;
                }

                var parameters = method.GetParameters();
                if (method.ReturnType != typeof(Task<AbsTestResult>) || parameters.Length != 1 || parameters[0].ParameterType != typeof(CancellationToken))
                {
                    throw new InvalidOperationException(
                        $"{type.Name}.{method.Name} carries a test description but is not Task<AbsTestResult> {method.Name}(CancellationToken).");
                }

                if (string.IsNullOrEmpty(description.Name))
                {
                    description.Name = method.Name;
                }

                if (unsupported.Contains(description.Order))
                {
                    continue;
                }

                tests.Add(new TestMethod(method, description));
            }

            return tests
                .OrderBy(t => t.Order)
                .ThenBy(t => t.Name, StringComparer.Ordinal)
                .ToList();
        }

        private sealed class TestMethod
        {
            public TestMethod(MethodInfo method, TestDescription description)
            {
                Method = method;
                Description = description;
            }

            public MethodInfo Method { get; }

            public TestDescription Description { get; }

            public string Name
            {
                get { return Description.Name; }
            }

            public int Order
            {
                get { return Description.Order; }
            }
        }
    }
}
