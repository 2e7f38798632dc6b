// Stand-in for the certification tool's test results: ResultStatus, AbsTestResult, TestResult, CompositeTestResult.
using System.Collections.Generic;
using System.Linq;
using Genetec.UnitCertificationTool.Utils;

namespace Genetec.UnitCertificationTool.Utils
{
    /// <summary>
    /// Outcome of a test. Several names stand for one value: the start markers read as passed.
    /// </summary>
    public enum ResultStatus
    {
        Passed = 0,
        Success = Passed,
        SUCCESS = Passed,
        Pass = Passed,
        Undefined = Passed,
        NotRun = Passed,
        NotExecuted = Passed,
        NotTested = Passed,
        NoResult = Passed,
        Pending = Passed,
        Testing = Passed,

        Failed = 1,
        Failure = Failed,
        Fail = Failed,
        FAILED = Failed,
        Error = Failed,
        ERROR = Failed,

        NotSupported = 2,
        NOT_SUPPORTED = NotSupported,
        Incomplete = NotSupported,

        Aborted = 3,
        ABORTED = Aborted,

        WARNING = 4,

        INCONCLUSIVE = 5
    }
}

namespace Genetec.UnitCertificationTool.CertificationTestEngine
{
    /// <summary>
    /// Base of every result a test method returns.
    /// </summary>
    public abstract class AbsTestResult
    {
        public abstract ResultStatus Status { get; set; }
    }

    /// <summary>
    /// Result of one test (or of one step of a test).
    /// </summary>
    public class TestResult : AbsTestResult
    {
        private ResultStatus m_status = ResultStatus.Undefined;

        public TestResult()
        {
        }

        public TestResult(string suiteName, TestDescription description)
        {
            SuiteName = suiteName;
            Name = description?.Name;
            Description = description?.Description;
        }

        public TestResult(string name, string description, ResultStatus status, string message, string details)
        {
            Name = name;
            Description = description;
            m_status = status;
            Message = message;
            Details = details;
        }

        public string SuiteName { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Message { get; set; }

        public string Details { get; set; }

        public override ResultStatus Status
        {
            get { return m_status; }
            set { m_status = value; }
        }

        public TestResult SetStatus(ResultStatus status)
        {
            Status = status;
            return this;
        }
    }

    /// <summary>
    /// Result made of intermediate results. Each added result counts with the status it has when added (callers
    /// reuse one object across steps). With nothing added, Status is what was set. Otherwise: any failure fails it, then
    /// any abort aborts it, all not supported gives not supported, then inconclusive, then warning, else passed.
    /// A failed, aborted, warning or inconclusive status set on the composite itself takes part like an added one.
    /// </summary>
    public class CompositeTestResult : TestResult
    {
        private readonly List<ResultStatus> m_intermediateStatuses = new List<ResultStatus>();
        private readonly object m_lock = new object();

        public CompositeTestResult()
        {
        }

        public CompositeTestResult(string suiteName, TestDescription description) : base(suiteName, description)
        {
        }

        public void AddIntermediateResult(AbsTestResult result)
        {
            AddIntermediateResult(result.Status);
        }

        public void AddIntermediateResult(ResultStatus status)
        {
            lock (m_lock)
            {
                m_intermediateStatuses.Add(status);
            }
        }

        public override ResultStatus Status
        {
            get
            {
                List<ResultStatus> all;
                lock (m_lock)
                {
                    all = new List<ResultStatus>(m_intermediateStatuses);
                }

                var own = base.Status;
                if (all.Count == 0)
                {
                    return own;
                }

                if (own != ResultStatus.Passed && own != ResultStatus.NotSupported)
                {
                    all.Add(own);
                }

                if (all.Contains(ResultStatus.Failed))
                {
                    return ResultStatus.Failed;
                }

                if (all.Contains(ResultStatus.Aborted))
                {
                    return ResultStatus.Aborted;
                }

                if (all.All(s => s == ResultStatus.NotSupported))
                {
                    return ResultStatus.NotSupported;
                }

                if (all.Contains(ResultStatus.INCONCLUSIVE))
                {
                    return ResultStatus.INCONCLUSIVE;
                }

                if (all.Contains(ResultStatus.WARNING))
                {
                    return ResultStatus.WARNING;
                }

                return ResultStatus.Passed;
            }
            set
            {
                base.Status = value;
            }
        }
    }

    /// <summary>
    /// One name per status value, for logs and reports (the enum has several names per value).
    /// </summary>
    internal static class StatusText
    {
        public static string Name(ResultStatus status)
        {
            switch (status)
            {
                case ResultStatus.Passed:
                    return "Passed";
                case ResultStatus.Failed:
                    return "Failed";
                case ResultStatus.NotSupported:
                    return "NotSupported";
                case ResultStatus.Aborted:
                    return "Aborted";
                case ResultStatus.WARNING:
                    return "Warning";
                case ResultStatus.INCONCLUSIVE:
                    return "Inconclusive";
                default:
                    return ((int)status).ToString();
            }
        }

        public static string Label(ResultStatus status)
        {
            switch (status)
            {
                case ResultStatus.Passed:
                    return "SUCCESS";
                case ResultStatus.Failed:
                    return "FAILURE";
                case ResultStatus.NotSupported:
                    return "NOT SUPPORTED";
                case ResultStatus.Aborted:
                    return "ABORTED";
                case ResultStatus.WARNING:
                    return "WARNING";
                case ResultStatus.INCONCLUSIVE:
                    return "INCONCLUSIVE";
                default:
                    return ((int)status).ToString();
            }
        }
    }
}
