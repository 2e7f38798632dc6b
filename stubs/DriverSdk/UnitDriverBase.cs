// Stand-in for the driver base helpers (namespace UnitDriverBase): ResponseMsg, SafeIterativeTask and CcrHelpers.CcrSyncTask.
using System;
using System.Collections.Generic;
using System.Threading;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Microsoft.Ccr.Core;

namespace UnitDriverBase
{
    /// <summary>
    /// Carries a driver call's answer back to the caller: the unit, the answer's parameters and a failure, if any.
    /// </summary>
    public class ResponseMsg
    {
        public ResponseMsg()
        {
            ResponseParams = new ResponseParams();
        }

        public Guid UnitGuid { get; set; }

        /// <summary>
        /// The answer; the caller may put the expected subtype (OnCommand, OnSetConfigParams, ...) before the call.
        /// </summary>
        public ResponseParams ResponseParams { get; set; }

        public Exception Exception { get; set; }

        /// <summary>
        /// True when the call raised nothing and its status is Ok.
        /// </summary>
        public bool IsOk()
        {
            return Exception == null && ResponseParams != null && ResponseParams.StatusCode == StatusCode.Ok;
        }

        /// <summary>
        /// Clears the failure so the message can be reused (the answer's type and values stay).
        /// </summary>
        public void ResetToOkStatus()
        {
            Exception = null;
            if (ResponseParams == null)
            {
                ResponseParams = new ResponseParams();
            }

            ResponseParams.StatusCode = StatusCode.Ok;
            ResponseParams.StatusDetails = string.Empty;
        }
    }

    /// <summary>
    /// A task over an iterator made by a function (typically a driver call). Exceptions thrown while making or
    /// walking the iterator end the task and are kept in <see cref="Exception"/> instead of reaching the dispatcher.
    /// </summary>
    public class SafeIterativeTask : ITask
    {
        private readonly Func<IEnumerator<ITask>> m_handler;

        public SafeIterativeTask(Func<IEnumerator<ITask>> handler)
        {
            m_handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        /// <summary>
        /// The exception that ended the task, or null.
        /// </summary>
        public Exception Exception { get; private set; }

        public IEnumerator<ITask> Execute()
        {
            IEnumerator<ITask> inner;
            try
            {
                inner = m_handler();
            }
            catch (Exception ex)
            {
                Exception = ex;
                yield break;
            }

            if (inner == null)
            {
                yield break;
            }

            using (inner)
            {
                while (true)
                {
                    ITask current;
                    try
                    {
                        if (!inner.MoveNext())
                        {
                            break;
                        }

                        current = inner.Current;
                    }
                    catch (Exception ex)
                    {
                        Exception = ex;
                        break;
                    }

                    yield return current;
                }
            }
        }
    }

    /// <summary>
    /// Runs CCR tasks synchronously.
    /// </summary>
    public static class CcrHelpers
    {
        /// <summary>
        /// Runs the task on the queue's dispatcher and waits for its end without timeout.
        /// </summary>
        public static bool CcrSyncTask(DispatcherQueue dispatcherQueue, ITask task)
        {
            return CcrSyncTask(dispatcherQueue, task, CancellationToken.None, Timeout.Infinite);
        }

        /// <summary>
        /// Runs the task on the queue's dispatcher and waits at most <paramref name="timeoutMs"/> (0 or less: no limit).
        /// </summary>
        public static bool CcrSyncTask(DispatcherQueue dispatcherQueue, ITask task, int timeoutMs)
        {
            return CcrSyncTask(dispatcherQueue, task, CancellationToken.None, timeoutMs);
        }

        /// <summary>
        /// Runs the task on the queue's dispatcher and waits for its end, at most <paramref name="timeoutMs"/>
        /// (0 or less: no limit) and until <paramref name="cancellationToken"/> is cancelled.
        /// </summary>
        /// <returns>True when the task ran to its end in time without an exception.</returns>
        public static bool CcrSyncTask(DispatcherQueue dispatcherQueue, ITask task, CancellationToken cancellationToken, int timeoutMs)
        {
            if (dispatcherQueue == null)
            {
                throw new ArgumentNullException(nameof(dispatcherQueue));
            }

            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            var waiter = new WaitingTask(task);
            dispatcherQueue.Enqueue(waiter);

            var timeout = timeoutMs > 0 ? timeoutMs : Timeout.Infinite;
            var signaled = WaitHandle.WaitAny(new[] { waiter.Done.WaitHandle, cancellationToken.WaitHandle }, timeout);
            if (signaled != 0 || !waiter.Done.IsSet)
            {
                return false;
            }

            var safeTask = task as SafeIterativeTask;
            return waiter.Fault == null && (safeTask == null || safeTask.Exception == null);
        }

        /// <summary>
        /// Runs a task and signals its end.
        /// </summary>
        private sealed class WaitingTask : ITask
        {
            private readonly ITask m_task;

            public WaitingTask(ITask task)
            {
                m_task = task;
            }

            public ManualResetEventSlim Done { get; } = new ManualResetEventSlim(false);

            public Exception Fault { get; private set; }

            public IEnumerator<ITask> Execute()
            {
                try
                {
                    DispatcherQueue.Run(m_task);
                }
                catch (Exception ex)
                {
                    Fault = ex;
                }
                finally
                {
                    Done.Set();
                }

                return null;
            }
        }
    }
}
