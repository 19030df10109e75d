/*
 * Coordinates a current-consumption test across all devices in MPFactory, shared through the
 * single Inst object. Start records settings, builds per-device status tables and launches a
 * thread that waits until every device has reported through add_wait_device or set_device_status.
 * That thread then decides whether to take one combined reading or measure each device in turn.
 * Callers poll wait() for that decision and call wait_measure_current_start, which runs the
 * measurement on a second thread between starting and stopping the meter. A retry run reuses the
 * tables and re-tests only devices that failed before, and Stop aborts both threads.
 */
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Threading;

using Belrelin.MPTool;

namespace RennoDor.Source.MPFlow
{
    public class MPCurrentTestControl
    {
        public enum devices_status
        {
            not_ready,
            ready,
            pass,
            fail
        }

        /// <summary>
        /// Created lazily on first access to Inst and reused afterwards.
        /// </summary>
        private static MPCurrentTestControl g_instance;

        /// <summary>
        /// Combined reading in mA from the last all-device measurement.
        /// </summary>
        private float all_device_current = 0.0f;
        private int device_count = 0;
        private bool enable_hw_reset = true;
        /// <summary>
        /// Holds a status per device ID. It is also the lock object for writes from device threads
        /// and for the scan in wait_all_device_in.
        /// </summary>
        private Dictionary<UInt16, devices_status> waiting_devices = new Dictionary<UInt16, devices_status>();
        /// <summary>
        /// Holds the IDs to re-test in a retry run. Start fills it from devices marked fail, and an
        /// entry is removed when that device reports fail again.
        /// </summary>
        private List<UInt16> retry_device = new List<UInt16>();
        /// <summary>
        /// Last measured current per device ID, in mA. Start sets it to 0 for each device being
        /// tested or re-tested.
        /// </summary>
        private Dictionary<UInt16, float> devices_current = new Dictionary<UInt16, float>();

        private Thread thread = null;
        private Thread thread_current = null;
        private readonly object start_lock = new object();
        private MPSettingCustomize custom_setting = null;
        /// <summary>
        /// Manual reset: each device report sets it, and the waiting thread resets it explicitly
        /// after waking.
        /// </summary>
        private EventWaitHandle EventWaitDeviceReady = new EventWaitHandle(false, EventResetMode.ManualReset);

        private MPCurrentTestControl()
        {

        }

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
        /// Milliseconds slept between meter readings; the same value is passed to get_current.
        /// </summary>
        public int interval = 0;
        /// <summary>
        /// Time limit in ms for one measurement. When it runs out, the last positive reading is
        /// returned.
        /// </summary>
        public int timeout = 0;
        /// <summary>
        /// Extra ms to wait after a device is reset and powered before it is measured; 0 or less
        /// skips the wait.
        /// </summary>
        public int delay_after_vm = 0;
        public float meter_resolution = 0.0f;
        public float meter_range = 0.0f;
        public string meter_interface = "";
        /// <summary>
        /// Limits in mA. A reading below the active limit ends a measurement early, and a combined
        /// result above tolerance_upper_all switches to measuring each device.
        /// </summary>
        public float tolerance_upper_all = 0.0f;
        public float tolerance_upper_each = 0.0f;
        public bool is_all_device_in = false;
        public bool start_current_test = false;
        public bool measure_range_is_all_device = true;
        public bool is_wait_device_in_timeout = false;
        public bool is_measure_current_done = false;
        public bool is_measure_all_current = false;
        public bool is_retry_fail_device = false;
        public bool is_measure_induvial_current = false;

