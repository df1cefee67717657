using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.uiutil.api
{
    public delegate void TaskProc(TaskState state, object[] args);

    /// <summary>
    /// The state a running task can read: whether it was interrupted.
    /// </summary>
    public class TaskState
    {
        public bool IsInterupted { get; internal set; }
    }

    public class TaskInterruptedException : Exception
    {
    }

    /// <summary>
    /// A piece of work for the program's UI thread.
    /// </summary>
    public class Task
    {
        private readonly TaskProc _proc;

        public Task(TaskProc proc)
        {
            _proc = proc;
        }

        internal void Run(string name)
        {
            try
            {
                _proc(new TaskState(), new object[0]);
            }
            catch (Exception e)
            {
                Log.LogException(e, "UI task failed: ", name);
            }
        }
    }

    public static class UI
    {
        public static readonly UiThread Thread = new UiThread();
    }

    /// <summary>
    /// The program's UI thread: runs the queued tasks one after the other, in order, each after
    /// its delay.
    /// </summary>
    public class UiThread
    {
        private readonly BlockingCollection<KeyValuePair<Task, string>> _queue = new BlockingCollection<KeyValuePair<Task, string>>();
        private readonly Dictionary<string, LateWorker> _lateWorkers = new Dictionary<string, LateWorker>();

        internal UiThread()
        {
            var thread = new System.Threading.Thread(() =>
            {
                foreach (var item in _queue.GetConsumingEnumerable())
                {
                    item.Key.Run(item.Value);
                }
            });
            thread.IsBackground = true;
            thread.Name = "UI";
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
        }

        public void BeginRun(TaskProc proc, int delay = 0, string name = null)
        {
            BeginRun(new Task(proc), delay, name);
        }

        public void BeginRun(Task task, int delay = 0, string name = null)
        {
            if (delay <= 0)
            {
                _queue.Add(new KeyValuePair<Task, string>(task, name));
                return;
            }

            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer(_ =>
            {
                timer.Dispose();
                _queue.Add(new KeyValuePair<Task, string>(task, name));
            });
            timer.Change(delay, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// The worker of this name, which runs a task a given time after it was last asked for.
        /// </summary>
        public LateWorker GetLateWorker(string name, int delay)
        {
            lock (_lateWorkers)
            {
                LateWorker worker;
                if (!_lateWorkers.TryGetValue(name, out worker))
                {
                    _lateWorkers[name] = worker = new LateWorker(this, delay);
                }
                return worker;
            }
        }
    }

    /// <summary>
    /// Runs each task on the UI thread once its delay has passed; a task asked for again under the
    /// same key before then replaces the waiting one, so it runs once.
    /// </summary>
    public class LateWorker
    {
        private readonly UiThread _thread;
        private readonly int _delay;
        private readonly Dictionary<string, Task> _pending = new Dictionary<string, Task>();

        internal LateWorker(UiThread thread, int delay)
        {
            _thread = thread;
            _delay = delay;
        }

        public void DoLater(Task task, string key)
        {
            lock (_pending)
            {
                bool waiting = _pending.ContainsKey(key);
                _pending[key] = task;
                if (waiting)
                {
                    return;
                }
            }

            _thread.BeginRun((state, args) =>
            {
                Task latest;
                lock (_pending)
                {
                    latest = _pending[key];
                    _pending.Remove(key);
                }
                latest.Run(key);
            }, _delay, key);
        }
    }
}
