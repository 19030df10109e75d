using Belrelin.DI;
using Belrelin.GUI;
using Belrelin.Lib;
using Belrelin.XML;
using System.IO;
using Xunit;

namespace Belrelin.Test.Jobs
{
    /// <summary>
    /// File > Save config writes the setting page with MPFactory.SaveConfig; File > Open config
    /// and the recent files read it back with MPFactory.LoadConfig.
    /// </summary>
    public class SettingsConfig_UT
    {
        [Fact]
        public void A_saved_config_loads_back_with_its_values()
        {
            string file = Path.Combine(Path.GetTempPath(), "SettingsConfig_UT.xml"), defaults = file + ".defaults";
            // what Program.gui_main sets up before the main window calls Init (a layout name of its
            // own keeps the recent files apart); the factory is closed so Init starts no board search
            SetupDependencyInjection.setup();
            GuiSetting.Inst.selected_tool_setting = new XmlFileSelector { name = "SettingsConfig_UT" };
            GuiXmlSetting.LoadSettings(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, GuiXmlSetting.RELATIVE_PATH_ATM34));
            MPSetting.Inst.SerializeSave(defaults, MPSetting.Inst);
            MPFactory.Inst.change_tool_flow_state(MPFactory.ToolState.Wait4Close);
            MPFactory.Inst.Init(new MPFactory.InitParam { cfgfilenum = 8, resource = "Belrelin.MPTool.Properties.Resources" });
            try
            {
                var s = MPSetting.Inst;
                s.test.XtalCal.IsTest = true;
                s.test.AGRxTest.Phy.set((int)TESTPHYS.E.PHY_2M, true);
                s.others.gui.BarcodeLength = 17;
                s.others.HWResetSetting = HWResetCtrl.VM;
                s.storage.programming.FlashFwPath = @"C:\images\app.elf";
                // an NVDS value with a 0x00 byte (a zero-padded name), shown as text on the page
                var name = new byte[] { (byte)'M', (byte)'P', 0x00, 0x00 };
                s.storage.programming.nvds_file_from = MPStStorage_Programming.NvdsFileFrom.BinFile;
                s.storage.programming.FlashNvdsBin = NVDSFile.get_blank_flash_rram_nvds_file();
                s.storage.programming.FlashNvdsBin.OverwriteTag(new TLV(NvdsTags.DEVNAME, TLV.NOT_LOCKED_ERASED, name));
                var tags = s.storage.FlashNvdsTags;
                tags.Bdaddr_01 = "11:22:33:44:55:66";
                tags.Total = 10;
                tags.ConsumeBdaddr(0, tags.AcquireSequenceBdaddr(0), true);
                MPFactory.Inst.SaveConfig(file);
                MPSetting.Inst.SerializeLoad(defaults);

                Assert.True(MPFactory.Inst.LoadConfig(file));
                s = MPSetting.Inst;
                Assert.Equal(file, s.ConfigFile);
                Assert.True(s.test.XtalCal.IsTest);
                Assert.True(s.test.AGRxTest.Phy.Inst(TESTPHYS.E.PHY_1M) && s.test.AGRxTest.Phy.Inst(TESTPHYS.E.PHY_2M));
                Assert.Equal(17, s.others.gui.BarcodeLength);
                Assert.Equal(HWResetCtrl.VM, s.others.HWResetSetting);
                Assert.Equal(@"C:\images\app.elf", s.storage.programming.FlashFwPath);
                Assert.Equal(name, s.storage.programming.FlashNvdsBin.FindTag(NvdsTags.DEVNAME).Value);
                tags = s.storage.FlashNvdsTags;
                Assert.Equal(("11:22:33:44:55:66", 10u, "11:22:33:44:55:67", 9u), (tags.Bdaddr_01, tags.Total, tags.CurrBdaddr, tags.Left));
            }
            finally
            {
                MPSetting.Inst.SerializeLoad(defaults);
                File.Delete(file);
                File.Delete(defaults);
            }
        }
    }
}
