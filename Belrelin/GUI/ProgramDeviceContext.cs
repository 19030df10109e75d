/*
 * Holds one device's programming job as plain public fields: the firmware and user binary paths,
 * NVDS layout and pending NVDS data, calibration values such as cap and the LNA result, the BD
 * address, OTP and security-journal options, and the bins still to burn. There is no logic;
 * callers fill and read the fields directly, so nothing here keeps related fields consistent.
 */
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;
using Belrelin.XML;
using NLog;
using NLog.Targets;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;



namespace Belrelin.GUI
{
    public class ProgramDeviceContext
    {
        /// <summary>
        /// raw_bins, hw_otp_indexes, addition_permanent_nvds and bins_pending_burn have no
        /// initializer and start null.
        /// </summary>
        public List<ProgramInfo> raw_bins;
        /// <summary>
        /// Both slots can hold null as well as a value, so readers check before use.
        /// </summary>
        public ProgramInfo? bare_metal_nvds_slot;
        public ProgramInfo? zephyr_factory_data_slot;

        ///////////////////////////////////////////////////
        //NVDS作战区域
        /// <summary>
        /// VolatileDeviceData data structure type
        /// </summary>
        public VolatileDeviceDataType dev_data_type;
        public AtmFile atm_file_info;
        public ushort device_id;
        public ROM_VERSION rom_version;
        public string fw_file_path;
        public string user_bin_file_path;
        public UserBinFileFrom user_bin_from;

        public uint nvds_size;
        public uint nvds_start;
        public bool is_need_get_external_nvds;
        public bool is_write_bdaddress_to_cali_area;

        public GetInforMethod flash_nvds_method;
        public bool is_write_devname;
        public string devname;

        public bool xtal_cal_is_test;
        public bool xtal_cal_write_to_cali_data;

        public MPStStorage_Calibration.DataTarget calibration_target;
        /// <summary>
        ///  some option to let program device write afe cap value or not
        /// </summary>
        public bool is_write_cap;
        public bool is_only_write_fixed_cap;
        public uint fixed_cap;

        public bool burn_sec_jrnl_file_enabled;
        public string sec_jrnl_file_path;

        public bool hw_otp_enabled;
        public List<int> hw_otp_indexes;
        public ushort fixed_32k_cap;
        public SecJrnlRules secjrnl_rule;

        public BatterySetting battery_setting;
        public bool is_use_ram_code;
        public bool erase_fully_flash;

        //calibration data
        public uint cap;//如果这个数值的高20bit是0，就写低12bit到V1 V5配置文件中V5不然属于V5flash校准数据的8位使用V1配置文件
        public byte[] bd_address;      

        //addition permanent nvds
        public List<TLV> addition_permanent_nvds;
        public NVDSFile nvds_pending_burn;
        public VolatileDeviceDataHelper volatile_dev_data_helper;

        public List<ProgramInfo> bins_pending_burn;

        public NVDSFile sec_jrnl;

        //LNA校准数据
        public byte[] lna_tia_cali_result;//32byte len

        /// <summary>
        /// chip_type and rom_version are separate fields of the same ROM_VERSION type, each set on
        /// its own.
        /// </summary>
        public ROM_VERSION chip_type;


    }
     }
