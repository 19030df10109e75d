/*
 * Runs a current test over the factory's devices through one shared instance. Start marks each
 * device not ready (on a retry, only the failed ones) and starts a thread that waits until every
 * device has reported through add_wait_device, then chooses between measuring the combined current
 * or each device alone. wait blocks the caller until that thread finishes or times out.
 * wait_measure_current_start runs the measurement on a second thread, which opens the meter,
 * measures and closes it. Results are read with get_all_device_current and get_runtime_current,
 * and Stop aborts both threads.
 */
using Belrelin.Common;
using Belrelin.Lib;
using Belrelin.MpToolAssistant;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Belrelin.GUI
{
    public class MPCurrentTestControl
    {
        /// <summary>
        /// Per-device report state; not_ready means the device has not reported yet, and any other
        /// value counts as reported.
        /// </summary>
        public enum devices_status
        {
            not_ready = 0,
            ready,
            pass,
            fail,
        }

        /// <summary>
        /// Created on first access to Inst and reused by every later caller.
        /// </summary>
        private static MPCurrentTestControl g_instance;
        /// <summary>
        /// Combined reading in mA, as scaled by measure_device_current; it is compared against
        /// tolerance_upper_all.
        /// </summary>
        private float all_device_current = 0x00;
        private int device_count = 0x00;
        private bool enable_hw_reset = true;
        /// <summary>
        /// Status of each device id in this run; it is locked when written from reporting threads
        /// and when read by the waiting thread.
        /// </summary>
        private Dictionary<UInt16, devices_status> waiting_devices = new Dictionary<UInt16, devices_status>();
        /// <summary>
        /// Ids of the devices that failed in the previous run; they are filled only by Start in
        /// retry mode, and a device is removed if it fails again.
        /// </summary>
        private List<UInt16> retry_device = new List<UInt16>();
        /// <summary>
        /// Milliseconds slept before each meter read; the same value is passed to get_current.
        /// </summary>
        public int interval = 0x00;
        /// <summary>
        /// Milliseconds measure_device_current keeps reading before it gives up and returns its
        /// last reading.
        /// </summary>
        public int timeout = 0x00;
        public int delay_after_vm = 0x00;
        public float meter_resolution = 0x00;
        public float meter_range = 0x00;
        public string meter_interface = "";
        /// <summary>
        /// Limits in mA, compared with the scaled readings: one for the combined current, one for a
        /// single device.
        /// </summary>
        public float tolerance_upper_all = 0x00;
        public float tolerance_upper_each = 0x00;
        public bool is_all_device_in = false;
        public bool start_current_test = false;
        public bool measure_range_is_all_device = true;
        public bool is_wait_device_in_timeout = false;
        public bool is_measure_current_done = false;
        public bool is_measure_all_current = false;
        public bool is_retry_fail_device = false;
        public bool is_measure_induvial_current = false;
        /// <summary>
        /// Last measured current in mA per device id; zero until that device has been measured.
        /// </summary>
        private Dictionary<UInt16, float> devices_current = new Dictionary<UInt16, float>();
        private Thread thread = null;
        private Thread thread_current = null;
        private MPStOthers st_others = null;
        /// <summary>
        /// Manual-reset event set by add_wait_device and reset by wait_all_device_in before it
        /// counts the reports.
        /// </summary>
        private EventWaitHandle EventWaitDeviceReady = new EventWaitHandle(false, EventResetMode.ManualReset);
        private MPCurrentTestControl() { }
        public static MPCurrentTestControl Inst
        {
            get
            {
                if (g_instance == null)
                {
                    g_instance = new MPCurrentTestControl();
                }
                return g_instance;
            }
        }

        /// <summary>
        /// Runs on the thread started by Start and loops once per wake-up until every device in
        /// waiting_devices has reported. After the last report it leaves exactly one measure flag
        /// set, which wait_measure_devices_current reads.
        /// </summary>
        public void wait_all_device_in()
        {
            do {
                // Each pass waits up to 100,000,000 ms (about 27.8 hours) for a new report; if
                // none arrives, it records the timeout so that wait returns.
                if (WaitHandle.WaitAny(new WaitHandle[] { EventWaitDeviceReady }, 100000000) == (int)(WaitHandle.WaitTimeout))
                {
                    MPLoggerService.LOG("main").Info("Wait device ready timeout");
                    is_all_device_in = false;
                    is_wait_device_in_timeout = true;
                    break;
                }

                // The event is reset before counting, so a report that arrives during the count
                // sets it again and causes another pass instead of being lost.
                EventWaitDeviceReady.Reset();

                int ready_count = 0x00;
                is_measure_induvial_current = false;
                is_measure_all_current = false;
                lock (waiting_devices)
                {
                foreach (KeyValuePair<UInt16, devices_status> wait_dev in waiting_devices)
                {
                    if (wait_dev.Value != devices_status.not_ready)
                    {
                        ready_count++;
                        /* Received ready or failed */
                        if (wait_dev.Value == devices_status.fail)
                        {
                            if (is_retry_fail_device)
                            {
                                retry_device.Remove(wait_dev.Key);
                            }
                            // One failed device makes the whole batch be measured device by
                            // device.
                            is_measure_induvial_current = true;
                        }
                    }
                }
                }

                // Example: with three devices, two ready and one still not_ready, the count is 2
                // of 3 and the loop waits again. Once the third reports ready, the count is 3 and
                // the mode is chosen.
                if (ready_count == waiting_devices.Count)
                {
                    /* Retry process always measures each device */
                    if (is_retry_fail_device)
                    {
                        is_measure_induvial_current = true;
                    }
                    else
                    {
                        /* Received all ready */
                        if (!is_measure_induvial_current)
                        {
                            if (measure_range_is_all_device)
                            {
                                is_measure_all_current = true;
                            }
                            else
                            {
                                is_measure_induvial_current = true;
                            }
                        }
                    }
                    MPLoggerService.LOG("main").Info("All device ready");
                    is_all_device_in = true;
                }
                else
                {
                    is_all_device_in = false;
                }
            } while (is_all_device_in == false);
        }

        /// <summary>
        /// Runs on the thread from wait_measure_current_start and requires wait_all_device_in to
        /// have set a measure flag first. If neither flag is set, it opens and closes the meter
        /// without measuring.
        /// </summary>
        public void wait_measure_devices_current()
        {
            is_measure_current_done = false;
            start_current_test = true;
            MpToolAssistantProcess.Inst.start_measure_current(meter_interface, meter_range, meter_resolution);

            if(is_measure_all_current)
            {
                measure_all_current();

                /* If total current is too high, measure each device instead */
                if (all_device_current > tolerance_upper_all)
                {
                    MPLoggerService.LOG("main").Error(String.Format("{0} too high, Measure the current of each device instead", all_device_current));
                    // The flags are switched before measuring each device so that
                    // measure_device_current checks against tolerance_upper_each.
                    is_measure_induvial_current = true;
                    is_measure_all_current = false;
                    measure_each_device_current();
                }
            }
            else if(is_measure_induvial_current)
            {
                measure_each_device_current();
            }
            MpToolAssistantProcess.Inst.stop_measure_current();
            start_current_test = false;
            is_measure_current_done = true;
        }

        /// <summary>
        /// Polls the meter every interval ms and scales each positive reading by 1000 to mA. It
        /// stops at the first reading below the limit for the current mode, or once timeout ms have
        /// passed. It returns the last positive reading, or zero if there was none. Example: with
        /// interval 100 and timeout 3000, about 30 reads happen before it gives up.
        /// </summary>
        public float measure_device_current()
        {
            float temp_current = 0x00;
            float total_current = 0x00;
            System.Diagnostics.Stopwatch Watch = new System.Diagnostics.Stopwatch();
            Watch.Start();
            while (true)
            {
                Thread.Sleep(interval);
                temp_current = MpToolAssistantProcess.Inst.get_current(interval);
                if (temp_current > 0.0f)
                {
                    total_current = temp_current * 1000.0f;
                    MPLoggerService.LOG("main").Info(String.Format("Current: {0} mA", total_current));
                    if (is_measure_all_current)
                    {
                        if (total_current < tolerance_upper_all)
                        {
                            break;
                        }
                    }
                    else if (is_measure_induvial_current)
                    {
                        if (total_current < tolerance_upper_each)
                        {
                            break;
                        }
                    }
                }
                // The time is checked after a read, so at least one read always happens. If
                // neither measure flag is set, only this check ends the loop.
                if (Watch.ElapsedMilliseconds > timeout)
                {
                    Watch.Stop();
                    break;
                }
            }
            return total_current;
        }

        public void measure_all_current()
        {
            MPLoggerService.LOG("main").Info("Measure all device current");
            all_device_current = measure_device_current();
        }

        /// <summary>
        /// In retry mode, only devices on the retry list qualify. Otherwise, only devices whose
        /// status is ready qualify, so failed ones are skipped. The dictionary indexer throws if
        /// dev_id was never registered by Start.
        /// </summary>
        public bool check_need_to_measure(ushort dev_id)
        {
            bool result = false;
            if (is_retry_fail_device)
            {
                int index = retry_device.FindIndex(delegate (ushort x) { return x == dev_id; });
                if(index >= 0)
                {
                    result = true;
                }
            }
            else
            {
                if (waiting_devices[dev_id] == devices_status.ready)
                {
                    result = true;
                }
            }

            return result;
        }

        public void set_device_status(ushort dev_id, devices_status status)
        {
            lock (waiting_devices)
            {
                waiting_devices[dev_id] = status;
            }
        }

        /// <summary>
        /// Every device is powered off first, so each one is measured with only that device drawing
        /// current. st_others must have been set by Start, because it is dereferenced here.
        /// </summary>
        public void measure_each_device_current()
        {
            MPItemCollection device;
            UInt16 dev_id;
            MPLoggerService.LOG("main").Info("Measure each device current");
            /* Power off all device before measure */
            MPLoggerService.LOG("main").Info("Power off all device");
            for (int devicefinder = 0x00; devicefinder < device_count; devicefinder++)
            {
                device = MPFactory.Inst.Devices[devicefinder];
                device.power_off_dut();
            }

            /* Power on and measure each device in turn */
            for (int devicefinder = 0x00; devicefinder < device_count; devicefinder++)
            {
                device = MPFactory.Inst.Devices[devicefinder];
                dev_id = device.DevId;
                if(check_need_to_measure(dev_id) == true)
                {
                    MPLoggerService.LOG("main").Info(String.Format("Measure devices {0} current",dev_id));
                    MPLoggerService.LOG("main").Info("Reset and set VBAT high");
                    // Resets and powers the device, with hardware reset as chosen in Start and the
                    // wake-up setting from st_others.
                    AtmMeasure.Atm_ResetAndPowerControl(dev_id, enable_hw_reset, st_others._swd_wakeup_setting);
                    if (delay_after_vm > 0)
                    {
                        MPLoggerService.LOG("main").Info(String.Format("Delay {0} ms", delay_after_vm));
                        Thread.Sleep(delay_after_vm);
                    }
                    devices_current[dev_id] = measure_device_current();
                    MPLoggerService.LOG("main").Info(String.Format("Power off device {0}", dev_id));
                    MPFactory.Inst.Devices[devicefinder].power_off_dut();
                }
            }
            // Only the devices that were measured are powered on again; the rest stay off from the
            // first loop.
            for (int devicefinder = 0x00; devicefinder < device_count; devicefinder++)
            {
                device = MPFactory.Inst.Devices[devicefinder];
                dev_id = device.DevId;
                if (check_need_to_measure(dev_id) == true)
                {
                    MPLoggerService.LOG("main").Info(String.Format("Restore device {0} power status", dev_id));
                    MPFactory.Inst.Devices[devicefinder].power_on_dut();
                }
            }
            Thread.Sleep(200);
        }

        /// <summary>
        /// Polls every 100 ms until wait_all_device_in has either seen every device or timed out.
        /// </summary>
        public void wait()
        {
            do
            {
                if (is_all_device_in || is_wait_device_in_timeout)
                {
                    break;
                }
                Thread.Sleep(100);
            } while (true);
        }

        /// <summary>
        /// Called for each device as it finishes. The status is written under the lock before the
        /// event is set, so the waiting thread counts the new status when it wakes.
        /// </summary>
        public void add_wait_device(UInt16 device_id, bool is_fail_occurred)
        {
            MPLoggerService.LOG("main").Info(String.Format("Device {0} ready", device_id));
            lock (waiting_devices)
            {
                waiting_devices[device_id] = is_fail_occurred ? devices_status.fail: devices_status.ready;
            }
            EventWaitDeviceReady.Set();
        }

        public void wait_measure_current_start()
        {
            // A new measuring thread is started only while no measurement is running. The flag is
            // set under the lock before the thread starts, so devices arriving together start one.
            lock (this)
            {
                if (!start_current_test)
                {
                    start_current_test = true;
                    thread_current = new Thread(new ThreadStart(wait_measure_devices_current));
                    thread_current.Start();
                }
            }
        }

        /// <summary>
        /// Reads the combined value without a lock; it is only meaningful once
        /// is_measure_current_done is true.
        /// </summary>
        public float get_all_device_current()
        {
            return all_device_current;
        }

        /// <summary>
        /// Throws if DevId was not registered by Start.
        /// </summary>
        public float get_runtime_current(UInt16 DevId)
        {
            return devices_current[DevId];
        }
        /// <summary>
        /// Must be called before the other methods, because it sets st_others, the device count and
        /// the status map.
        /// </summary>
        public void Start(MPStOthers st_others, bool is_retry_device)
        {
            is_all_device_in = false;
            is_wait_device_in_timeout = false;
            is_measure_current_done = false;
            is_retry_fail_device = is_retry_device;
            this.st_others = st_others;
            
            // Hardware reset is turned off only by the VM setting. Any other value turns it
            // on.
            enable_hw_reset = (st_others._hw_reset_setting == HWResetCtrl.VM) ? false : true;

            device_count = (MPFactory.Inst.Devices != null) ? MPFactory.Inst.Devices.Length : 0x00;
            // Retry mode keeps the statuses from the last run and resets only the failed devices
            // to not_ready, so the others count as already reported. Each device id must already
            // exist from an earlier run, or the indexer throws.
            if (is_retry_device)
            {
                retry_device.Clear();
                for (int devicefinder = 0x00; devicefinder < device_count; devicefinder++)
                {
                    MPItemCollection device = MPFactory.Inst.Devices[devicefinder];
                    UInt16 dev_id = device.DevId;
                    if(waiting_devices[dev_id] == devices_status.fail)
                    {
                        retry_device.Add(dev_id);
                        waiting_devices[dev_id] = devices_status.not_ready;
                        devices_current[dev_id] = 0x00;
                    }
                }
            }
            else
            {
                // A fresh run rebuilds both maps from the device list; a duplicate DevId would
                // make Add throw.
                waiting_devices.Clear();
                devices_current.Clear();
                for (int devicefinder = 0x00; devicefinder < device_count; devicefinder++)
                {
                    waiting_devices.Add(MPFactory.Inst.Devices[devicefinder].DevId, devices_status.not_ready);
                    devices_current.Add(MPFactory.Inst.Devices[devicefinder].DevId, 0x00);
                }
            }

            thread = new Thread(new ThreadStart(wait_all_device_in));
            thread.Start();
        }

        /// <summary>
        /// If the measuring thread was still alive, the meter is closed and start_current_test is
        /// cleared so that a later wait_measure_current_start can start a new run.
        /// </summary>
        public void Stop()
        { 
            if (thread != null)
            {
                if (thread.IsAlive)
                {
                    thread.Abort();
                }
            }

            if (thread_current != null)
            {
                if (thread_current.IsAlive)
                {
                    thread_current.Abort();
                    MpToolAssistantProcess.Inst.stop_measure_current();
                    start_current_test = false;
                }
            }
        }
    }
}
