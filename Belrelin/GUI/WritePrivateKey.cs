/*
 * Holds up to eight key slots of at most 32 bytes each, entered as hex text. Each str_SlotN setter
 * checks the text and either rejects it with a warning box, leaving the slot unchanged, or stores
 * the converted bytes. Its getter turns the bytes back into hex, and SlotN hands out the raw
 * array. Slots never set stay null, and the ShouldSerialize methods keep those out of saved
 * settings. Update sets property visibility from IsTest and hides the raw byte-array properties.
 */
using Belrelin.Lib;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows.Forms;

namespace Belrelin.GUI
{
    public class WritePrivateKey : TestSettingVariable
    {
        public WritePrivateKey()
        {
            // New instances start with IsTest false; Update reads that value when it is called.
            IsTest = false;
        }

        // A config file keeps only the slots that are set: loading an empty slot's text would be
        // rejected as not hex.
        public bool ShouldSerializestr_Slot0() => _Slot0 != null;
        /// <summary>
        /// Each method name must stay ShouldSerialize followed by the exact property name, since
        /// serializers and the property grid find it by that naming pattern.
        /// </summary>
        public bool ShouldSerializestr_Slot1() => _Slot1 != null;
        public bool ShouldSerializestr_Slot2() => _Slot2 != null;
        public bool ShouldSerializestr_Slot3() => _Slot3 != null;
        public bool ShouldSerializestr_Slot4() => _Slot4 != null;
        public bool ShouldSerializestr_Slot5() => _Slot5 != null;
        public bool ShouldSerializestr_Slot6() => _Slot6 != null;
        public bool ShouldSerializestr_Slot7() => _Slot7 != null;

        /// <summary>
        /// Uses IsTest as it is when called, so it must run again after IsTest changes. The
        /// per-slot calls with false come after the Except call, so if that call also set Slot0 to
        /// Slot7 these later calls are what remain.
        /// </summary>
        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(WritePrivateKey), IsTest, nameof(IsTest));

