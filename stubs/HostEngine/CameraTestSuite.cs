// Stand-in for the certification tool's test suite base (CameraTestSuite), its events and TestCaseException; network capture: no capture tool here, Start/StopNetworkCaptureAsync record nothing.
using System;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Genetec.UnitCertificationTool.Utils;

namespace Genetec.UnitCertificationTool.CertificationTestEngine
{
    public enum TestEventType
    {
        ExecutionInfo,
        Warning
    }

    public class TestEventInfo : EventArgs
    {
        public TestEventInfo(TestEventType type, string message)
        {
            Type = type;
            Message = message;
        }

        public TestEventType Type { get; }

        public string Message { get; }
    }

    public enum TestSuiteEventType
    {
        GeneralInformation
    }

    public class TestSuiteEventInfo : EventArgs
    {
        public TestSuiteEventInfo(TestSuiteEventType type, string message)
        {
            Type = type;
            Message = message;
        }

        public TestSuiteEventType Type { get; }

        public string Message { get; }
    }

    /// <summary>
    /// Base of every test suite. The engine (TestEngine.RunSuiteAsync) calls SetupAsync, then for each test
    /// BeforeTestAsync and the test method, then TearDownAsync. What the suite logs is kept per test.
    /// </summary>
    public abstract class CameraTestSuite
    {
        public const int TRACE_INDENT_LEVEL1 = 1;

        protected TestEngine m_engine;

        private readonly object m_logLock = new object();
        private StringBuilder m_log = new StringBuilder();
        private TestDescription m_currentTestDescription;

        protected CameraTestSuite(TestEngine engine)
        {
            m_engine = engine ?? throw new ArgumentNullException(nameof(engine));
        }

        /// <summary>
        /// Firmware version of the unit, as the suite last read it.
        /// </summary>
        public string CameraFirmwareVersion { get; protected set; }

        public virtual Task SetupAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        public virtual Task TearDownAsync()
        {
            return Task.CompletedTask;
        }

