/*
 * Wraps two native calls, one that programs a list of binary images onto a device and one that
 * reads the image list from a path, behind a lazily created single instance. Image lists cross the
 * native boundary as text with one line per ProgramInfo and seven comma-separated fields.
 * MpProgramBins serializes the list before calling native code, and GetBinsFromAtm parses the text
 * the native call fills in. Both treat a native return value of 1 as success.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using Belrelin.Lib;

namespace Belrelin.Lib
{
    public class CLibImp : CLib
    {
        #region Singleton

        /// <summary>
        /// Holds the one instance that Inst creates on first access.
        /// </summary>
        private static CLibImp g_instance = null;

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpProgramBinsToDUT(UInt16 DevId, [MarshalAs(UnmanagedType.LPWStr)] string str_infos, bool is_normal_boot_when_finished, bool is_fast_load, bool use_chip_erase, [MarshalAs(UnmanagedType.LPWStr)] string secure_debug_pem);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_GetBinsFromAtm([MarshalAs(UnmanagedType.LPWStr)] StringBuilder str_infos, int max_str_infos, [MarshalAs(UnmanagedType.LPWStr)] string atm_path);

        private  CLibImp()
        {
        }
        
        public static CLibImp Inst
        {
            get
            {
                // Created on the first read only, so every later read returns the same object.
                if (g_instance == null)
                {
                    g_instance = new CLibImp();
                }
                return g_instance;
            }
        }
        #endregion

        #region program function

        public bool MpProgramBins(UInt16 DevId, List<ProgramInfo> infos,  bool is_normal_boot_when_finished, bool is_fast_load, bool use_chip_erase, string secure_debug_pem)
        {
            // Any native result other than 1 is reported as false.
            return (Atm_MpProgramBinsToDUT(DevId, program_info_to_str(infos), is_normal_boot_when_finished, is_fast_load, use_chip_erase, secure_debug_pem) == 1);
        }

        private string program_info_to_str(List<ProgramInfo> infos)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ProgramInfo info in infos)
            {
                // Field order here must match the order str_to_program_info reads back, e.g.
                // bin_addr 4096, region_start 0, region_size 8192, storage_base_address 0 gives
                // "4096,0,8192,0," followed by name, file and write type.
                sb.AppendLine(string.Format("{0},{1},", info.bin_addr, info.region_start) +
                    string.Format("{0},{1},", info.region_size, info.storage_base_address) +
                    info.bin_name + "," +info.bin_file+ "," +info.write_type);
            }
            return sb.ToString();
        }
        
        #endregion

        #region Get Bins From atm function
        public bool GetBinsFromAtm(out List<ProgramInfo> infos, String atm_path)
        {
            // The capacity is passed as the maximum length, so the native side can write at most
            // 4096 characters.
            StringBuilder sb = new StringBuilder(4096);
            if (Atm_GetBinsFromAtm(sb,sb.Capacity, atm_path) == 1)
            {
                infos = str_to_program_info(sb.ToString());
                return true;
            }
            else
            {
                // On failure the out list is null rather than empty.
                infos = null;
                return false;
            }
        }

        private List<ProgramInfo> str_to_program_info(string infos)
        {
            List<ProgramInfo> prg_infos = new List<ProgramInfo>();
            using (StringReader reader = new StringReader(infos))
            {
                string message;
                while ((message = reader.ReadLine()) != null)
                {
                    // must remove the '\r'
                    if (!String.IsNullOrEmpty(message) && message.EndsWith("\r"))
                    {
                        message = message.Substring(0, message.Length - 1);
                    }
                    // Each line needs at least seven fields, and the first four must parse as
                    // uint, or this throws; an empty line also throws.
                    string[] str_infos = message.Split(',');
                    ProgramInfo prg_info = new ProgramInfo()
                    {
                        bin_addr = uint.Parse(str_infos[0]),
                        region_start = uint.Parse(str_infos[1]),
                        region_size = uint.Parse(str_infos[2]),
                        storage_base_address = uint.Parse(str_infos[3]),
                        bin_name = str_infos[4],
                        bin_file = str_infos[5],
                        write_type = str_infos[6]
                    };
                    prg_infos.Add(prg_info);
                }
            }
            return prg_infos;
        }
        #endregion
    }
}
