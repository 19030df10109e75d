/*
 * Supplies a fixed color palette in two ways: as static fields, and as a small wrapper that holds
 * one color chosen when it is built. The enum constructor gives each enum value the same RGB
 * triple as the static field of the same name. GetColor only returns the stored color, which
 * nothing changes after construction.
 */
using System.Drawing;

namespace Belrelin.GUI
{
    //http://www.color-hex.com/color-palette/8508
    public class MPBelrelinColor
    {
        /// <summary>
        /// These fields are public and not readonly, so any code can reassign them; the enum
        /// constructor keeps its own copies of the values and will not follow such a change.
        /// </summary>
        public static System.Drawing.Color Blue  = Color.FromArgb(0x1E, 0x88, 0xE5);
        public static System.Drawing.Color BlueDark = Color.FromArgb(0x00, 0x5C, 0xB2);
        public static System.Drawing.Color BlueLight = Color.FromArgb(0x6A, 0xB7, 0xFF);
        public static System.Drawing.Color Red = Color.FromArgb(0xFF, 0xB1, 0xB1);
        public static System.Drawing.Color Green = Color.FromArgb(0xC6, 0xFF, 0x00);
        public static System.Drawing.Color GreenDark = Color.FromArgb(0x90, 0xCC, 0x00);
        public static System.Drawing.Color Yellow = Color.FromArgb(0xFD, 0xFF, 0x58);

        private System.Drawing.Color color;
        public MPBelrelinColor()
        {
            // A wrapper built this way keeps returning Color.Empty, because the color is set only
            // in constructors.
            color = System.Drawing.Color.Empty;
        }
        public MPBelrelinColor(System.Drawing.Color _color)
        {
            color = _color;
        }

        /// <summary>
        /// The enum has no entry for Red, so that color is available only through the static Red
        /// field.
        /// </summary>
        public enum BelrelinColorDefine : int
        {
            BLUE, BLUEDARK, BLUELIGHT, GREEN, GREENDARK, YELLOW
        };

        public MPBelrelinColor(BelrelinColorDefine _cdef)
        {
            // There is no default case, so a cast integer outside the enum leaves color at its
            // default value.
            switch (_cdef)
            {
                case BelrelinColorDefine.BLUE:
                    color = Color.FromArgb(0x1E, 0x88, 0xE5);
                    break;
                case BelrelinColorDefine.BLUEDARK:
                    color = Color.FromArgb(0x00, 0x5C, 0xB2);
                    break;
                case BelrelinColorDefine.BLUELIGHT:
                    color = Color.FromArgb(0x6A, 0xB7, 0xFF);
                    break;
                case BelrelinColorDefine.GREEN:
                    color = Color.FromArgb(0xC6, 0xFF, 0x00);
                    break;
                case BelrelinColorDefine.GREENDARK:
                    color = Color.FromArgb(0x90, 0xCC, 0x00);
                    break;
                case BelrelinColorDefine.YELLOW:
                    color = Color.FromArgb(0xFD, 0xFF, 0x58);
                    break;
            }
        }

        public Color GetColor()
        {
            return color;
        }
    }
}
