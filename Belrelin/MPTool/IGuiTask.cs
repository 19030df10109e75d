/*
 * A progress-report delegate, a next-step choice, and two test-task interfaces. The two interfaces
 * declare the same members: runtime runner setup, a chip version filter, a pre-test check,
 * parameter setting, run, CSV result and next action. They differ only in result_for_csv, which
 * receives the set_parameter and run results. The parallel form returns one CsvResultReturnVar,
 * while the unified form returns a dictionary keyed by UInt16.
 */
using System;
using System.Collections.Generic;


namespace Belrelin.MPTool
{
    /// <summary>
    /// The item is passed by ref. Status defaults to running and the description defaults to null.
    /// </summary>
    public delegate void TaskItemReport(ref MPItem item, int progress, ItemStatus sts = ItemStatus.running, string desc = null);
    public enum NextActionOfTask
    {
        InOrder,
        Terminate
    }

    public interface IGuiParallelTestTask
    {
        void init_runtime_runners();
        bool limited_chip_version(Common.ROM_VERSION rom_version);
        ReturnVar<bool> check_before_all_test_start(object setting);
        ReturnVar<bool> set_parameter(object setting);
        ReturnVar<bool> run();
        CsvResultReturnVar result_for_csv(string[] needed_log_topics, ReturnVar<bool> ret_set_param, ReturnVar<bool> ret_run);
        NextActionOfTask next_action();
    }

    public interface IGuiUnifiedTestTask
    {
        void init_runtime_runners();
        bool limited_chip_version(Common.ROM_VERSION rom_version);
        ReturnVar<bool> check_before_all_test_start(object setting);
        ReturnVar<bool> set_parameter(object setting);
        ReturnVar<bool> run();
        Dictionary<UInt16, CsvResultReturnVar> result_for_csv(string[] needed_log_topics, ReturnVar<bool> ret_set_param, ReturnVar<bool> ret_run);
        NextActionOfTask next_action();
    }
}
