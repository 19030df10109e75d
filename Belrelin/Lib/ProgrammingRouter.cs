/*
 * Forwards chip programming, RRAM erase and dump, secure-journal transfer and OTP setting requests
 * for a device to the CLib back end, selected by a stored router type. set_router_type must be
 * called on the resolved instance before any operation, or NecessaryStepMissException is thrown.
 * Only the CLib type does any work, and any other set type throws NotImplementedException. Each
 * CLib call's bool result is returned unchanged, so success or failure is decided by that call
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Belrelin.DI;
using Belrelin.Common;
using Belrelin.Exceptions;

namespace Belrelin.Lib
{
    /// <summary>
    /// Used to decide which path to programming bins to chip
    /// </summary>
    public class ProgrammingRouter
    {
        /// <summary>
        /// Returns whatever DIMgr holds for this type; the router type lives on that object.
        /// </summary>
        public static ProgrammingRouter Resolve()
        {
            return DIMgr.get<ProgrammingRouter>();
        }

        /// <summary>
        /// Stays NotSet until set_router_type is called, and is checked at the start of every
        /// operation.
        /// </summary>
        private ProgrammingRouterType _router_type = ProgrammingRouterType.NotSet;
        public virtual void set_router_type(ProgrammingRouterType router_type)
        {
            _router_type = router_type;
        }

        private void ensure_router_type_set()
        {
            if(_router_type == ProgrammingRouterType.NotSet)
            {
                throw new NecessaryStepMissException("Call Before calling the router function, please set the router's type.");
            }
        }

        /// <summary>
        /// All eight arguments pass straight through to MpProgramBins in the same order, with no
        /// defaults or validation applied here.
        /// </summary>
        public virtual bool program_bins(UInt16 devid, List<ProgramInfo> infos, bool normal_boot_on_after_program, bool is_fast_load, bool use_chip_erase, string secure_debug_pem, bool is_verify, bool is_need_check_vbat_level)
        {
            ensure_router_type_set();

            if (_router_type == ProgrammingRouterType.CLib)
            {
                return CLib.Resolve().MpProgramBins(devid, infos, normal_boot_on_after_program, is_fast_load, use_chip_erase, secure_debug_pem, is_verify, is_need_check_vbat_level);
            }
            else
            {
                // Reached for every router type other than CLib and NotSet, so setting any other
                // type makes every operation in this class throw.
                throw new NotImplementedException("UartLoader path not yet implemented");
            }
        }
        /// <summary>
        /// address and size are handed to MpProgramRRamErase untouched; no range check is made
        /// here.
        /// </summary>
        public virtual bool program_rram_erase(UInt16 devid, uint address, uint size)
        {
            ensure_router_type_set();

            if (_router_type == ProgrammingRouterType.CLib)
            {
                return CLib.Resolve().MpProgramRRamErase(devid, address, size);
            }
            else
            {
                throw new NotImplementedException("UartLoader path not yet implemented");
            }
        }

        public virtual bool dump_rram(UInt16 devid, String filename, uint addr, uint size)
        {
            ensure_router_type_set();

            if (_router_type == ProgrammingRouterType.CLib)
            {
                return CLib.Resolve().MpDumpRram(devid, filename, addr, size);
            }
            else
            {
                throw new NotImplementedException("UartLoader path not yet implemented");
            }
        }

        /// <summary>
        /// ratchet_value is a StringBuilder passed by reference, so any change MpDumpSecJrnl makes
        /// to it remains visible to the caller.
        /// </summary>
        public virtual bool dump_sec_jrnl(UInt16 devid, String filename, System.Text.StringBuilder ratchet_value)
        {
            ensure_router_type_set();

            if (_router_type == ProgrammingRouterType.CLib)
            {
                return CLib.Resolve().MpDumpSecJrnl(devid, filename, ratchet_value);
            }
            else
            {
                throw new NotImplementedException("UartLoader path not yet implemented");
            }
        }

        public virtual bool push_sec_jrnl(UInt16 devid, String filename, int new_ratchet_value)
        {
            ensure_router_type_set();

            if (_router_type == ProgrammingRouterType.CLib)
            {
                return CLib.Resolve().MpPushSecJrnl(devid, filename, new_ratchet_value);
            }
            else
            {
                throw new NotImplementedException("UartLoader path not yet implemented");
            }
        }

        /// <summary>
        /// indexes_counts travels separately from the indexes array, and this method does not
        /// compare it with indexes.Length.
        /// </summary>
        public virtual bool set_otp_atm33(UInt16 devid, bool is_log_before_set, bool is_log_after_set, bool is_log_after_reset, byte[] indexes, byte indexes_counts)
        {
            ensure_router_type_set();

            if (_router_type == ProgrammingRouterType.CLib)
            {
                return CLib.Resolve().MpSetOtpAtm33(devid, is_log_before_set, is_log_after_set, is_log_after_reset, indexes, indexes_counts);
            }
            else
            {
                throw new NotImplementedException("UartLoader path not yet implemented");
            }
        }

        /// <summary>
        /// All twelve arguments are forwarded to MpProgramAtm in the same order.
        /// </summary>
        public virtual bool program_atm(UInt16 devid, string filename, string user_bin_file, UserBinFileFrom user_bin_from, bool is_erase_update_data, bool use_chip_erase, string nvds_file, bool is_normal_boot, bool is_fast_download, string secure_debug_pem, bool is_verify_after_programming, bool is_need_check_vbat_level)
        {
            ensure_router_type_set();

            if (_router_type == ProgrammingRouterType.CLib)
            {
                return CLib.Resolve().MpProgramAtm(devid, filename, user_bin_file, user_bin_from, is_erase_update_data, use_chip_erase, nvds_file, is_normal_boot, is_fast_download, secure_debug_pem, is_verify_after_programming, is_need_check_vbat_level);
            }
            else
            {
                throw new NotImplementedException("UartLoader path not yet implemented");
            }
        }
    }
}
