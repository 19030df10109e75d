/*
 * Stores the path of a secure journal binary as an editable property-grid setting, and its item
 * starts out not tested. The setter loads the chosen file and rejects it with a message box when
 * it has the ATE tag. Otherwise it stores the path and raises a change notification.
 */
using Belrelin.Lib;
using System.ComponentModel;
using System.IO.Compression;
using System.Windows.Forms;

namespace Belrelin.GUI
{
    public sealed class BurnSecJrnlFile : TestSettingVariable
    {
        private string _sec_jrnl_bin;
        public BurnSecJrnlFile()
            : base()
        {
            IsTest = false;
        }

        public void Update()
        {
        }

        [DisplayName]
        [System.ComponentModel.DataAnnotations.Display(Order = 2)]
        [ReadOnly(false)]
        [Browsable(true)]
        [Editor((typeof(OpenSecJrnlBinEditor)), typeof(System.Drawing.Design.UITypeEditor))]
        public string sec_jrnl_bin
        {
            set
            {
                // Offset 0 is passed. If the load returns null, the path is still stored, because
                // only a loaded file with the ATE tag is rejected.
                NVDSFile sec_jrnl_file = NVDSFile.load_serjrnl_file(value, 0);
                if (sec_jrnl_file != null && sec_jrnl_file.FindTag(NvdsTags.ATE, false) != null)
                {
                    MessageBox.Show("This Secure Journal file has ATE tag, please select another one.");
                }
                else
                {
                    SetToFieldAndNotifyChanged(ref _sec_jrnl_bin, value);
                }
            }
            get
            {
                return _sec_jrnl_bin;
            }
        }
    }
}