            MPUtil.SetRrowsable(typeof(WritePrivateKey), false, nameof(Slot0));
            MPUtil.SetRrowsable(typeof(WritePrivateKey), false, nameof(Slot1));
            MPUtil.SetRrowsable(typeof(WritePrivateKey), false, nameof(Slot2));
            MPUtil.SetRrowsable(typeof(WritePrivateKey), false, nameof(Slot3));
            MPUtil.SetRrowsable(typeof(WritePrivateKey), false, nameof(Slot4));
            MPUtil.SetRrowsable(typeof(WritePrivateKey), false, nameof(Slot5));
            MPUtil.SetRrowsable(typeof(WritePrivateKey), false, nameof(Slot6));
            MPUtil.SetRrowsable(typeof(WritePrivateKey), false, nameof(Slot7));
        }

        /// <summary>
        /// Each field is null until a valid hex string is accepted; a rejected entry never clears
        /// it.
        /// </summary>
        byte[] _Slot0;
        byte[] _Slot1;
        byte[] _Slot2;
        byte[] _Slot3;
        byte[] _Slot4;
        byte[] _Slot5;
        byte[] _Slot6;
        byte[] _Slot7;

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public string str_Slot0
        {
            // Returns the stored bytes as hex text, the form shown in the grid and kept in a
            // config file.
            get
            {
                return Common.DataConverter.ByteArrayToHexString(_Slot0);
            }

            set
            {
                // The hex check runs before the length check, so a long non-hex entry gets the hex
                // warning.
                if (Common.DataConverter.IsHexString(value) == false)
                {
                    MessageBox.Show("Please key in HEX(0-9, a-z, A-Z) string", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // 64 hex characters are 32 bytes at two digits per byte; a 66-character entry is
                // refused and the slot keeps its old bytes.
                if (value.Length > 64)
                {
                    MessageBox.Show("One slot only can write 32 byte", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The array is stored as HexStringToByteArray returns it, with no padding to 32
                // bytes in this setter.
                this.SetToFieldAndNotifyChanged(ref _Slot0, Common.DataConverter.HexStringToByteArray(value));
            }
        }

        /// <summary>
        /// Returns the stored array itself, null while the slot is unset.
        /// </summary>
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        public byte[] Slot0 => _Slot0;

        /// <summary>
        /// Slot 1 follows the same rules as slot 0: text that is not hex or longer than 64
        /// characters is refused with a warning, and the old bytes stay.
        /// </summary>
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public string str_Slot1
        {
            get
            {
                return Common.DataConverter.ByteArrayToHexString(_Slot1);
            }

            set
            {
                if (Common.DataConverter.IsHexString(value) == false)
                {
                    MessageBox.Show("Please key in HEX(0-9, a-z, A-Z) string", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (value.Length > 64)
                {
                    MessageBox.Show("One slot only can write 32 byte", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                this.SetToFieldAndNotifyChanged(ref _Slot1, Common.DataConverter.HexStringToByteArray(value));
            }
        }

        /// <summary>
        /// Raw bytes of slot 1, null until a valid entry is stored.
        /// </summary>
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        public byte[] Slot1 => _Slot1;

        /// <summary>
        /// Slot 2 uses the same checks and storage as slot 0; editing one slot never touches
        /// another slot's field.
        /// </summary>
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public string str_Slot2
        {
            get
            {
                return Common.DataConverter.ByteArrayToHexString(_Slot2);
            }

            set
            {
                if (Common.DataConverter.IsHexString(value) == false)
                {
                    MessageBox.Show("Please key in HEX(0-9, a-z, A-Z) string", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (value.Length > 64)
                {
                    MessageBox.Show("One slot only can write 32 byte", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                this.SetToFieldAndNotifyChanged(ref _Slot2, Common.DataConverter.HexStringToByteArray(value));
            }
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        public byte[] Slot2 => _Slot2;

        /// <summary>
        /// Slot 3: each slot has its own field, setter and ShouldSerialize method, so changing the
        /// checks means editing all eight copies.
        /// </summary>
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public string str_Slot3
        {
            get
            {
                return Common.DataConverter.ByteArrayToHexString(_Slot3);
            }

            set
            {
                if (Common.DataConverter.IsHexString(value) == false)
                {
                    MessageBox.Show("Please key in HEX(0-9, a-z, A-Z) string", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (value.Length > 64)
                {
                    MessageBox.Show("One slot only can write 32 byte", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                this.SetToFieldAndNotifyChanged(ref _Slot3, Common.DataConverter.HexStringToByteArray(value));
            }
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        public byte[] Slot3 => _Slot3;

        /// <summary>
        /// Slot 4: a 64-character entry is the longest accepted, and 65 characters is refused.
        /// </summary>
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public string str_Slot4
        {
            get
            {
                return Common.DataConverter.ByteArrayToHexString(_Slot4);
            }

            set
            {
                if (Common.DataConverter.IsHexString(value) == false)
                {
                    MessageBox.Show("Please key in HEX(0-9, a-z, A-Z) string", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (value.Length > 64)
                {
                    MessageBox.Show("One slot only can write 32 byte", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                this.SetToFieldAndNotifyChanged(ref _Slot4, Common.DataConverter.HexStringToByteArray(value));
            }
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        public byte[] Slot4 => _Slot4;

        /// <summary>
        /// Slot 5: an entry that fails either check shows a warning box and returns early, so
        /// nothing is stored for it.
        /// </summary>
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public string str_Slot5
        {
            get
            {
                return Common.DataConverter.ByteArrayToHexString(_Slot5);
            }

            set
            {
                if (Common.DataConverter.IsHexString(value) == false)
                {
                    MessageBox.Show("Please key in HEX(0-9, a-z, A-Z) string", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (value.Length > 64)
                {
                    MessageBox.Show("One slot only can write 32 byte", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                this.SetToFieldAndNotifyChanged(ref _Slot5, Common.DataConverter.HexStringToByteArray(value));
            }
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        public byte[] Slot5 => _Slot5;

        /// <summary>
        /// Slot 6: after a refused entry, reading this property still returns the hex of the old
        /// bytes.
        /// </summary>
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public string str_Slot6
        {
            get
            {
                return Common.DataConverter.ByteArrayToHexString(_Slot6);
            }

            set
            {
                if (Common.DataConverter.IsHexString(value) == false)
                {
                    MessageBox.Show("Please key in HEX(0-9, a-z, A-Z) string", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (value.Length > 64)
                {
                    MessageBox.Show("One slot only can write 32 byte", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                this.SetToFieldAndNotifyChanged(ref _Slot6, Common.DataConverter.HexStringToByteArray(value));
            }
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        public byte[] Slot6 => _Slot6;

        /// <summary>
        /// Slot 7 is the last of the eight; Update and the ShouldSerialize methods list slots 0 to
        /// 7 by hand, so adding a slot means adding to both.
        /// </summary>
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public string str_Slot7
        {
            get
            {
                return Common.DataConverter.ByteArrayToHexString(_Slot7);
            }

            set
            {
                if (Common.DataConverter.IsHexString(value) == false)
                {
                    MessageBox.Show("Please key in HEX(0-9, a-z, A-Z) string", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (value.Length > 64)
                {
                    MessageBox.Show("One slot only can write 32 byte", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                this.SetToFieldAndNotifyChanged(ref _Slot7, Common.DataConverter.HexStringToByteArray(value));
            }
        }

        /// <summary>
        /// Raw bytes of slot 7, null until a valid entry is stored.
        /// </summary>
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        public byte[] Slot7 => _Slot7;
    }
}
