/*
 * Gives one device at a time exclusive use of one step type, with later devices queued in arrival
 * order. SequenceCtrlMgr is a process-wide singleton that creates one SequenceCtrl per
 * SequenceType the first time it is asked for. A device calls wait_permission, which returns at
 * once if the step is free and otherwise blocks until release_permission hands the step over. The
 * holder then calls release_permission, which passes the step to the first queued device or marks
 * it free. Changes to allow_dev and the queue are made under allow_dev_lock, and one shared
 * auto-reset event wakes the waiters.
 */
using Belrelin.GUI;
using Belrelin.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Belrelin.GUI
{
    public class SequenceCtrlMgr
    {
        readonly object ctrls_lock = new object();
        /// <summary>
        /// Creates the controller for id on first use, so every caller asking for the same
        /// SequenceType shares one queue; the second ContainsKey inside the lock stops two threads
        /// from both adding it.
        /// </summary>
        public SequenceCtrl this[SequenceType id]
        {
            get
            {
                if (!ctrls.ContainsKey(id))
                {
                    lock (ctrls_lock)
                    {
                        if (!ctrls.ContainsKey(id))
                        {
                            ctrls.Add(id, new SequenceCtrl(id));
                        }
                    }
                }
                return ctrls[id];
            }
        }
        Dictionary<SequenceType, SequenceCtrl> ctrls = new Dictionary<SequenceType, SequenceCtrl>();

        private SequenceCtrlMgr() { }

        static readonly object inst_lock = new object();
        static SequenceCtrlMgr g_instance = null;
        public static SequenceCtrlMgr Inst
        {
            get
            {
                if (g_instance == null)
                {
                    lock (inst_lock)
                    {
                        if (g_instance == null)
                        {
                            g_instance = new SequenceCtrlMgr();
                        }
                    }
                }

                return g_instance;
            }
        }
    }

    public class SequenceCtrl
    {
        // seems 2000 (2 secs) is too short for update firmware
        const int TIMEOUT = 100 * 1000;

        /// <summary>
        /// Sentinel for "no holder"; device ids passed in must differ from -1, or a real holder
        /// would look like a free step.
        /// </summary>
        const int NO_ALLOW_DEV = -1;
        public SequenceType stype;

        /// <summary>
        /// FIFO queue of waiting devices; wait_permission adds an id at most once, and
        /// release_permission takes the id at the front.
        /// </summary>
        List<int> wait_dev_list = new List<int>();
        int allow_dev = NO_ALLOW_DEV;
        object allow_dev_lock = new object();
        const int WAIT_HANDLE_RESET_INTERVAL = 100;

        public SequenceCtrl(SequenceType stype)
        {
            this.stype = stype;
        }

        public int CurrentDev
        {
            get
            {
                lock (allow_dev_lock)
                {
                    return allow_dev;
                }
            }
        }

        /// <summary>
        /// Auto-reset, so each Set wakes at most one waiter, and which waiter wakes is not tied to
        /// queue order; that is why wait_permission checks the holder after waking.
        /// </summary>
        EventWaitHandle wait_handle = new EventWaitHandle(false, EventResetMode.AutoReset);

        public void Reset()
        {
            wait_dev_list.Clear();
        }

        Action<int, int> on_change_allow_dev_callback = null;

        public void set_on_change_allow_dev_callback(Action<int, int> callback)
        {
            on_change_allow_dev_callback = callback;
        }

        /// <summary>
        /// Both callers hold allow_dev_lock. For example, prev 3, next 5 and list "7,9" log that
        /// device 3 released and 5 may use the step with [7,9] waited, set allow_dev to 5, then
        /// call the callback with (3, 5) while still under the lock.
        /// </summary>
        void change_allow_dev(int next_id, string waited_list_log="")
        {
            int prev_id = allow_dev;


            // Freeing a step that is already free does nothing: no log and no callback.
            if (prev_id == NO_ALLOW_DEV && next_id == NO_ALLOW_DEV)
                return;

            if (prev_id != NO_ALLOW_DEV)
                MPLoggerService.LOG(prev_id).Info("Release " + stype.ToString());
            if (next_id != NO_ALLOW_DEV)
                MPLoggerService.LOG(next_id).Info("Allow using " + stype.ToString());

            if (next_id != NO_ALLOW_DEV && prev_id != NO_ALLOW_DEV)
            {
                string waited_log = "";
                if (waited_list_log != "")
                    waited_log = ", [" + waited_list_log + "] waited.";
                MPLoggerService.Main.Info(String.Format("Device {0} ", prev_id) +
                    String.Format("released, allow {0} using ", next_id) + stype.ToString() + waited_log);
            }
            else if (prev_id == NO_ALLOW_DEV)
                MPLoggerService.Main.Info("No other devices, " +
                    String.Format("allow {0} using {1}", next_id, stype.ToString()));

            else
                MPLoggerService.Main.Info(String.Format("Device {0} ", prev_id) +
                    "released, no next one waiting " + stype.ToString());

            allow_dev = next_id;


            if (on_change_allow_dev_callback != null)
                on_change_allow_dev_callback(prev_id, next_id);
        }

        /// <summary>
        /// Returns true once DevId holds the step, and false on a timeout during which it never
        /// became holder; the default timeout is 100,000 ms.
        /// </summary>
        public bool wait_permission(int DevId, int timeout_ms = TIMEOUT)
        {
            lock (allow_dev_lock)
            {
                if (allow_dev == NO_ALLOW_DEV)
                {
                    change_allow_dev(DevId);
                    return true;
                }

                if (!wait_dev_list.Contains(DevId))
                {
                    MPLoggerService.Main.Info(String.Format("{0} join to wait ", DevId) +
                    stype.ToString());
                    MPLoggerService.LOG(DevId).Info(String.Format("Start to wait {0}", stype.ToString()));
                    wait_dev_list.Add(DevId);
                }
            }

            bool check_result = true;
            do
            {
                if (!wait_handle.WaitOne(timeout_ms))
                {
                    MPLoggerService.LOG(DevId).Info(String.Format("Wait {0} ready timeout.", stype.ToString()));
                    // The release may have landed between the timeout and this lock. If DevId is
                    // now the holder, it keeps the step, and WaitOne(0) consumes the pending
                    // signal so that signal does not wake another waiter.
                    lock (allow_dev_lock)
                    {
                        wait_dev_list.Remove(DevId);
                        if (allow_dev == DevId)
                        {
                            wait_handle.WaitOne(0);
                            return true;
                        }
                    }
                    return false;
                }

                check_result = true;
                lock (allow_dev_lock)
                {
                    check_result = (allow_dev == DevId);
                }
                // Woken for another device, so the signal is passed back on, and the sleep keeps
                // this thread from taking it again at once.
                if (!check_result)
                {
                    MPLoggerService.LOG(DevId).Info(string.Format("Ask {0} permission, but can't allowed.", stype.ToString()));
                    wait_handle.Set();
                    Thread.Sleep(WAIT_HANDLE_RESET_INTERVAL);
                }
            } while (!check_result);
            return true;
        }

        /// <summary>
        /// For example, a queue [5,7,9] makes 5 the holder, leaves [7,9] and signals one waiter; an
        /// empty queue frees the step.
        /// </summary>
        public void release_permission()
        {
            lock (allow_dev_lock)
            {
                if (wait_dev_list.Count != 0)
                {
                    var allow_dev = wait_dev_list.First();
                    wait_dev_list.RemoveAt(0);
                    change_allow_dev(allow_dev, String.Join(",", wait_dev_list));
                    wait_handle.Set();
                }
                else
                {
                    change_allow_dev(NO_ALLOW_DEV);
                }
            }
        }
    }

}
