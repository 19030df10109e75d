/*
 * Checks that two programming paths produce the same download requests for the same inputs. The
 * legacy path drives MPItemCollection and then separate burn tasks; the other drives a single
 * TaskProgramDevice. A FakeItEasy fake of CLib, registered in DIMgr, stands in for the device
 * calls: its handlers rebuild what each legacy call would burn into _reconstructed_a, and its
 * MpProgramBins handler copies the list handed over in the second path into _infos_b. Each case
 * arranges fresh inputs for each run, reconfigures the fake before each run, writes a Markdown
 * report and compares the captured entries by value keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FakeItEasy;
using FakeItEasy.Core;
using Xunit;
using Belrelin.Lib;
using Belrelin.Common;
using Belrelin.GUI;
using Belrelin.DI;

namespace Belrelin.UnitTest
{
    /// <summary>
    /// Equivalence tests: run Path A (legacy sync methods) and Path B (TaskProgramDevice)
    /// with identical inputs and assert the captured download result sets match.
    /// </summary>
    public class TaskProgramDevice_EquivalenceTest_UT : IDisposable
    {
        /// <summary>
        /// Fake CLib shared by both runs of a case; the handlers set up in setup_clib_mock and in
        /// the case overrides all record into the fields below.
        /// </summary>
        private CLib _clib;
        /// <summary>
        /// Entries collected during the legacy run; every legacy CLib handler appends here, so it
        /// is cleared before each run.
        /// </summary>
        private List<OpenocdInfo> _reconstructed_a;
        /// <summary>
        /// Copy of the last list passed to MpProgramBins while _in_path_b is set; it stays null
        /// until that call happens, which run_path_b asserts.
        /// </summary>
        private List<OpenocdInfo> _infos_b;
        /// <summary>
        /// Routes the MpProgramBins handler. It is true only inside run_path_b, so one fake serves
        /// both runs without mixing their captures.
        /// </summary>
        private bool _in_path_b;
        /// <summary>
        /// Ratchet value reported by the MpDumpSecJrnl fake; the MpPushSecJrnl fake reloads the
        /// dumped file with it to find the protected tags.
        /// </summary>
        private int _dump_ratchet_value;

        /// <summary>
        /// Every temp path created by the helpers or by the dump fake, deleted in Dispose whether
        /// or not the case passed.
        /// </summary>
        private List<string> _temp_files = new List<string>();

        // Zephyr factory_data partition layout
        private const uint FACTORY_DATA_ADDR = 0x00005000;
        /// <summary>
        /// Used both for the partition map values handed to the code under test and for the erase
        /// region the legacy fake records, so the two captures can agree.
        /// </summary>
        private const uint FACTORY_DATA_SIZE_VAL = 0x00001000;

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each case. It swaps in
        /// the fake CLib and a fake MpTaskRegistry through DIMgr and registers the real File.Exists
        /// as the DI file check.
        /// </summary>
        public TaskProgramDevice_EquivalenceTest_UT()
        {
            _clib = A.Fake<CLib>();
            DIMgr.register_service_by_instance<CLib>(_clib);

            var task_registry = A.Fake<MpTaskRegistry>();
            // Any class name looked up maps to GuiTestItemName.InvalidItem.
            A.CallTo(() => task_registry.found_test_item_for_class(A<string>._))
                .ReturnsLazily(() => GuiTestItemName.InvalidItem);
            DIMgr.register_service_by_instance<MpTaskRegistry>(task_registry);

            // The file check stays real, so the empty firmware files written by make_temp_fw_file
            // count as present to the code under test.
            DIMgr.register_static_function<DI.SysFunc.File__Exists>(File.Exists);

            // Log setup for device id 1, the default device_id in TestInputs.
            Test.LogManagerHelper.init(new ushort[] { 1 });

            // Reset the static MPSetting singleton so that XtalCal settings made
            // by one case do not leak into another.
            MPSetting.Inst.test.XtalCal.IsTest = false;
            // Several cases set these static switches inside arrange; clearing them here keeps
            // each case starting from off.
            MPSetting.Inst.test.XtalCal.WriteToCaliData = false;
        }

        public void Dispose()
        {
            // Deletes each recorded temp file that still exists; the existence check avoids an
            // exception for a path already gone.
            foreach (var f in _temp_files)
            {
                if (File.Exists(f)) { File.Delete(f); }
            }
        }

        // ------------------------------------------------------------------
        //                            Scenario helpers
        // ------------------------------------------------------------------

        private string make_temp_fw_file(string ext)
        {
            // GetTempFileName creates an empty file. That file is deleted and its name reused with
            // the requested extension, so the firmware path ends in .atm or .mpbin as the case
            // asks. The new file is empty but exists, which is what both paths test with
            // File.Exists.
            string raw = Path.GetTempFileName();
            File.Delete(raw);
            string path = raw + ext;
            File.WriteAllBytes(path, new byte[0]);
            _temp_files.Add(path);
            return path;
        }

        /// <summary>
        /// Everything one run needs. Arrange delegates build a new instance for each run, so the
        /// two paths never share mutable settings or context.
        /// </summary>
        public class TestInputs
        {
            public SharedContext shared_context;
            public MPStStorage st_storage;
            public MPStTest st_test;
            public MPStOthers st_others;
            public ROM_VERSION rom_version;
            public ushort device_id = 1;
        }

        /// <summary>
        /// Baseline for firmware plus NVDS: an existing empty firmware file, a pending NVDS holding
        /// one DEVNAME tag, empty permanent-NVDS and bin lists, no user bin, and secure debug
        /// disabled. Cases switch single settings on top of this.
        /// </summary>
        private TestInputs make_base_inputs(ROM_VERSION rom_version = ROM_VERSION.Perth, string fw_ext = ".atm")
        {
            string fw = make_temp_fw_file(fw_ext);

            var st_storage = new MPStStorage();
            st_storage.programming.FlashFwPath = fw;
            // the OTP target of a layout without a chip family (another class may have loaded one)
            st_storage.calibration.calibration_target = MPStStorage_Calibration.DataTarget.OTP;
            st_storage.programming.UserBinFilePath = "";
            st_storage.programming.user_bin_file_from = UserBinFileFrom.Atm;
            st_storage.programming.secure_debug_status = MPStStorage_Programming.SecureDebugType.Disabled;

            // Built with a null first argument and a fake notifier; the pending-burn members are
            // filled in right after.
            var shared_context = new SharedContext(null, A.Fake<ISharedContextNotifier>());
            shared_context.nvds_pending_burn = new NVDSFile();
            // One tag is enough for the tag count in run_path_a to see pending NVDS data and take
            // the firmware-plus-NVDS branch.
            shared_context.nvds_pending_burn.OverwriteTag(
                new TLV(NvdsTags.DEVNAME, 6, new byte[] { 0x41 }), false, -1);
            shared_context.addition_permanent_nvds = new List<TLV>();
            shared_context.bins_pending_burn = new List<ProgramInfo>();
            // Kept equal to the ROM version in TestInputs, which make_setting copies into the
            // runtime device info.
            shared_context.chip_type = rom_version;

            return new TestInputs
            {
                st_storage = st_storage,
                st_test = new MPStTest(),
                st_others = new MPStOthers(),
                rom_version = rom_version,
                shared_context = shared_context,
            };
        }

        /// <summary>
        /// Same baseline, but the pending NVDS is replaced by a new NVDSFile with no tag added.
        /// run_path_a therefore takes the firmware-only branch, as long as that file's tag list is
        /// empty.
        /// </summary>
        private TestInputs make_fw_only_inputs(ROM_VERSION rom_version = ROM_VERSION.Perth, string fw_ext = ".atm")
        {
            var inputs = make_base_inputs(rom_version, fw_ext);
            inputs.shared_context.nvds_pending_burn = new NVDSFile();
            return inputs;
        }

        /// <summary>
        /// No firmware path: File.Exists("") is false, so run_path_a skips both firmware branches.
        /// The pending DEVNAME tag together with the empty path makes download_nvds true.
        /// </summary>
        private TestInputs make_nvds_only_inputs(ROM_VERSION rom_version = ROM_VERSION.Perth)
        {
            var st_storage = new MPStStorage();
            st_storage.programming.FlashFwPath = "";
            st_storage.programming.UserBinFilePath = "";
            st_storage.programming.user_bin_file_from = UserBinFileFrom.Atm;
            st_storage.programming.secure_debug_status = MPStStorage_Programming.SecureDebugType.Disabled;
            // Same start address as the NVDS entry in the faked bin lists; the size is left at 0.
            st_storage.programming.TypingNvdsStart = 0x00078000;
            st_storage.programming.TypingNvdsSize = 0;

            var shared_context = new SharedContext(null, A.Fake<ISharedContextNotifier>());
            shared_context.nvds_pending_burn = new NVDSFile();
            shared_context.nvds_pending_burn.OverwriteTag(
                new TLV(NvdsTags.DEVNAME, 6, new byte[] { 0x41 }), false, -1);
            shared_context.addition_permanent_nvds = new List<TLV>();
            shared_context.bins_pending_burn = new List<ProgramInfo>();
            shared_context.chip_type = rom_version;

            return new TestInputs
            {
                st_storage = st_storage,
                st_test = new MPStTest(),
                st_others = new MPStOthers(),
                rom_version = rom_version,
                shared_context = shared_context,
            };
        }

        /// <summary>
        /// Wraps one run's settings for a task's set_parameter. bd_address is read from
        /// shared_context when this is called, so arrange must set it first. A new wrapper is built
        /// per call, but its storage, test and others members reference the instances held in
        /// inputs.
        /// </summary>
        private SettingObjectForParallelTask make_setting(TestInputs inputs)
        {
            var setting = new SettingObjectForParallelTask();
            setting.storage = inputs.st_storage;
            setting.test = inputs.st_test;
            setting.others = inputs.st_others;
            setting.runtime = new RuntimeSettings
            {
                device = new DeviceInfoForTask
                {
                    device_id = inputs.device_id,
                    chip_type = inputs.rom_version,
                    current_BD_address = inputs.shared_context.bd_address,
                }
            };
            return setting;
        }

        // ------------------------------------------------------------------
        //                     Scenario recording (Path A)
        // ------------------------------------------------------------------

        private void setup_clib_mock()
        {
            // Both captures are cleared here because assert_paths_equivalent calls this before
            // each run. Later A.CallTo rules on the same fake take precedence over earlier ones,
            // so overrides configured after this method, in case helpers or inside arrange,
            // replace these handlers.
            _reconstructed_a = new List<OpenocdInfo>();
            _infos_b = null;

            // Default .atm description, not the partition-map variant and with RRAM; the case 13
            // and 14 overrides replace it.
            A.CallTo(() => _clib.GetAtmFileInfor(A<string>._))
                .Returns(new AtmFile { is_zephyr = false, has_rram = true });

            // .atm FW + NVDS default: PERTH bins list
            var dummy_atm = new List<ProgramInfo>
            {
                new ProgramInfo { bin_name = "APP", write_type = "Rram", bin_file = "app.bin", bin_addr = 0x00015000 },
                new ProgramInfo { bin_name = "NVDS", write_type = "Rram", bin_addr = 0x00078000, region_start = 0x00078000, region_size = 0x00001000 },
            };
            // The out argument in the expression is not matched on. AssignsOutAndRefParameters
            // hands every caller the same list object, so both runs read the same ProgramInfo
            // instances.
            A.CallTo(() => _clib.GetBinsFromAtm(out dummy_atm, A<string>._))
                .Returns(true).AssignsOutAndRefParameters(dummy_atm);

            // .mpbin FW + NVDS default: pari-B bins list
            var dummy_mpbin = new List<ProgramInfo>
            {
                new ProgramInfo { bin_name = "BOOTLOADER", write_type = "Rram", bin_addr = 0x00001000 },
                new ProgramInfo { bin_name = "APP", write_type = "Rram", bin_addr = 0x00005000 },
                new ProgramInfo { bin_name = "NVDS", write_type = "Rram", bin_addr = 0x00078000, region_start = 0x00078000, region_size = 0x00001000 },
            };
            // Same pattern for .mpbin files: three bins, the last being the NVDS region.
            A.CallTo(() => _clib.GetBinsFromMpbin(out dummy_mpbin, A<string>._))
                .Returns(true).AssignsOutAndRefParameters(dummy_mpbin);

            // MpProgram_mpbin → extract bins from .mpbin, NVDS taken from the given file
            A.CallTo(() => _clib.MpProgram_mpbin(A<ushort>._, A<string>._, A<bool>._, A<bool>._, A<string>._, A<bool>._, A<bool>._, A<bool>._))
                .Invokes((IFakeObjectCall call) => {
                    // Argument 1 is the .mpbin path and argument 4 the NVDS file. The handler
                    // replays the faked bin list: non-NVDS bins are recorded as they are, and the
                    // NVDS bin is copied with bin_file pointing at the given NVDS file. Example:
                    // with NVDS file x.nvds, three entries are recorded (BOOTLOADER, APP, and NVDS
                    // with bin_file x.nvds); with a null or empty NVDS file, only the first two.
                    string mpbin_file = (string)call.Arguments[1];
                    string file_nvds = (string)call.Arguments[4];
                    List<ProgramInfo> fw_map;
                    // Goes through the fake itself, so a case that overrides GetBinsFromMpbin also
                    // changes what this handler records.
                    _clib.GetBinsFromMpbin(out fw_map, mpbin_file);
                    foreach (var b in fw_map)
                    {
                        if (b.bin_name == "NVDS")
                        {
                            if (!string.IsNullOrEmpty(file_nvds))
                            {
                                // A new object rather than the shared list entry, so setting
                                // bin_file leaves the faked list unchanged for later calls.
                                _reconstructed_a.Add(new ProgramInfo
                                {
                                    bin_name = b.bin_name, write_type = b.write_type,
                                    bin_addr = b.bin_addr, region_start = b.region_start, region_size = b.region_size, storage_base_address = b.storage_base_address,
                                    bin_file = file_nvds,
                                });
                            }
                        }
                        else
                        {
                            _reconstructed_a.Add(b);
                        }
                    }
                }).Returns(true);

            // MpProgramBins → capture device-to-burn bins
            A.CallTo(() => _clib.MpProgramBins(A<ushort>._, A<List<OpenocdInfo>>._, A<bool>._, A<bool>._, A<bool>._, A<string>._, A<bool>._, A<bool>._))
                .Invokes((IFakeObjectCall call) => {
                    // In the second run each call replaces _infos_b with a new list, so only the
                    // last call's entries count and later changes to the caller's list do not
                    // reach the capture. In the legacy run, entries accumulate across calls.
                    var infos = (List<OpenocdInfo>)call.Arguments[1];
                    if (_in_path_b) { _infos_b = new List<OpenocdInfo>(infos); }
                    else { _reconstructed_a.AddRange(infos); }
                }).Returns(true);

            // MpDumpSecJrnl → TEMP nvds with ratchet status
            A.CallTo(() => _clib.MpDumpSecJrnl(A<ushort>._, A<string>._, A<StringBuilder>._))
                .Invokes((IFakeObjectCall call) => {
                    // Writes a one-tag CALI NVDS image to the path the caller chose and reports
                    // ratchet value 5 by appending "5" to the StringBuilder. The file is
                    // registered for cleanup because the caller created its name.
                    string file = (string)call.Arguments[1];
                    StringBuilder ratchet = (StringBuilder)call.Arguments[2];
                    var temp_nvds = new NVDSFile();
                    temp_nvds.OverwriteTag(new TLV(NvdsTags.CALI, 6, new byte[] { 0x00 }), false, -1);
                    temp_nvds.ToTmpFile(file, 0);
                    _temp_files.Add(file);
                    _dump_ratchet_value = 5;
                    ratchet.Append(_dump_ratchet_value.ToString());
                }).Returns(true);

            // MpPushSecJrnl → reconstruct ProgramSecureJournalTag entries
            A.CallTo(() => _clib.MpPushSecJrnl(A<ushort>._, A<string>._, A<int>._))
                .Invokes((IFakeObjectCall call) => {
                    // Rebuilds the secure-journal tags a push would write. The file is loaded
                    // twice: once at the dumped ratchet value to collect the tags flagged
                    // _boRatchetProtect, and once at the caller's max status. Tags from the second
                    // load are recorded unless their tag byte is in the reserved set from the
                    // first load.
                    string file = (string)call.Arguments[1];
                    int max_status = (int)call.Arguments[2];
                    var nvds = NVDSFile.load_serjrnl_file(file, _dump_ratchet_value);
                    var reserved = new HashSet<byte>(nvds.Tags
                        .Where(t => t._boRatchetProtect)
                        .Select(t => (byte)t.Tag));
                    var filtered = NVDSFile.load_serjrnl_file(file, max_status);
                    foreach (var tag in filtered.Tags)
                    {
                        if (reserved.Contains((byte)tag.Tag)) { continue; }
                        // The value is cloned, so the recorded bytes stay fixed whatever happens
                        // to the loaded tag afterward.
                        _reconstructed_a.Add(new ProgramSecureJournalTag
                        {
                            tag = (byte)tag.Tag,
                            status = tag._status,
                            data = (byte[])tag.Value.Clone(),
                            locked = tag._boRatchetProtect,
                        });
                    }
                }).Returns(true);

            // MpSetOtpAtm33 → reconstruct ProgramHwOtpBits from hw_otp_indexes array
            A.CallTo(() => _clib.MpSetOtpAtm33(A<ushort>._, A<bool>._, A<bool>._, A<bool>._, A<byte[]>._, A<byte>._))
                .Invokes((IFakeObjectCall call) => {
                    // Argument 4 is an index array and argument 5 the number of valid entries;
                    // only that many leading indexes are recorded. Example: array { 0x18, 0x19,
                    // 0x00, ... } with count 2 records 0x18 and 0x19.
                    var hw_otp_indexes = (byte[])call.Arguments[4];
                    var val_bit_num = (byte)call.Arguments[5];
                    _reconstructed_a.Add(new ProgramHwOtpBits
                    {
                        indexes = hw_otp_indexes.Take(val_bit_num).ToList()
                    });
                }).Returns(true);

            // MpProgramAtm → extract non-NVDS bins from .atm (FW burn from .atm)
            A.CallTo(() => _clib.MpProgramAtm(
                A<ushort>._, A<string>._, A<string>._, A<UserBinFileFrom>._,
                A<bool>._, A<bool>._, A<string>._, A<bool>._, A<bool>._, A<string>._, A<bool>._, A<bool>._))
                .Invokes((IFakeObjectCall call) => {
                    // Records every bin of the faked .atm list except NVDS. In the legacy run the
                    // NVDS region therefore has to come from another recorded call, such as the
                    // Atm_MpProgramRRamNvdsToDUT fake below.
                    string atm_file = (string)call.Arguments[1];
                    var fw_map = new List<ProgramInfo>();
                    _clib.GetBinsFromAtm(out fw_map, atm_file);
                    foreach (var b in fw_map)
                    {
                        if (b.bin_name != "NVDS")
                        {
                            _reconstructed_a.Add(b);
                        }
                    }
                }).Returns(true);

                // Atm_MpProgramRRamNvdsToDUT → reconstruct NVDS with explicit bdaddress path
            A.CallTo(() => _clib.Atm_MpProgramRRamNvdsToDUT(A<ushort>._, A<string>._, A<uint>._))
                .Invokes((IFakeObjectCall call) => {
                    // Argument 1 is the NVDS file and argument 2 its start address. The start
                    // becomes both bin and region address, with region size and storage base 0, so
                    // a second-path NVDS entry matches only with those same values.
                    string file_nvds = (string)call.Arguments[1];
                    uint nvds_start = (uint)call.Arguments[2];
                    _reconstructed_a.Add(new ProgramInfo
                    {
                        bin_name = "NVDS", write_type = "Rram",
                        bin_addr = nvds_start, region_start = nvds_start, region_size = 0u, storage_base_address = 0u,
                        bin_file = file_nvds,
                    });
                }).Returns(true);
        }

        // ------------------------------------------------------------------
        //                      Per-path execution
        // ------------------------------------------------------------------

        private List<OpenocdInfo> run_path_a(TestInputs inputs)
        {
            // Cleared again so the legacy capture holds only this run.
            _reconstructed_a = new List<OpenocdInfo>();

            var dev = new MPItemCollection
            {
                Index = 0,
                DevId = inputs.device_id,
                shared_context = inputs.shared_context,
                st_storage = inputs.st_storage,
                st_test = inputs.st_test,
                st_others = inputs.st_others,
                RomVersion = inputs.rom_version,
            };

            // The reporter only receives progress through report_func; nothing from it is
            // compared.
            var reporter = new MockMPItemCollectionReport();
            string fw = inputs.st_storage.programming.FlashFwPath;
            // Log name for each burn task; device 1 gives "(0001)".
            string showName = string.Format("({0:d4})", inputs.device_id);

            // Chooses the legacy programming call. download_nvds is true only when the firmware
            // path is null or empty and pending NVDS tags exist. With firmware present, the tag
            // check in the first branch's third clause selects firmware plus NVDS. Example: base
            // inputs give download_fw true, download_nvds false and one pending tag, so
            // running_programming_fw_nvds runs.
            bool download_fw = File.Exists(fw);
            bool download_nvds = inputs.shared_context.nvds_pending_burn != null
                              && inputs.shared_context.nvds_pending_burn.Tags != null
                              && inputs.shared_context.nvds_pending_burn.Tags.Count > 0
                              && string.IsNullOrEmpty(fw);
            bool is_zephyr_atm = inputs.st_storage.programming.is_zephyr_atm;

            if (download_fw && (download_nvds || is_zephyr_atm
                || (inputs.shared_context.nvds_pending_burn != null
                    && inputs.shared_context.nvds_pending_burn.Tags != null
                    && inputs.shared_context.nvds_pending_burn.Tags.Count > 0)))
            {
                // Param holds, in order, the report callback, firmware path, user bin path and
                // user bin source.
                var err = new MPItem(inputs.device_id, 0, ExecuteSituation.Always) { Param = new object[] {
                    new TaskItemReport(reporter.report_func), fw, inputs.st_storage.programming.UserBinFilePath,
                    inputs.st_storage.programming.user_bin_file_from }};
                // Failing results stop the case here, so a mismatch in the capture never hides a
                // failed legacy call.
                var r = dev.running_programming_fw_nvds(err);
                Assert.True(r.is_pass, string.Format("Path A running_programming_fw_nvds failed: {0}", r));
            }
            else if (download_fw)
            {
                var err = new MPItem(inputs.device_id, 0, ExecuteSituation.Always) { Param = new object[] {
                    new TaskItemReport(reporter.report_func), fw, inputs.st_storage.programming.UserBinFilePath,
                    inputs.st_storage.programming.user_bin_file_from }};
                var r = dev.running_programming_fw(err);
                Assert.True(r.is_pass, string.Format("Path A running_programming_fw failed: {0}", r));
            }
            else if (download_nvds)
            {
                // The NVDS-only call takes the report callback and the whole storage settings
                // instead.
                var err = new MPItem(inputs.device_id, 0, ExecuteSituation.Always) { Param = new object[] {
                    new TaskItemReport(reporter.report_func), inputs.st_storage }};
                var r = dev.running_programming_nvds(err);
                Assert.True(r.is_pass, string.Format("Path A running_programming_nvds failed: {0}", r));
            }

            // The secure-journal data task runs after programming on every legacy run, with no
            // settings check here. Its recorded entries come from the MpDumpSecJrnl and
            // MpPushSecJrnl fakes if it calls them.
            var sec = new TaskBurnSecJrnlData();
            sec.shared_context = inputs.shared_context;
            sec.set_logger(MPLoggerService.Main, MPLoggerService.LOG(showName));
            sec.mp_item = new MPItem(inputs.device_id, 0, ExecuteSituation.Always) { RunPageWordsFromSetting = "SecJrnlData" };
            // Each task gets its own wrapper from make_setting, but all wrappers point at this
            // run's setting objects.
            var er = sec.set_parameter(make_setting(inputs));
            Assert.True(er.is_pass, string.Format("Path A TaskBurnSecJrnlData.set_parameter failed: {0}", er));
            var sr = sec.run();
            Assert.True(sr.is_pass, string.Format("Path A TaskBurnSecJrnlData.run failed: {0}", sr));

            // The secure-journal file task runs only when it is enabled and a file path is set.
            if (inputs.st_test.burn_sec_jrnl_file.IsTest && !string.IsNullOrEmpty(inputs.st_test.burn_sec_jrnl_file.sec_jrnl_bin))
            {
                var sec_file = new TaskBurnSecJrnlFile();
                sec_file.shared_context = inputs.shared_context;
                sec_file.set_logger(MPLoggerService.Main, MPLoggerService.LOG(showName));
                sec_file.mp_item = new MPItem(inputs.device_id, 0, ExecuteSituation.Always) { RunPageWordsFromSetting = "SecJrnlFile" };
                var er2 = sec_file.set_parameter(make_setting(inputs));
                Assert.True(er2.is_pass, string.Format("Path A TaskBurnSecJrnlFile.set_parameter failed: {0}", er2));
                var sr2 = sec_file.run();
                Assert.True(sr2.is_pass, string.Format("Path A TaskBurnSecJrnlFile.run failed: {0}", sr2));
            }

            // The HW OTP task runs only when it is enabled and at least one index is configured.
            if (inputs.st_test.burn_hw_otp.IsTest && inputs.st_test.burn_hw_otp.HwOtp.Count > 0)
            {
                var otp = new TaskBurnHwOtp();
                otp.shared_context = inputs.shared_context;
                otp.set_logger(MPLoggerService.Main, MPLoggerService.LOG(showName));
                otp.mp_item = new MPItem(inputs.device_id, 0, ExecuteSituation.Always) { RunPageWordsFromSetting = "HwOtp" };
                var er3 = otp.set_parameter(make_setting(inputs));
                Assert.True(er3.is_pass, string.Format("Path A TaskBurnHwOtp.set_parameter failed: {0}", er3));
                var sr3 = otp.run();
                Assert.True(sr3.is_pass, string.Format("Path A TaskBurnHwOtp.run failed: {0}", sr3));
            }

            // Entries from every recorded call of this run, in call order; the comparison ignores
            // that order.
            return _reconstructed_a;
        }

        private List<OpenocdInfo> run_path_b(TestInputs inputs)
        {
            // Cleared so a stale capture cannot satisfy the NotNull check below.
            _infos_b = null;
            _in_path_b = true;
            try
            {
                // One task covers what the legacy run did in several steps; its output is taken
                // only from what reaches MpProgramBins.
                var program_device = new TaskProgramDevice();
                program_device.shared_context = inputs.shared_context;
                var r = program_device.set_parameter(make_setting(inputs));
                Assert.True(r.is_pass, string.Format("TaskProgramDevice.set_parameter failed: {0}", r));
                var rr = program_device.run();
                Assert.True(rr.is_pass, string.Format("TaskProgramDevice.run failed: {0}", rr));
            }
            finally
            {
                // Reset in finally so the flag is cleared even when an assertion above throws.
                _in_path_b = false;
            }

            // Fails the case if the task never called MpProgramBins.
            Assert.NotNull(_infos_b);
            return _infos_b;
        }

        // ------------------------------------------------------------------
        //                       Collection assertion
        // ------------------------------------------------------------------

        private void assert_equivalent(List<OpenocdInfo> infos_a, List<OpenocdInfo> infos_b)
        {
            // ProgramInfo and secure-journal entries are compared as multisets of value keys, so
            // order is ignored but duplicates count. Entries of any other OpenocdInfo type are not
            // compared.
            assert_same_multiset(
                infos_a.OfType<ProgramInfo>().Select(program_info_key),
                infos_b.OfType<ProgramInfo>().Select(program_info_key),
                "ProgramInfo");

            assert_same_multiset(
                infos_a.OfType<ProgramSecureJournalTag>().Select(sec_jrnl_key),
                infos_b.OfType<ProgramSecureJournalTag>().Select(sec_jrnl_key),
                "ProgramSecureJournalTag");

            // HW OTP indexes from all ProgramHwOtpBits objects are merged into one set per side,
            // so order, duplicates and grouping are ignored. Example: A = {0x18, 0x19} and B =
            // {0x19, 0x18, 0x18} pass.
            var hw_otp_a = new HashSet<byte>(infos_a.OfType<ProgramHwOtpBits>().SelectMany(x => x.indexes));
            var hw_otp_b = new HashSet<byte>(infos_b.OfType<ProgramHwOtpBits>().SelectMany(x => x.indexes));
            Assert.True(hw_otp_a.SetEquals(hw_otp_b),
                "HwOtp indexes differ.\nA=" + string.Join(",", hw_otp_a) + "\nB=" + string.Join(",", hw_otp_b));
        }

        /// <summary>
        /// Value key over name, write type, the four addresses and the file identity, joined by '|'
        /// in fixed order. Objects built separately by the two runs compare equal when these match.
        /// Example: APP at 0x15000 renders its bin address as 0x00015000.
        /// </summary>
        private string program_info_key(ProgramInfo p)
        {
            return string.Join("|", new[]
            {
                p.bin_name,
                p.write_type,
                string.Format("0x{0:X8}", p.bin_addr),
                string.Format("0x{0:X8}", p.region_start),
                string.Format("0x{0:X8}", p.region_size),
                string.Format("0x{0:X8}", p.storage_base_address),
                file_identity(p.bin_file),
            });
        }

        /// <summary>
        /// Tag and status as two hex digits, lock state as a word, and data as dash-separated hex
        /// bytes; null data is treated as no bytes.
        /// </summary>
        private string sec_jrnl_key(ProgramSecureJournalTag t)
        {
            return string.Join("|", new[]
            {
                string.Format("0x{0:X2}", t.tag),
                string.Format("0x{0:X2}", t.status),
                t.locked ? "locked" : "unlocked",
                BitConverter.ToString(t.data ?? new byte[0]),
            });
        }

        /// <summary>
        /// Existing files are identified by content rather than path, because each run makes its
        /// own temp files under different names. Paths that do not exist, such as the faked
        /// app.bin, fall back to the path text.
        /// </summary>
        private string file_identity(string path)
        {
            if (string.IsNullOrEmpty(path)) { return "<empty>"; }
            if (!File.Exists(path)) { return "path:" + path; }
            return "bytes:" + BitConverter.ToString(File.ReadAllBytes(path));
        }

        /// <summary>
        /// Compares counts over the union of keys, so a key missing on one side counts 0 there.
        /// Example: A {k:2} and B {k:1, m:1} fails on k or on m, whichever the hash set yields
        /// first, with both counts in the message. expected is reported as A and actual as B.
        /// </summary>
        private void assert_same_multiset(IEnumerable<string> expected, IEnumerable<string> actual, string label)
        {
            var exp_counts = to_counts(expected);
            var act_counts = to_counts(actual);

            var all = new HashSet<string>(exp_counts.Keys);
            all.UnionWith(act_counts.Keys);

            foreach (var key in all)
            {
                int exp = exp_counts.ContainsKey(key) ? exp_counts[key] : 0;
                int act = act_counts.ContainsKey(key) ? act_counts[key] : 0;
                Assert.True(exp == act,
                    string.Format("{0} differs for {1}. A count={2}, B count={3}", label, key, exp, act));
            }
        }

        /// <summary>
        /// Occurrence count per distinct string; a repeated string increments its existing entry.
        /// </summary>
        private Dictionary<string, int> to_counts(IEnumerable<string> items)
        {
            var d = new Dictionary<string, int>();
            foreach (var item in items)
            {
                if (!d.ContainsKey(item)) { d[item] = 0; }
                d[item]++;
            }
            return d;
        }

        // ------------------------------------------------------------------
        //                           Case driver
        // ------------------------------------------------------------------

        private void assert_paths_equivalent(string case_id, Func<TestInputs> arrange)
        {
            // setup_clib_mock runs before each arrange call, so overrides configured inside
            // arrange, as in case 16, come after the defaults and win. arrange runs once per path,
            // giving each run its own inputs and temp files; any static MPSetting values it sets
            // are simply set again.
            setup_clib_mock();
            var inputs_a = arrange();
            var infos_a = run_path_a(inputs_a);

            setup_clib_mock();
            var inputs_b = arrange();
            var infos_b = run_path_b(inputs_b);

            // The report is written before the assertion, so it exists for a failing case too.
            write_equivalence_report(case_id, inputs_b, infos_a, infos_b);

            assert_equivalent(infos_a, infos_b);
        }

        // ------------------------------------------------------------------
        //                  Equivalence Report (documentation)
        // ------------------------------------------------------------------

        private static string find_report_dir()
        {
            // Walk up from the current working directory until we find a folder
            // that looks like the repo root (contains .augment and docs/).
            string cwd = Environment.CurrentDirectory;
            // Climbs at most ten levels from the working directory, looking for a folder with both
            // .augment and docs subfolders. The walk stops early at the root, where
            // GetDirectoryName returns null.
            for (int i = 0; i < 10; i++)
            {
                if (Directory.Exists(Path.Combine(cwd, ".augment"))
                    && Directory.Exists(Path.Combine(cwd, "docs")))
                {
                    return Path.Combine(cwd, "docs", "equivalence-test-report");
                }
                string parent = Path.GetDirectoryName(cwd);
                if (parent == null || parent == cwd) { break; }
                cwd = parent;
            }
            // Fallback: docs folder in the parent of the unit-test assembly directory
            string asm_dir = Path.GetDirectoryName(typeof(TaskProgramDevice_EquivalenceTest_UT).Assembly.Location)
                ?? Environment.CurrentDirectory;
            // Fallback based on the assembly location: docs/equivalence-test-report under the
            // assembly directory's parent. GetFullPath resolves the ".." segment.
            return Path.GetFullPath(Path.Combine(asm_dir, "..", "docs", "equivalence-test-report"));
        }

        private void write_equivalence_report(string case_id, TestInputs inputs_b,
            List<OpenocdInfo> infos_a, List<OpenocdInfo> infos_b)
        {
            // Builds one Markdown file per case, case_<id>.md, replacing any earlier one. It
            // contains the second run's inputs, both ProgramInfo tables, the secure-journal keys,
            // the OTP index sets and the multiset diff.
            try
            {
                string dir = find_report_dir();

                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "case_" + case_id + ".md");

                var sb = new StringBuilder();
                sb.AppendLine("# Equivalence Report: case " + case_id);
                sb.AppendLine(string.Format("Generated: {0:yyyy-MM-dd HH:mm:ss}", DateTime.Now));
                sb.AppendLine();

                // Only the second run's inputs are shown; both runs come from the same
                // arrangement.
                append_context_section(sb, inputs_b);

                sb.AppendLine("## Path A (Legacy) — ProgramInfo");
                append_program_info_table(sb, infos_a);
                sb.AppendLine();

                sb.AppendLine("## Path B (Refactored) — ProgramInfo");
                append_program_info_table(sb, infos_b);
                sb.AppendLine();

                sb.AppendLine("## SecureJournal Tags");
                append_sec_jrnl_table(sb, infos_a, infos_b);
                sb.AppendLine();

                sb.AppendLine("## HW OTP Indexes");
                // Same merged-set view that assert_equivalent uses, so the report shows what was
                // checked.
                var otp_a = new HashSet<byte>(infos_a.OfType<ProgramHwOtpBits>().SelectMany(x => x.indexes));
                var otp_b = new HashSet<byte>(infos_b.OfType<ProgramHwOtpBits>().SelectMany(x => x.indexes));
                sb.AppendLine("- Path A: [" + string.Join(", ", otp_a) + "]");
                sb.AppendLine("- Path B: [" + string.Join(", ", otp_b) + "]");
                sb.AppendLine();

                sb.AppendLine("## Diff (ProgramInfo multiset)");
                append_multiset_diff(sb,
                    infos_a.OfType<ProgramInfo>().Select(program_info_key),
                    infos_b.OfType<ProgramInfo>().Select(program_info_key));

                // Any failure while building or writing lands in the empty catch below, so the
                // report can never fail a case.
                File.WriteAllText(file, sb.ToString());
            }
            catch (Exception)
            {
                // Report writing is best-effort for documentation purposes.
                // Do not fail the actual equivalence assertion.
            }
        }

        /// <summary>
        /// Lists the settings and shared-context values the single task is given, one "- name:
        /// value" line each. File paths show only the file name, and empty values show a
        /// placeholder.
        /// </summary>
        private void append_context_section(StringBuilder sb, TestInputs inputs)
        {
            sb.AppendLine("## ProgramDeviceContext (Path B inputs)");
            sb.AppendLine();

            sb.AppendLine("### From SettingObjectForParallelTask / MPStStorage");
            var prog = inputs.st_storage.programming;
            var nvds_tags = inputs.st_storage.FlashNvdsTags;
            var cal = inputs.st_test.XtalCal;
            var sec_file = inputs.st_test.burn_sec_jrnl_file;
            var otp = inputs.st_test.burn_hw_otp;
            var perm = inputs.st_storage.permanent_data;

            sb.AppendLine("- fw_file_path: " + (string.IsNullOrEmpty(prog.FlashFwPath) ? "(none)" : Path.GetFileName(prog.FlashFwPath)));
            sb.AppendLine("- user_bin_file_path: " + (string.IsNullOrEmpty(prog.UserBinFilePath) ? "(empty)" : prog.UserBinFilePath));
            sb.AppendLine(string.Format("- user_bin_from: {0}", prog.user_bin_file_from));
            sb.AppendLine(string.Format("- nvds_start: 0x{0:X8}", prog.TypingNvdsStart));
            sb.AppendLine(string.Format("- nvds_size: 0x{0:X8}", prog.TypingNvdsSize));
            sb.AppendLine(string.Format("- is_write_bdaddress: {0}", nvds_tags.IsWriteBdaddress));
            sb.AppendLine(string.Format("- flash_nvds_method: {0}", nvds_tags.Method));
            sb.AppendLine(string.Format("- is_write_devname: {0}", nvds_tags.IsWriteDevname));
            // AcquireName's result is shown as is, or (none) when null or empty.
            string devname = nvds_tags.AcquireName();
            sb.AppendLine("- devname: " + (string.IsNullOrEmpty(devname) ? "(none)" : devname));
            sb.AppendLine(string.Format("- xtal_cal_is_test: {0}", cal.IsTest));
            sb.AppendLine(string.Format("- xtal_cal_write_to_cali_data: {0}", cal.WriteToCaliData));
            sb.AppendLine(string.Format("- fixed_cap: 0x{0:X8}", cal.fixed_cap));
            sb.AppendLine(string.Format("- burn_sec_jrnl_file_enabled: {0}", sec_file.IsTest));
            sb.AppendLine("- sec_jrnl_file_path: " + (string.IsNullOrEmpty(sec_file.sec_jrnl_bin) ? "(none)" : Path.GetFileName(sec_file.sec_jrnl_bin)));
            sb.AppendLine(string.Format("- hw_otp_enabled: {0}", otp.IsTest));
            sb.AppendLine("- hw_otp_indexes: [" + string.Join(", ", otp.HwOtp) + "]");
            sb.AppendLine(string.Format("- fixed_32k_cap: 0x{0:X4}", perm.fixed_32k_cap));
            sb.AppendLine("- secjrnl_rule: " + format_secjrnl_rule(perm.secjrnl_rule));
            sb.AppendLine(string.Format("- battery_setting: {0}", inputs.st_others.battery_setting));
            sb.AppendLine(string.Format("- is_use_ram_code: {0}", prog.IsUseRamCode));
            sb.AppendLine(string.Format("- erase_fully_flash: {0}", prog.EraseFullyFlash));
            sb.AppendLine(string.Format("- rom_version: {0}", inputs.rom_version));
            sb.AppendLine(string.Format("- device_id: {0}", inputs.device_id));
            sb.AppendLine();

            sb.AppendLine("### From SharedContext");
            var ctx = inputs.shared_context;
            sb.AppendLine(string.Format("- cap: 0x{0:X2}", ctx.cap));
            // A null list is shown as count 0.
            int add_nvds_count = ctx.addition_permanent_nvds != null ? ctx.addition_permanent_nvds.Count : 0;
            sb.AppendLine(string.Format("- addition_permanent_nvds: count={0}", add_nvds_count));
            // Only the length of the calibration result is shown, not its bytes.
            sb.AppendLine("- lna_tia_cali_result: " + (ctx.lna_tia_cali_result == null
                ? "null"
                : string.Format("byte[{0}]", ctx.lna_tia_cali_result.Length)));
            sb.AppendLine(string.Format("- chip_type: {0}", ctx.chip_type));
            sb.AppendLine();
        }

        /// <summary>
        /// Summarises the lock and skip defaults, then lists in hex each extended rule's tag whose
        /// setting differs from the default. Example: lock default on, skip default off, and one
        /// extended rule for tag 0x1A with lock off and skip off gives "Lock:On[ext:1A], Skip when
        /// exists:Off".
        /// </summary>
        private static string format_secjrnl_rule(SecJrnlRules rule)
        {
            if (rule == null) { return "(null)"; }
            var needLockExt = new List<string>();
            var skipExt = new List<string>();
            if (rule.extend_rules != null)
            {
                foreach (var ext in rule.extend_rules)
                {
                    if (ext.is_need_lock != rule.is_default_need_lock) { needLockExt.Add(ext.tag.ToString("X2")); }
                    if (ext.is_skip_when_exist != rule.is_default_skip_when_exist) { skipExt.Add(ext.tag.ToString("X2")); }
                }
            }
            string lockPart = (rule.is_default_need_lock ? "On" : "Off") + (needLockExt.Count > 0 ? "[ext:" + string.Join(",", needLockExt) + "]" : "");
            string skipPart = (rule.is_default_skip_when_exist ? "On" : "Off") + (skipExt.Count > 0 ? "[ext:" + string.Join(",", skipExt) + "]" : "");
            return "Lock:" + lockPart + ", Skip when exists:" + skipPart;
        }

        /// <summary>
        /// One row per ProgramInfo, in capture order. storage_base_address is not a column,
        /// although it is part of the comparison key.
        /// </summary>
        private void append_program_info_table(StringBuilder sb, List<OpenocdInfo> infos)
        {
            var list = infos.OfType<ProgramInfo>().ToList();
            // A placeholder replaces a table with no rows.
            if (list.Count == 0)
            {
                sb.AppendLine("_(empty)_");
                return;
            }
            sb.AppendLine("| name | write_type | bin_addr | region_start | region_size | file_identity |");
            sb.AppendLine("|---|---|---|---|---|---|");
            foreach (var p in list)
            {
                sb.AppendLine("| " + p.bin_name + " | " + p.write_type
                    + string.Format(" | 0x{0:X8}", p.bin_addr)
                    + string.Format(" | 0x{0:X8}", p.region_start)
                    + string.Format(" | 0x{0:X8} | {1} |", p.region_size, file_identity(p.bin_file)));
            }
        }

        /// <summary>
        /// Lists both runs' keys side by side without diffing them.
        /// </summary>
        private void append_sec_jrnl_table(StringBuilder sb, List<OpenocdInfo> infos_a, List<OpenocdInfo> infos_b)
        {
            var sec_a = infos_a.OfType<ProgramSecureJournalTag>().Select(sec_jrnl_key).ToList();
            var sec_b = infos_b.OfType<ProgramSecureJournalTag>().Select(sec_jrnl_key).ToList();
            sb.AppendLine("- Path A: [" + string.Join(", ", sec_a) + "]");
            sb.AppendLine("- Path B: [" + string.Join(", ", sec_b) + "]");
        }

        /// <summary>
        /// Same counting as assert_same_multiset, but each differing key is written as a line
        /// instead of failing. A placeholder marks the case with no difference.
        /// </summary>
        private void append_multiset_diff(StringBuilder sb, IEnumerable<string> expected, IEnumerable<string> actual)
        {
            var exp_counts = to_counts(expected);
            var act_counts = to_counts(actual);
            var all = new HashSet<string>(exp_counts.Keys);
            all.UnionWith(act_counts.Keys);

            bool has_diff = false;
            foreach (var key in all)
            {
                int exp = exp_counts.ContainsKey(key) ? exp_counts[key] : 0;
                int act = act_counts.ContainsKey(key) ? act_counts[key] : 0;
                if (exp != act)
                {
                    sb.AppendLine(string.Format("- `{0}`: A={1}, B={2}", key, exp, act));
                    has_diff = true;
                }
            }
            if (!has_diff)
            {
                sb.AppendLine("_(empty — paths are equivalent)_");
            }
        }

        // ==================================================================
        // Seed scenarios
        // ==================================================================

        [Fact]
        public void case_01_atm_fw_nvds_baseline_paths_are_equivalent()
        {
            // Perth .atm baseline with crystal calibration writing to calibration data, a BD
            // address written to the calibration area, and two HW OTP indexes.
            assert_paths_equivalent("01_atm_fw_nvds_baseline", () =>
            {
                var inputs = make_base_inputs(ROM_VERSION.Perth, ".atm");
                inputs.shared_context.cap = 0x42;
                inputs.shared_context.bd_address = new byte[] { 1, 2, 3, 4, 5, 6 };
                inputs.st_test.XtalCal.IsTest = true;
                inputs.st_test.XtalCal.WriteToCaliData = true;
                // The calibration switches are set both in this run's settings and in the static
                // singleton, which the constructor resets for the next case.
                MPSetting.Inst.test.XtalCal.IsTest = true;
                MPSetting.Inst.test.XtalCal.WriteToCaliData = true;
                inputs.st_storage.FlashNvdsTags.IsWriteBdaddress = NVDSTags.WriteBdaTarget.CaliDataArea;
                inputs.st_test.burn_hw_otp.IsTest = true;
                inputs.st_test.burn_hw_otp.HwOtp.Add(0x18);
                inputs.st_test.burn_hw_otp.HwOtp.Add(0x19);
                return inputs;
            });
        }

        [Fact]
        public void case_02_atm_fw_nvds_paris_b0_paths_are_equivalent()
        {
            // Same as case 01, but for Paris_B0 and without HW OTP.
            assert_paths_equivalent("02_atm_fw_nvds_paris_b0", () =>
            {
                var inputs = make_base_inputs(ROM_VERSION.Paris_B0, ".atm");
                inputs.shared_context.cap = 0x30;
                inputs.shared_context.bd_address = new byte[] { 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff };
                inputs.st_test.XtalCal.IsTest = true;
                inputs.st_test.XtalCal.WriteToCaliData = true;
                MPSetting.Inst.test.XtalCal.IsTest = true;
                MPSetting.Inst.test.XtalCal.WriteToCaliData = true;
                inputs.st_storage.FlashNvdsTags.IsWriteBdaddress = NVDSTags.WriteBdaTarget.CaliDataArea;
                return inputs;
            });
        }

        [Fact]
        public void case_18_atm_fw_nvds_extnvds_rules_paths_are_equivalent()
        {
            // Adds one permanent NVDS tag and a 48-byte calibration result with its first two
            // bytes set.
            assert_paths_equivalent("18_atm_fw_nvds_extnvds_rules", () =>
            {
                var inputs = make_base_inputs(ROM_VERSION.Perth, ".atm");
                inputs.shared_context.addition_permanent_nvds.Add(
                    new TLV(NvdsTags.DEVNAME, 6, new byte[] { 0x54, 0x65, 0x73, 0x74 }));
                inputs.shared_context.lna_tia_cali_result = new byte[48];
                inputs.shared_context.lna_tia_cali_result[0] = 0x01;
                inputs.shared_context.lna_tia_cali_result[1] = 0x02;
                return inputs;
            });
        }

        /// <summary>
        /// Tag and data for one entry of a generated secure-journal file.
        /// </summary>
        private class SecJrnlEntry
        {
            public NvdsTags tag;
            public byte[] data;
        }

        private SecJrnlEntry sec_jrnl_entry(NvdsTags tag, byte[] data)
        {
            return new SecJrnlEntry { tag = tag, data = data };
        }

        /// <summary>
        /// Writes the entries into a new NVDS image at a temp path ending in .nvds and registers it
        /// for cleanup.
        /// </summary>
        private string make_temp_sec_jrnl_file(params SecJrnlEntry[] entries)
        {
            var nvds = new NVDSFile();
            foreach (var entry in entries)
            {
                nvds.OverwriteTag(new TLV(entry.tag, 6, entry.data), false, -1);
            }
            string raw = Path.GetTempFileName();
            File.Delete(raw);
            string path = raw + ".nvds";
            nvds.ToTmpFile(path, 0);
            _temp_files.Add(path);
            return path;
        }

        /// <summary>
        /// Partition-map .atm with an empty map and a bin list holding only APP, with no NVDS
        /// region.
        /// </summary>
        private void override_zephyr_no_factory_data_mock()
        {
            A.CallTo(() => _clib.GetAtmFileInfor(A<string>._))
                .Returns(new AtmFile { is_zephyr = true, has_rram = true, partition_map = new Dictionary<string, string>() });

            var dummy = new List<ProgramInfo>
            {
                new ProgramInfo { bin_name = "APP", write_type = "Rram", bin_file = "app.bin", bin_addr = 0x00015000 },
            };
            A.CallTo(() => _clib.GetBinsFromAtm(out dummy, A<string>._))
                .Returns(true).AssignsOutAndRefParameters(dummy);
        }

        [Fact]
        public void case_13_atm_zephyr_perth_no_factory_data_paths_are_equivalent()
        {
            // Configured step by step rather than through assert_paths_equivalent: defaults, then
            // the override, then inputs, for each run in turn.
            setup_clib_mock();
            override_zephyr_no_factory_data_mock();
            var inputs_a = make_base_inputs(ROM_VERSION.Perth, ".atm");
            var infos_a = run_path_a(inputs_a);

            setup_clib_mock();
            override_zephyr_no_factory_data_mock();
            var inputs_b = make_base_inputs(ROM_VERSION.Perth, ".atm");
            var infos_b = run_path_b(inputs_b);

            write_equivalence_report("13_atm_zephyr_perth_no_factory_data", inputs_b, infos_a, infos_b);
            assert_equivalent(infos_a, infos_b);
        }

        private void override_zephyr_erase_factory_data_mock()
        {
            // Map values come from uint.ToString(), so they are decimal: FACTORY_DATA_ADDR 0x5000
            // becomes "20480" and 0x1000 becomes "4096". The erase block size uses the same value
            // as the region size.
            A.CallTo(() => _clib.GetAtmFileInfor(A<string>._))
                .Returns(new AtmFile
                {
                    is_zephyr = true,
                    has_rram = true,
                    partition_map = new Dictionary<string, string>
                    {
                        { "FACTORY_DATA_START", FACTORY_DATA_ADDR.ToString() },
                        { "FACTORY_DATA_SIZE", FACTORY_DATA_SIZE_VAL.ToString() },
                        { "ERASE_BLOCK_SIZE", FACTORY_DATA_SIZE_VAL.ToString() },
                    }
                });

            var dummy = new List<ProgramInfo>
            {
                new ProgramInfo { bin_name = "APP", write_type = "Rram", bin_file = "app.bin", bin_addr = 0x00015000 },
            };
            A.CallTo(() => _clib.GetBinsFromAtm(out dummy, A<string>._))
                .Returns(true).AssignsOutAndRefParameters(dummy);

            // MpProgramAtm → all bins from .atm plus the factory_data erase region
            A.CallTo(() => _clib.MpProgramAtm(
                A<ushort>._, A<string>._, A<string>._, A<UserBinFileFrom>._,
                A<bool>._, A<bool>._, A<string>._, A<bool>._, A<bool>._, A<string>._, A<bool>._, A<bool>._))
                .Invokes((IFakeObjectCall call) => {
                    // Unlike the default handler, this records every bin plus an EraseRram
                    // FACTORY_DATA entry at 0x5000, size 0x1000, with no file. The second run must
                    // emit an erase entry with those same values to match.
                    string atm_file = (string)call.Arguments[1];
                    var fw_map = new List<ProgramInfo>();
                    _clib.GetBinsFromAtm(out fw_map, atm_file);
                    foreach (var b in fw_map)
                    {
                        _reconstructed_a.Add(b);
                    }
                    _reconstructed_a.Add(new ProgramInfo
                    {
                        bin_name = "FACTORY_DATA", write_type = "EraseRram",
                        bin_addr = FACTORY_DATA_ADDR, region_start = FACTORY_DATA_ADDR, region_size = FACTORY_DATA_SIZE_VAL, storage_base_address = 0u,
                        bin_file = "",
                    });
                }).Returns(true);
        }

        [Fact]
        public void case_14_atm_zephyr_erase_factory_data_with_map_paths_are_equivalent()
        {
            // Same sequence as case 13, with the factory data map.
            setup_clib_mock();
            override_zephyr_erase_factory_data_mock();
            var inputs_a = make_base_inputs(ROM_VERSION.Perth, ".atm");
            var infos_a = run_path_a(inputs_a);

            setup_clib_mock();
            override_zephyr_erase_factory_data_mock();
            var inputs_b = make_base_inputs(ROM_VERSION.Perth, ".atm");
            var infos_b = run_path_b(inputs_b);

            write_equivalence_report("14_atm_zephyr_erase_factory_data_with_map", inputs_b, infos_a, infos_b);
            assert_equivalent(infos_a, infos_b);
        }

        [Fact]
        public void case_09_mpbin_fw_nvds_baseline_paths_are_equivalent()
        {
            // Case 01's settings on a .mpbin file, so the legacy run goes through the
            // MpProgram_mpbin fake; one OTP index.
            assert_paths_equivalent("09_mpbin_fw_nvds_baseline", () =>
            {
                var inputs = make_base_inputs(ROM_VERSION.Perth, ".mpbin");
                inputs.shared_context.cap = 0x55;
                inputs.shared_context.bd_address = new byte[] { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60 };
                inputs.st_test.XtalCal.IsTest = true;
                inputs.st_test.XtalCal.WriteToCaliData = true;
                MPSetting.Inst.test.XtalCal.IsTest = true;
                MPSetting.Inst.test.XtalCal.WriteToCaliData = true;
                inputs.st_storage.FlashNvdsTags.IsWriteBdaddress = NVDSTags.WriteBdaTarget.CaliDataArea;
                inputs.st_test.burn_hw_otp.IsTest = true;
                inputs.st_test.burn_hw_otp.HwOtp.Add(0x1a);
                return inputs;
            });
        }

        [Fact]
        public void case_17_atm_fw_nvds_ts_dead_gate_paths_are_equivalent()
        {
            // Baseline with time-stamp writing turned on.
            assert_paths_equivalent("17_atm_fw_nvds_ts_dead_gate", () =>
            {
                var inputs = make_base_inputs(ROM_VERSION.Perth, ".atm");
                inputs.st_storage.calibration.IsWriteTimeStamp = true;
                return inputs;
            });
        }

        [Fact]
        public void case_20_atm_fw_nvds_combo_max_paths_are_equivalent()
        {
            // Most options at once: calibration, BD address, an extra NVDS tag, a calibration
            // result, a secure-journal file with one BDADDR entry and default locking off, two OTP
            // indexes and a battery setting.
            assert_paths_equivalent("20_atm_fw_nvds_combo_max", () =>
            {
                var inputs = make_base_inputs(ROM_VERSION.Perth, ".atm");
                inputs.shared_context.cap = 0x77;
                inputs.shared_context.bd_address = new byte[] { 0xde, 0xad, 0xbe, 0xef, 0xca, 0xfe };
                inputs.shared_context.lna_tia_cali_result = new byte[48];
                inputs.shared_context.lna_tia_cali_result[0] = 0x0a;
                inputs.shared_context.lna_tia_cali_result[1] = 0x0b;
                inputs.shared_context.addition_permanent_nvds.Add(
                    new TLV(NvdsTags.DEVNAME, 6, new byte[] { 0x58 }));
                inputs.st_test.XtalCal.IsTest = true;
                inputs.st_test.XtalCal.WriteToCaliData = true;
                MPSetting.Inst.test.XtalCal.IsTest = true;
                MPSetting.Inst.test.XtalCal.WriteToCaliData = true;
                inputs.st_storage.FlashNvdsTags.IsWriteBdaddress = NVDSTags.WriteBdaTarget.CaliDataArea;
                string sec_file = make_temp_sec_jrnl_file(
                    sec_jrnl_entry(NvdsTags.BDADDR, new byte[] { 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff, 0x11, 0x22 }));
                inputs.st_test.burn_sec_jrnl_file.IsTest = true;
                inputs.st_test.burn_sec_jrnl_file.sec_jrnl_bin = sec_file;
                inputs.st_storage.permanent_data.secjrnl_rule.is_default_need_lock = false;
                inputs.st_test.burn_hw_otp.IsTest = true;
                inputs.st_test.burn_hw_otp.HwOtp.Add(0x18);
                inputs.st_test.burn_hw_otp.HwOtp.Add(0x1a);
                inputs.st_others.battery_setting = BatterySetting.G1_8V_VBATLI;
                return inputs;
            });
        }

        [Fact]
        public void case_03_atm_fw_nvds_secjrnldata_off_paths_are_equivalent()
        {
            // Baseline with crystal calibration off in both this run's settings and the static
            // singleton.
            assert_paths_equivalent("03_atm_fw_nvds_secjrnldata_off", () =>
            {
                var inputs = make_base_inputs(ROM_VERSION.Perth, ".atm");
                inputs.st_test.XtalCal.IsTest = false;
                MPSetting.Inst.test.XtalCal.IsTest = false;
                MPSetting.Inst.test.XtalCal.WriteToCaliData = false;
                return inputs;
            });
        }

        [Fact]
        public void case_04_atm_fw_nvds_erase_full_paths_are_equivalent()
        {
            // Calibration on, with EraseFullyFlash set.
            assert_paths_equivalent("04_atm_fw_nvds_erase_full", () =>
            {
                var inputs = make_base_inputs(ROM_VERSION.Perth, ".atm");
                inputs.st_test.XtalCal.IsTest = true;
                inputs.st_test.XtalCal.WriteToCaliData = true;
                MPSetting.Inst.test.XtalCal.IsTest = true;
                MPSetting.Inst.test.XtalCal.WriteToCaliData = true;
                inputs.st_storage.programming.EraseFullyFlash = true;
                return inputs;
            });
        }

        [Fact]
        public void case_05_atm_fw_nvds_ram_code_paths_are_equivalent()
        {
            // Calibration on, with IsUseRamCode set.
            assert_paths_equivalent("05_atm_fw_nvds_ram_code", () =>
            {
                var inputs = make_base_inputs(ROM_VERSION.Perth, ".atm");
                inputs.st_test.XtalCal.IsTest = true;
                inputs.st_test.XtalCal.WriteToCaliData = true;
                MPSetting.Inst.test.XtalCal.IsTest = true;
                MPSetting.Inst.test.XtalCal.WriteToCaliData = true;
                inputs.st_storage.programming.IsUseRamCode = true;
                return inputs;
            });
        }

        [Fact]
        public void case_06_atm_fw_nvds_fixed_cap_paths_are_equivalent()
        {
            // Writes fixed capacitor value 0x20 instead of calibrating, set identically in the run
            // settings and in the singleton.
            assert_paths_equivalent("06_atm_fw_nvds_fixed_cap", () =>
            {
                var inputs = make_base_inputs(ROM_VERSION.Perth, ".atm");
                inputs.st_test.XtalCal.IsTest = true;
                inputs.st_test.XtalCal.WriteToCaliData = true;
                inputs.st_test.XtalCal.CalibrationOrWriteFixed = TestXtalCalibration.XtalAction.WriteFixed;
                inputs.st_test.XtalCal.fixed_cap = 0x20;
                MPSetting.Inst.test.XtalCal.IsTest = true;
                MPSetting.Inst.test.XtalCal.WriteToCaliData = true;
                MPSetting.Inst.test.XtalCal.CalibrationOrWriteFixed = TestXtalCalibration.XtalAction.WriteFixed;
                MPSetting.Inst.test.XtalCal.fixed_cap = 0x20;
                return inputs;
            });
        }

        [Fact]
        public void case_07_atm_fw_only_paths_are_equivalent()
        {
            // Firmware only, from the empty pending NVDS of make_fw_only_inputs.
            assert_paths_equivalent("07_atm_fw_only", () =>
            {
                return make_fw_only_inputs(ROM_VERSION.Perth, ".atm");
            });
        }

        [Fact]
        public void case_08_atm_fw_only_hwotp_paths_are_equivalent()
        {
            // Firmware only, plus one HW OTP index.
            assert_paths_equivalent("08_atm_fw_only_hwotp", () =>
            {
                var inputs = make_fw_only_inputs(ROM_VERSION.Perth, ".atm");
                inputs.st_test.burn_hw_otp.IsTest = true;
                inputs.st_test.burn_hw_otp.HwOtp.Add(0x18);
                return inputs;
            });
        }

        [Fact]
        public void case_10_mpbin_fw_only_battery_noop_paths_are_equivalent()
        {
            // .mpbin firmware only, with a battery setting.
            assert_paths_equivalent("10_mpbin_fw_only_battery_noop", () =>
            {
                var inputs = make_fw_only_inputs(ROM_VERSION.Perth, ".mpbin");
                inputs.st_others.battery_setting = BatterySetting.LE1_8V_VBATLI;
                return inputs;
            });
        }

        [Fact]
        public void case_12_nvds_only_parisB0_paths_are_equivalent()
        {
            assert_paths_equivalent("12_nvds_only_parisB0", () =>
            {
                // NVDS only, on Paris_B0, through running_programming_nvds in the legacy run.
                return make_nvds_only_inputs(ROM_VERSION.Paris_B0);
            });
        }

        [Fact]
        public void case_15_atm_fw_nvds_bda_only_paths_are_equivalent()
        {
            assert_paths_equivalent("15_atm_fw_nvds_bda_only", () =>
            {
                // BD address to the calibration area. Only the static calibration switch is set
                // here; this run's own setting is left as created.
                var inputs = make_base_inputs(ROM_VERSION.Perth, ".atm");
                inputs.shared_context.bd_address = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 };
                inputs.st_storage.FlashNvdsTags.IsWriteBdaddress = NVDSTags.WriteBdaTarget.CaliDataArea;
                MPSetting.Inst.test.XtalCal.IsTest = false;
                return inputs;
            });
        }

        [Fact]
        public void case_16_atm_fw_nvds_secjrnlfile_skip_existing_paths_are_equivalent()
        {
            assert_paths_equivalent("16_atm_fw_nvds_secjrnlfile_skip_existing", () =>
            {
                // The secure-journal file, the dumped journal and the existing context journal all
                // hold the same TEMPERATURE_CALI bytes, with skip-when-exists on.
                var inputs = make_base_inputs(ROM_VERSION.Perth, ".atm");
                string sec_file = make_temp_sec_jrnl_file(
                    sec_jrnl_entry(NvdsTags.TEMPERATURE_CALI, new byte[] { 0x01, 0x02, 0x03, 0x04 }));
                inputs.st_test.burn_sec_jrnl_file.IsTest = true;
                inputs.st_test.burn_sec_jrnl_file.sec_jrnl_bin = sec_file;
                inputs.st_storage.permanent_data.secjrnl_rule.is_default_skip_when_exist = true;
                // Configured inside arrange, which runs after setup_clib_mock, so this rule
                // replaces the default dump handler for this run.
                A.CallTo(() => _clib.MpDumpSecJrnl(A<ushort>._, A<string>._, A<StringBuilder>._))
                    .Invokes((IFakeObjectCall call) => {
                        string file = (string)call.Arguments[1];
                        StringBuilder ratchet = (StringBuilder)call.Arguments[2];
                        var temp_nvds = new NVDSFile();
                        temp_nvds.OverwriteTag(
                            new TLV(NvdsTags.TEMPERATURE_CALI, 6, new byte[] { 0x01, 0x02, 0x03, 0x04 }), false, -1);
                        temp_nvds.ToTmpFile(file, 0);
                        _temp_files.Add(file);
                        _dump_ratchet_value = 5;
                        ratchet.Append(_dump_ratchet_value.ToString());
                    }).Returns(true);
                var existing = new NVDSFile();
                existing.OverwriteTag(new TLV(NvdsTags.TEMPERATURE_CALI, 6, new byte[] { 0x01, 0x02, 0x03, 0x04 }), false, -1);
                // The context's journal is preloaded with the same tag as the file.
                inputs.shared_context.sec_jrnl = existing;
                return inputs;
            });
        }

        [Fact]
        public void case_19_atm_fw_only_secjrnlfile_paths_are_equivalent()
        {
            assert_paths_equivalent("19_atm_fw_only_secjrnlfile", () =>
            {
                // Firmware only, plus a secure-journal file with one BDADDR entry.
                var inputs = make_fw_only_inputs(ROM_VERSION.Perth, ".atm");
                string sec_file = make_temp_sec_jrnl_file(
                    sec_jrnl_entry(NvdsTags.BDADDR, new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 }));
                inputs.st_test.burn_sec_jrnl_file.IsTest = true;
                inputs.st_test.burn_sec_jrnl_file.sec_jrnl_bin = sec_file;
                return inputs;
            });
        }
    }
}