        public void wait_all_device_in()
        {
            do
            {
                // 1000 * 100000 ms is 100,000,000 ms, about 27.8 hours, so the timeout branch is
                // reached only if no device reports for that long.
                if (WaitHandle.WaitAny(new WaitHandle[] { EventWaitDeviceReady }, 1000 * 100000) == WaitHandle.WaitTimeout)
                {
                    MPLoggerService.LOG("main").Info("Wait device ready timeout");
                    is_all_device_in = false;
                    is_wait_device_in_timeout = true;
                    break;
                }

                // The event is reset before the scan, so a report arriving during the scan sets it
                // again and triggers another pass.
                EventWaitDeviceReady.Reset();

                int status_counting = 0;
                // The mode flags are recomputed from scratch on every pass.
                is_measure_induvial_current = false;
                is_measure_all_current = false;

                lock (waiting_devices)
                foreach (var dev_status in waiting_devices)
                {
                    if (dev_status.Value != devices_status.not_ready)
                    {
                        status_counting++;

                        // A failing device forces per-device measuring. In retry mode, it is also
                        // dropped from retry_device so it is not measured again.
                        if (dev_status.Value == devices_status.fail)
                        {
                            if (is_retry_fail_device)
                            {
                                retry_device.Remove(dev_status.Key);
                            }
                            is_measure_induvial_current = true;
                        }
                    }
                }

                // Once every device has reported, a retry run measures per device, and so does a
                // run with any failure. Otherwise measure_range_is_all_device chooses between one
                // combined reading and per-device readings. For example, three devices all ready
                // with that flag true set only is_measure_all_current.
                if (status_counting == waiting_devices.Count)
                {
                    if (is_retry_fail_device)
                    {
                        is_measure_induvial_current = true;
                    }
                    else
                    {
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


            } while (!is_all_device_in);
        }

        public void wait_measure_devices_current()
        {
            // start_current_test is also set here, for callers that invoke this method directly
            // instead of through wait_measure_current_start.
            is_measure_current_done = false;
            start_current_test = true;

            MpToolAssistantProcess.Inst.start_measure_current(meter_interface, meter_range, meter_resolution);

            if (is_measure_all_current)
            {
                measure_all_current();

                // measure_device_current stops early only when a reading is below the limit. A
                // result above tolerance_upper_all therefore means the timeout ended it on a high
                // reading, and each device is measured separately instead.
                if (all_device_current > tolerance_upper_all)
                {
                    MPLoggerService.LOG("main").Error(string.Format("{0} too high, Measure the current of each device instead", all_device_current));
                    is_measure_induvial_current = true;
                    is_measure_all_current = false;
                    measure_each_device_current();
                }
            }
            else if (is_measure_induvial_current)
            {
                measure_each_device_current();
            }

            MpToolAssistantProcess.Inst.stop_measure_current();
            start_current_test = false;
            is_measure_current_done = true;
        }

        /// <summary>
        /// Polls the meter until a positive reading falls below the limit for the active mode, or
        /// until the timeout passes. Readings are multiplied by 1000 to give mA. Zero or negative
        /// readings are skipped but still count toward the timeout, and if none is positive the
        /// result is 0. Example: interval 100, tolerance_upper_each 10, and readings 0.015 then
        /// 0.008 give 15 mA (the loop continues) and then 8 mA, which is returned.
        /// </summary>
        public float measure_device_current()
        {
            float current = 0.0f;
            float current_ma = 0.0f;
            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Start();

            for (; ; )
            {
                Thread.Sleep(interval);

                current = MpToolAssistantProcess.Inst.get_current(interval);

                if (current > 0)
                {
                    current_ma = current * 1000;
                    MPLoggerService.LOG("main").Info(string.Format("Current: {0} mA", current_ma));

                    if (is_measure_all_current)
                    {
                        if (current_ma < tolerance_upper_all)
                        {
                            break;
                        }
                    }
                    else if (is_measure_induvial_current)
                    {
                        if (current_ma < tolerance_upper_each)
                        {
                            break;
                        }
                    }
                }

                // Checked after each reading; if neither mode flag is set, this is the only way
                // the loop ends.
                if (stopWatch.ElapsedMilliseconds > timeout)
                {
                    stopWatch.Stop();
                    break;
                }
            }

            return current_ma;
        }

        public void measure_all_current()
        {
            MPLoggerService.LOG("main").Info("Measure all device current");
            all_device_current = measure_device_current();
        }

        /// <summary>
        /// In a retry run, only IDs still in retry_device are measured. Otherwise only devices with
        /// status ready are measured, so failed ones are skipped, and an ID missing from
        /// waiting_devices throws KeyNotFoundException.
        /// </summary>
        public bool check_need_to_measure(UInt16 dev_id)
        {
            bool need_measure = false;

            if (is_retry_fail_device)
            {
                int found = retry_device.FindIndex(x => x == dev_id);

                if (found >= 0)
                {
                    need_measure = true;
                }
            }
            else
            {
                if (waiting_devices[dev_id] == devices_status.ready)
                {
                    need_measure = true;
                }
            }

            return need_measure;
        }


        public void set_device_status(UInt16 dev_id, MPCurrentTestControl.devices_status status)
        {
            lock (waiting_devices)
                waiting_devices[dev_id] = status;
        }

        /// <summary>
        /// Isolates each device's draw. All devices are powered off, then each selected device is
        /// reset and powered alone, measured, and powered off again. Finally every selected device
        /// is powered back on, followed by a 200 ms pause.
        /// </summary>
        public void measure_each_device_current()
        {
            MPLoggerService.LOG("main").Info("Measure each device current");
            MPLoggerService.LOG("main").Info("Power off all device");

            for (int i = 0; i < device_count; i++)
            {
                MPFactory.Inst.Devices[i].power_off_dut();
            }

            for (int i = 0; i < device_count; i++)
            {
                UInt16 dev_id = MPFactory.Inst.Devices[i].DevId;

                if (check_need_to_measure(dev_id))
                {
                    MPLoggerService.LOG("main").Info(string.Format("Measure devices {0} current", dev_id));
                    MPLoggerService.LOG("main").Info("Reset and set VBAT high");
                    // Uses the hardware reset choice and SWD wake-up setting captured in Start, so
                    // custom_setting stays null until Start has run.
                    AtmMeasure.Atm_ResetAndPowerControl(dev_id, enable_hw_reset, custom_setting._swd_wakeup_setting);

                    if (delay_after_vm > 0)
                    {
                        MPLoggerService.LOG("main").Info(string.Format("Delay {0} ms", delay_after_vm));
                        Thread.Sleep(delay_after_vm);
                    }

                    devices_current[dev_id] = measure_device_current();
                    MPLoggerService.LOG("main").Info(string.Format("Power off device {0}", dev_id));
                    MPFactory.Inst.Devices[i].power_off_dut();
                }
            }

            for (int i = 0; i < device_count; i++)
            {
                UInt16 dev_id = MPFactory.Inst.Devices[i].DevId;

                if (check_need_to_measure(dev_id))
                {
                    MPLoggerService.LOG("main").Info(string.Format("Restore device {0} power status", dev_id));
                    MPFactory.Inst.Devices[i].power_on_dut();
                }
            }

            Thread.Sleep(200);
        }

        /// <summary>
        /// Polls every 100 ms until all devices have reported or the device wait has timed out. It
        /// does not wait for the measurement itself; is_measure_current_done reports that.
        /// </summary>
        public void wait()
        {
            for (; ; )
            {
                if (is_all_device_in || is_wait_device_in_timeout)
                {
                    break;
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A device marks itself fail or ready here, and the event wakes wait_all_device_in to
        /// re-scan.
        /// </summary>
        public void add_wait_device(UInt16 device_id, bool is_fail_occurred)
        {
            MPLoggerService.LOG("main").Info(string.Format("Device {0} ready", device_id));

            lock (waiting_devices)
                waiting_devices[device_id] = is_fail_occurred ? devices_status.fail : devices_status.ready;
            EventWaitDeviceReady.Set();
        }

        /// <summary>
        /// The lock plus the flag let several callers ask at once while only the first starts the
        /// measuring thread. The flag is cleared when measuring ends or when Stop aborts it.
        /// </summary>
        public void wait_measure_current_start()
        {
            lock (start_lock)
            {
                if (!start_current_test)
                {
                    start_current_test = true;
                    thread_current = new Thread(wait_measure_devices_current);
                    thread_current.Start();
                }
            }
        }

        public float get_all_device_current()
        {
            return all_device_current;
        }

        /// <summary>
        /// Returns the value in mA and throws KeyNotFoundException for an ID that Start did not
        /// add.
        /// </summary>
        public float get_runtime_current(UInt16 DevId)
        {
            return devices_current[DevId];
        }

        /// <summary>
        /// Call this before devices report. A normal run clears and rebuilds both tables for every
        /// device. A retry run keeps the tables, moves only failed devices back to not_ready with
        /// current 0, and lists them in retry_device.
        /// </summary>
        public void Start(MPSettingCustomize msn, bool is_retry_device)
        {
            is_all_device_in = false;
            is_wait_device_in_timeout = false;
            is_measure_current_done = false;
            is_retry_fail_device = is_retry_device;
            custom_setting = msn;
            enable_hw_reset = custom_setting._hw_reset_setting == MPSettingCustomize.HW_RESET.enable ? true : false;
            // If there is no device list, the count is 0 and the tables are left empty.
            device_count = MPFactory.Inst.Devices == null ? 0 : MPFactory.Inst.Devices.Length;

            if (is_retry_device)
            {
                retry_device.Clear();
                for (int i = 0; i < device_count; i++)
                {
                    UInt16 dev_id = MPFactory.Inst.Devices[i].DevId;

                    if (waiting_devices[dev_id] == devices_status.fail)
                    {
                        retry_device.Add(dev_id);
                        waiting_devices[dev_id] = devices_status.not_ready;
                        devices_current[dev_id] = 0;
                    }
                }
            }
            else
            {
                waiting_devices.Clear();
                devices_current.Clear();
                for (int i = 0; i < device_count; i++)
                {
                    waiting_devices.Add(MPFactory.Inst.Devices[i].DevId, devices_status.not_ready);
                    devices_current.Add(MPFactory.Inst.Devices[i].DevId, 0);
                }
            }

            // Each Start launches a new waiting thread, and the thread field keeps only the latest
            // one.
            thread = new Thread(wait_all_device_in);
            thread.Start();
        }

        public void Stop()
        {
            if ((thread != null) && thread.IsAlive)
            {
                thread.Abort();
            }

            // If measuring was interrupted, the meter is stopped and start_current_test is cleared
            // so a later wait_measure_current_start can start measuring again.
            if ((thread_current != null) && thread_current.IsAlive)
            {
                thread_current.Abort();
                MpToolAssistantProcess.Inst.stop_measure_current();
                start_current_test = false;
            }
        }
    }
}
