/*
 * Runs queued tasks one at a time, first in first out, on a single background thread that the
 * constructor starts. EnqueueTask adds a task under a lock and signals an auto-reset event. The
 * worker loop waits on that event only when the queue is empty, then dequeues a task, raises
 * OnTaskStarted, runs Execute and raises OnTaskFinished, all on the worker thread. Cancellation
 * either drains the queue or signals the running task; OnTaskCanceled is raised on the caller's
 * thread.
 */
using System;
using System.Collections.Generic;

namespace Priteren.Common
{
    public class CBackGroundWorker : IDisposable
    {
        /// <summary>
        /// The worker itself only assigns Waiting, on enqueue, and Canceled, on cancel; the other
        /// states are never set by this class.
        /// </summary>
        public enum TaskState
        {
            Waiting,
            Running,
            Paused,
            Finished,
            Canceled,
            Error
        }

        public interface IBackGroundTask
        {
            TaskState State { get; set; }
            void Execute();
            void Cancel();
        }

        /// <summary>
        /// Shared between callers and the worker thread; every Enqueue and Dequeue happens inside
        /// lock(m_tasks).
        /// </summary>
        private Queue<IBackGroundTask>
            m_tasks = new Queue<IBackGroundTask>();

        /// <summary>
        /// Auto-reset, so several enqueues made before the worker waits collapse into one signal.
        /// No task is missed, because the loop checks the count before waiting again.
        /// </summary>
        private System.Threading.EventWaitHandle
            m_eventWaitHandle = new System.Threading.AutoResetEvent(false);

        private System.Threading.Thread m_workThread;
        private IBackGroundTask m_currentTask;

        public event EventHandler OnTaskStarted;
        public event EventHandler OnTaskFinished;
        public event EventHandler OnTaskCanceled;

        public IBackGroundTask CurrentTask
        {
            get
            {
                return m_currentTask;
            }
        }

        public class CBackGroundWorkerArgs : EventArgs
        {
            private IBackGroundTask m_task;

            public IBackGroundTask Task
            {
                get
                {
                    return m_task;
                }
            }

            public CBackGroundWorkerArgs(IBackGroundTask task)
            {
                m_task = task;
            }
        }


        public CBackGroundWorker()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clears the event and starts the thread that runs Process. IsBackground stops that thread
        /// from keeping the process alive at exit.
        /// </summary>
        public void InitializeComponent()
        {
            m_eventWaitHandle.Reset();
            m_workThread = new System.Threading.Thread(Process);
            m_workThread.IsBackground = true;
            m_workThread.Start();
        }

        /// <summary>
        /// Cancels everything still queued before aborting the thread, so waiting tasks get Cancel
        /// and the Canceled state. A task that is already executing is not cancelled here.
        /// </summary>
        public void Dispose()
        {
            try
            {
                CancelAll();
                m_workThread.Abort();
                m_workThread = null;
            }
            catch (Exception )
            {
            }
        }

        public void EnqueueTask(IBackGroundTask task)
        {
            lock (m_tasks)
            {
                task.State = TaskState.Waiting;
                m_tasks.Enqueue(task);
            }
            m_eventWaitHandle.Set();
        }

        /// <summary>
        /// Removes each queued task, calls its Cancel and sets it to Canceled. The task currently
        /// executing, if any, is left alone.
        /// </summary>
        public void CancelAll()
        {
            lock (m_tasks)
            {
                while (m_tasks.Count > 0)
                {
                    IBackGroundTask task = m_tasks.Dequeue();
                    task.Cancel();
                    task.State = TaskState.Canceled;
                }
            }
        }

        /// <summary>
        /// Returns false when no task is executing. The state is set before Cancel is called, and
        /// OnTaskCanceled receives null arguments rather than a CBackGroundWorkerArgs.
        /// </summary>
        public bool CancelCurrentTask()
        {
            bool retorno = true;
            if (CurrentTask != null)
            {
                CurrentTask.State = CBackGroundWorker.TaskState.Canceled;
                CurrentTask.Cancel();
                if (OnTaskCanceled != null)
                {
                    OnTaskCanceled(this, null);
                }
            }
            else
            {
                retorno = false;
            }
            return retorno;
        }

        private void Process()
        {
            while (true)
            {
                try
                {
                    // This unlocked count check only decides whether to sleep. The second check,
                    // inside the lock, is the one that guards Dequeue.
                    if (m_tasks.Count == 0)
                    {
                        m_eventWaitHandle.WaitOne();
                    }

                    if (m_tasks.Count > 0)
                    {
                        lock (m_tasks)
                        {
                            if (m_tasks.Count > 0)
                            {
                                m_currentTask = m_tasks.Dequeue();
                            }
                            else
                            {
                                m_currentTask = null;
                            }
                        }

                        if (m_currentTask != null)
                        {
                            if (OnTaskStarted != null)
                            {
                                OnTaskStarted(this, new CBackGroundWorkerArgs(m_currentTask));
                            }
                            // Execute runs synchronously, so the next task starts only after it
                            // returns. An exception skips OnTaskFinished and is swallowed by the
                            // outer catch, and the loop keeps running.
                            m_currentTask.Execute();
                            if (OnTaskFinished != null)
                            {
                                OnTaskFinished(this, new CBackGroundWorkerArgs(m_currentTask));
                            }

                            m_currentTask = null;
                        }
                    }
                }
                catch (Exception )
                {
                }
            }
        }
    }
}