        protected virtual Task BeforeTestAsync(TestDescription testDescription, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Description of the test being run (null outside a test).
        /// </summary>
        public TestDescription GetTestDescription()
        {
            return m_currentTestDescription;
        }

        /// <summary>
        /// Name given by the suite's TestSuiteDescription (the class name if it has none).
        /// </summary>
        public string GetTestSuiteNameAttribute()
        {
            var attribute = GetType().GetCustomAttribute<TestSuiteDescriptionAttribute>(true);
            return string.IsNullOrEmpty(attribute?.Name) ? GetType().Name : attribute.Name;
        }

        /// <summary>
        /// True when the result ends the test: it failed or was aborted.
        /// </summary>
        public bool MustBeInterrupted(AbsTestResult result)
        {
            return result != null && (result.Status == ResultStatus.Failed || result.Status == ResultStatus.Aborted);
        }

        protected void Log(string message, int indent = 0)
        {
            WriteLog(message, indent);
        }

        protected void LogAppend(string message, int indent = 0)
        {
            WriteLog(message, indent);
        }

        protected void LogFailure(string message, int indent = 0)
        {
            WriteLog("FAILURE: " + message, indent);
        }

        protected void LogInfo(string message, int indent = 0)
        {
            WriteLog("INFO: " + message, indent);
        }

        protected void LogNotSupported(string message, int indent = 0)
        {
            WriteLog("NOT SUPPORTED: " + message, indent);
        }

        protected void LogSuccess(string message, int indent = 0)
        {
            WriteLog("SUCCESS: " + message, indent);
        }

        protected void LogWarning(string message, int indent = 0)
        {
            WriteLog("WARNING: " + message, indent);
        }

        /// <summary>
        /// Driver traces of the current test.
        /// </summary>
        protected void LogTelnetTrace(string trace)
        {
            if (string.IsNullOrWhiteSpace(trace))
            {
                return;
            }

            WriteLog("Driver traces:", 0);
            WriteLog(trace.TrimEnd('\r', '\n'), TRACE_INDENT_LEVEL1);
        }

        protected void OnTestEvent(object sender, TestEventInfo info)
        {
            WriteLog($"[{info.Type}] {info.Message}", 0);
        }

        protected void OnTestSuiteEvent(object sender, TestSuiteEventInfo info)
        {
            WriteLog($"[{info.Type}] {info.Message}", 0);
        }

        /// <summary>
        /// No capture tool here: completes at once and records nothing.
        /// </summary>
        protected virtual Task StartNetworkCaptureAsync(string captureFilter, string captureName, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        /// <summary>
        /// No capture tool here: completes at once and records nothing.
        /// </summary>
        protected virtual Task StopNetworkCaptureAsync(CancellationToken cancellationToken, string captureName)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        internal void WriteLog(string message, int indent)
        {
            var prefix = new string('\t', Math.Max(0, indent));
            var lines = (message ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            lock (m_logLock)
            {
                foreach (var line in lines)
                {
                    m_log.Append(prefix).AppendLine(line);
                }
            }
        }

        /// <summary>
        /// Returns what was logged since the last call and starts a new log.
        /// </summary>
        internal string TakeLog()
        {
            lock (m_logLock)
            {
                var text = m_log.ToString();
                m_log = new StringBuilder();
                return text;
            }
        }

        internal void SetCurrentTest(TestDescription description)
        {
            m_currentTestDescription = description;
        }

        internal Task RunBeforeTestAsync(TestDescription description, CancellationToken cancellationToken)
        {
            return BeforeTestAsync(description, cancellationToken);
        }
    }

    /// <summary>
    /// Thrown by a test to end it with a given status.
    /// </summary>
    public class TestCaseException : Exception
    {
        public TestCaseException(ResultStatus status, string message, int errorCode = 0) : base(message)
        {
            Status = status;
            ErrorCode = errorCode;
        }

        public ResultStatus Status { get; }

        public int ErrorCode { get; }

        /// <summary>
        /// Sets the result's status from the exception (a TestCaseException's own status, Aborted on cancellation,
        /// Failed otherwise) and returns the message to log.
        /// </summary>
        public static string GetErrorMessage(Exception exception, AbsTestResult result)
        {
            exception = Unwrap(exception);
            ResultStatus status;
            string message;
            if (exception is TestCaseException testCaseException)
            {
                status = testCaseException.Status;
                message = testCaseException.Message
                    + (testCaseException.ErrorCode != 0 ? $" (error code {testCaseException.ErrorCode})" : string.Empty);
            }
            else if (exception is OperationCanceledException)
            {
                status = ResultStatus.Aborted;
                message = "The test was cancelled.";
            }
            else
            {
                status = ResultStatus.Failed;
                message = $"{exception.GetType().Name}: {exception.Message}";
            }

            if (result != null)
            {
                result.Status = status;
            }

            return StatusText.Label(status) + ": " + message;
        }

        internal static Exception Unwrap(Exception exception)
        {
            while (true)
            {
                if (exception is TargetInvocationException && exception.InnerException != null)
                {
                    exception = exception.InnerException;
                }
                else if (exception is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
                {
                    exception = aggregate.InnerExceptions[0];
                }
                else
                {
                    return exception;
                }
            }
        }

        /// <summary>
        /// Sets the result's status from the exception and appends the message to the test's details.
        /// </summary>
        public static void GenericHandler(Exception exception, TestResult result, StringBuilder details)
        {
            var message = GetErrorMessage(exception, result);
            details?.AppendLine(message);
        }

        /// <summary>
        /// Sets the result's status from the exception and logs the message in the suite's log.
        /// </summary>
        public static void GenericHandler(CameraTestSuite suite, Exception exception, AbsTestResult result)
        {
            var message = GetErrorMessage(exception, result);
            suite?.WriteLog(message, 0);
        }
    }
}
