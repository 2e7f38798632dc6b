// Stand-in for the CCR runtime (Microsoft.Ccr.Core): a thread pool (Dispatcher), a task queue over it (DispatcherQueue) and iterator tasks (ITask).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.Ccr.Core
{
    /// <summary>
    /// A unit of work. <see cref="Execute"/> does the work and may return an iterator of further tasks:
    /// each yielded task runs to its end before the iterator resumes.
    /// </summary>
    public interface ITask
    {
        IEnumerator<ITask> Execute();
    }

    /// <summary>
    /// A pool of worker threads.
    /// </summary>
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> m_work = new BlockingCollection<Action>();

        /// <param name="threadCount">Number of threads; 0 means one per core.</param>
        /// <param name="priority">Priority of the threads.</param>
        /// <param name="useBackgroundThreads">True for background threads (they don't keep the process alive).</param>
        /// <param name="threadPoolName">Name given to the threads.</param>
        public Dispatcher(int threadCount, ThreadPriority priority, bool useBackgroundThreads, string threadPoolName)
        {
            Name = threadPoolName;
            var count = threadCount > 0 ? threadCount : Environment.ProcessorCount;
            for (var i = 0; i < count; i++)
            {
                var thread = new Thread(Work)
                {
                    IsBackground = useBackgroundThreads,
                    Priority = priority,
                    Name = threadPoolName + " #" + i
                };
                thread.Start();
            }
        }

        public string Name { get; }

        internal void Post(Action work)
        {
            m_work.Add(work);
        }

        private void Work()
        {
            foreach (var work in m_work.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"{Thread.CurrentThread.Name}: unhandled task exception: {ex}");
                }
            }
        }
    }

    /// <summary>
    /// A named queue of tasks run by a dispatcher's threads.
    /// </summary>
    public class DispatcherQueue
    {
        public DispatcherQueue(string name, Dispatcher dispatcher)
        {
            Name = name;
            Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        public string Name { get; }

        public Dispatcher Dispatcher { get; }

        /// <summary>
        /// Queues the task; it runs (with the tasks its iterator yields) on a dispatcher thread.
        /// </summary>
        public bool Enqueue(ITask task)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            Dispatcher.Post(() => Run(task));
            return true;
        }

        /// <summary>
        /// Runs a task to its end on the calling thread, each yielded task before resuming the iterator.
        /// </summary>
        internal static void Run(ITask task)
        {
            var iterator = task.Execute();
            if (iterator == null)
            {
                return;
            }

            using (iterator)
            {
                while (iterator.MoveNext())
                {
                    if (iterator.Current != null)
                    {
                        Run(iterator.Current);
                    }
                }
            }
        }
    }
}
