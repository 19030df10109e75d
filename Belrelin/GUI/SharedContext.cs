/*
 * Keeps the values one device's tasks pass on to later tasks of the same run, and mirrors the BD
 * address and its source into RuntimeSettings. The bd_address and bd_address_from setters store
 * the value and then hand it to the notifier. SharedContextNotifier writes that value into the
 * RuntimeSettings object it was built with. reset_shared_context goes through those same setters,
 * so clearing the context also sets the mirrored runtime address to null and its source to
 * DISABLE.
 */
using System.Collections.Generic;
using Belrelin.Common;
using Belrelin.Lib;
using NLog;

namespace Belrelin.GUI
{
    /// <summary>
    /// Passes the BD address the tasks of a run settle on to the runtime settings of the device.
    /// </summary>
    public class SharedContextNotifier : ISharedContextNotifier
    {
        /// <summary>
        /// This is the instance the caller passed in, not a copy, so whoever holds the same
        /// RuntimeSettings sees every update at once.
        /// </summary>
        private RuntimeSettings runtime_settings;

        public SharedContextNotifier(RuntimeSettings runtime_settings)
        {
            this.runtime_settings = runtime_settings;
        }

        public void update_bd_address(byte[] bda)
        {
            // The array reference is stored as given; a null, as sent by reset_shared_context,
            // clears the device's address.
            runtime_settings.device.current_BD_address = bda;
        }

        public void update_bd_address_from(GetInforMethod method)
        {
            runtime_settings.BD_address_from = method;
        }
    }

    /// <summary>
    /// Data the tasks of one device hand on to later tasks of the same run. reset_shared_context
    /// clears it before each run.
    /// </summary>
    public class SharedContext
    {
        private ILogger logger;
        /// <summary>
        /// May be null; the setters then only store the value locally.
        /// </summary>
        private ISharedContextNotifier notifier;

        private byte[] _bd_address = null;
        private GetInforMethod _bd_address_from = GetInforMethod.DISABLE;

        public bool is_fail_occurred = false;
        public bool is_hci_vendor_loaded = false;
        public ROM_VERSION chip_type = ROM_VERSION.ROM_not_CHECK;
        public byte cap = 0;
        public byte[] lna_tia_cali_result = null;
        public NVDSFile sec_jrnl = null;
        public NVDSFile nvds_pending_burn = new NVDSFile();
        public List<TLV> addition_permanent_nvds = new List<TLV>();
        public List<ProgramInfo> bins_pending_burn = new List<ProgramInfo>();
        public VolatileDeviceDataHelper volatile_dev_data_helper;
        public string custom_dev_data_set_hook_identify = "";
        public string custom_bin_hook_identify = "";

        public SharedContext(ILogger logger, ISharedContextNotifier notifier)
        {
            this.logger = logger;
            this.notifier = notifier;
            volatile_dev_data_helper = new VolatileDeviceDataHelper(logger);
        }

        public byte[] bd_address
        {
            get { return _bd_address; }
            set
            {
                // The value is stored before notifying, so the notifier and the getter hold the
                // same value.
                _bd_address = value;
                notifier?.update_bd_address(value);
            }
        }

        public GetInforMethod bd_address_from
        {
            get { return _bd_address_from; }
            set
            {
                _bd_address_from = value;
                notifier?.update_bd_address_from(value);
            }
        }

        /// <summary>
        /// The lists, the NVDSFile and the helper are replaced by new instances rather than
        /// cleared, so a task still holding the old objects keeps their contents.
        /// </summary>
        public void reset_shared_context()
        {
            bd_address = null;
            bd_address_from = GetInforMethod.DISABLE;
            is_fail_occurred = false;
            is_hci_vendor_loaded = false;
            chip_type = ROM_VERSION.ROM_not_CHECK;
            cap = 0;
            lna_tia_cali_result = null;
            sec_jrnl = null;
            nvds_pending_burn = new NVDSFile();
            addition_permanent_nvds = new List<TLV>();
            bins_pending_burn = new List<ProgramInfo>();
            volatile_dev_data_helper = new VolatileDeviceDataHelper(logger);
            custom_dev_data_set_hook_identify = "";
            custom_bin_hook_identify = "";
        }
    }
}
