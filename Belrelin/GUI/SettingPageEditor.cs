using Belrelin.Lib;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System;
using System.Xml.Schema;

namespace Belrelin.GUI
{
    /// <summary>
    ///  SettingPageEditor provides common selection interface for selecting elf, ini, pem, NVREG binary, etc.
    /// </summary>
    public class SettingPageEditor : FileNameEditor
    {
        protected virtual string filter
        {
            get { return "Allfiles(*.*)|*.*"; }
        }

        protected virtual string title { get { return "Please select files"; } }

        protected virtual int default_filter_index { get { return 0; } }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // no context or instance object, so no way to get prop value, or provider is null, hence no way to let user choose files
            if (!(context != null && context.Instance != null) || provider == null)
                return base.EditValue(context, provider, value);

            OpenFileDialog dia = new OpenFileDialog(); //创建打开文件对话框对象
            dia.Filter = filter; // sets file extension
            // FilterIndex is one-based; the base default of 0 is treated the same as 1, the first
            // filter.
            dia.FilterIndex = default_filter_index;
            // Restores the working directory after the dialog so relative paths elsewhere are not
            // moved.
            dia.RestoreDirectory = true;
            dia.Title = title;

            if (dia.ShowDialog() == DialogResult.OK) //确定选择文件的处理
            {
                // Subclasses may return an object built from the file instead of its path.
                return WhenSelectFile(dia);
            }
            // Cancelling keeps the current value by default.
            return WhenCancelSelectFile(dia, value);

        }

        public virtual object WhenSelectFile(OpenFileDialog dia)
        {
            return dia.FileName;
        }

        public virtual object WhenCancelSelectFile(OpenFileDialog dia, object origin_value)
        {
            return origin_value;
        }
    }

    /// <summary>
    /// When OpenElfEditor is invoked, it tells other modules like NVDS that it is time to load ELF.
    /// </summary>
    public class OpenElfEditor : SettingPageEditor
    {
        /// <summary>
        /// NVDSViewModel_ParsingAttemptNeeded waits on notificaiton of this parameter and it will see it from time to time
        /// </summary>
        public static bool need_parsing_nvds = false;

        protected override string filter { get { return "Belrelin files(*.atm)|*.atm|Encrypted files(*.enc)|*.enc|Elf files(*.elf)|*.elf|MP Bin files(*.mpbin)|*.mpbin"; } }

        /// <summary>
        /// Index 1 preselects the first entry, the .atm filter.
        /// </summary>
        protected override int default_filter_index { get { return 1; } }

        protected override string title { get { return "Please select FW file"; } }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // The flag is raised before the dialog opens, so it is set even if the user cancels.
            need_parsing_nvds = true;

            return base.EditValue(context, provider, value);
        }
    }

    /// <summary>
    /// Show options for .ini tag customization, which ini entries are displayed in Setting page.
    /// </summary>
    public class OpenIniEditor : SettingPageEditor
    {
        protected override string filter { get { return "Tag file(*.ini)|*.ini"; } }

        protected override int default_filter_index { get { return 1; } }

        protected override string title { get { return "Please select ini file"; } }

        public override object WhenSelectFile(OpenFileDialog dia)
        {
            // The property receives a parsed CustomTagFile rather than the path.
            return new CustomTagFile(dia.FileName);
        }
    }

    /// <summary>
    /// Show options for NVREG bin file
    /// </summary>
    public class OpenNVDSBinEditor : SettingPageEditor
    {
        protected override string filter { get { return "bin files(*.bin)|*.bin"; } }

        protected override int default_filter_index { get { return 1; } }

        protected override string title { get { return "Please select NVDS bin file"; } }

        public override object WhenSelectFile(OpenFileDialog dia)
        {
            // The bin file is loaded when picked, so a load failure surfaces during editing.
            return NVDSFile.load_flash_rram_nvds_file(dia.FileName);
        }
    }

    /// <summary>
    /// Show options for  Emulated OTP file
    /// </summary>
    public class OpenNVMBinEditor : SettingPageEditor
    {
        protected override string filter { get { return "OTP file(*.nvm)|*.nvm"; } }

        protected override int default_filter_index { get { return 1; } }

        protected override string title { get { return "Please select OTP file"; } }

        public override object WhenSelectFile(OpenFileDialog dia)
        {
            return NVDSFile.load_otp_nvds_file(dia.FileName);
        }
    }

    /// <summary>
    /// Show options for  Secure Journal file
    /// </summary>
    public class OpenSecJrnlBinEditor : SettingPageEditor
    {
        protected override string filter { get { return "bin files(*.bin)|*.bin"; } }

        protected override int default_filter_index { get { return 1; } }

        protected override string title { get { return "Please select Secure Journal bin file"; } }

        public override object WhenSelectFile(OpenFileDialog dia)
        {
            return dia.FileName;
        }
    }

    /// <summary>
    /// Show options for user OTA setting xml file
    /// </summary>
    public class OpenUserOTASettingEditor : SettingPageEditor
    {
        protected override string filter { get { return "xml files(*.xml)|*.xml"; } }

        protected override int default_filter_index { get { return 1; } }

        protected override string title { get { return "Please select user OTA setting file"; } }

        public override object WhenSelectFile(OpenFileDialog dia)
        {
            return dia.FileName;
        }
    }

    /// <summary>
    /// Show hint for external process file to be used
    /// </summary>
    public class OpenProcessEditor : SettingPageEditor
    {
        protected override string filter { get { return "Process(*.exe;*.bat)|*.exe;*.bat"; } }

        protected override int default_filter_index { get { return 1; } }

        protected override string title { get { return "Please select process"; } }
    }

    public class PemFileEditor : SettingPageEditor
    {
        protected override string filter { get { return "PEM file(*.pem)|*.pem"; } }

        protected override int default_filter_index { get { return 1; } }

        protected override string title { get { return "Please select PEM file"; } }
    }

    class IntArrayConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string)) return true;

            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            // Upper-casing makes the "0x" prefix case-insensitive.
            string val = ((string)value).ToUpper();
            // Spaces and commas both separate numbers; empty pieces are dropped, so "1,,2" gives
            // two numbers.
            string[] strings = val.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            int[] numbers = new int[strings.Length];

            for (int i = 0; i < strings.Length; i++)
            {
                if (strings[i].ToUpper().StartsWith("0X"))
                {
                    // A token that fails to parse becomes 0 instead of raising an error; for
                    // example "0x1G" yields 0.
                    int.TryParse(strings[i].Substring(2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out numbers[i]);
                }
                else
                {
                    int.TryParse(strings[i], out numbers[i]);
                }
            }

            return numbers;
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            int[] numbers = (int[])value;
            string val = "";

            foreach (int num in numbers)
            {
                // Each number gets a leading space, so {1, 2} shows as " 1 2".
                val += string.Format(" {0}", num);
            }
            return val;
        }
    }

    class TxrxConverter : TypeConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            TXRX t = (TXRX)value;
            string val = "( ";
            // Either flag may be set; with neither the text is "( )".
            if (t.Inst(TXRX.E.TX)) val += "TX ";
            if (t.Inst(TXRX.E.RX)) val += "RX ";
            val += ")";
            return val;
        }
    }
}
