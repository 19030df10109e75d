/*
 * Holds two 32-bit words in sequential interop layout and reads or writes an 8-bit capacitance
 * field packed into XTAL_BITS0.
 */
namespace Belrelin.Lib
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    public class atm34_xtal_cal
    {
        public atm34_xtal_cal Clone()
        {
            return base.MemberwiseClone() as atm34_xtal_cal;
        }

        public ushort Cap
        {
            get
            {
                return (ushort) ((this.XTAL_BITS0 >> 1) & 0xffL);
            }
            set
            {
                // Replaces the whole word and copies the value's low 8 bits into bits 1-8 and
                // 9-16, so UpperCap then equals Cap; 0x12 gives 0xA2424.
                this.XTAL_BITS0 = 0xa0000u + ((value & 0xffu) << 9) | ((value & 0xffu) << 1);
            }
        }

        public ushort UpperCap
        {
            get
            {
                return (ushort) ((this.XTAL_BITS0 >> 9) & 0xffL);
            }
        }

        /// <summary>
        /// Sequential layout marshals the fields in the order they are declared.
        /// </summary>
        public uint XTAL_BITS1;
        public uint XTAL_BITS0;
    }
}
