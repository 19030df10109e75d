/*
 * Tracks which of four PHY modes are enabled, as a fixed array of flags from bools_array. Slot
 * indices are the ATM_PHY values minus one, and each slot gets a display name.
 */
using System.Collections.Generic;

namespace Belrelin.Lib
{
    public class PHYS : bools_array
    {
        public enum E
        {
            PHY_1M  = (int)ATM_PHY.LE_1M - 1,
            PHY_2M  = (int)ATM_PHY.LE_2M - 1,
            PHY_S8  = (int)ATM_PHY.LE_CODED_S8 - 1,
            PHY_S2  = (int)ATM_PHY.LE_CODED_S2 - 1,
        };

        public PHYS() : base((int)E.PHY_S2 + 1)
        {
            names[(int)E.PHY_1M]    = "1M";
            names[(int)E.PHY_2M]    = "2M";
            names[(int)E.PHY_S8]    = "125K";
            names[(int)E.PHY_S2]    = "500K";
        }
        /// <summary>
        /// Each listed mode is switched on; a repeated entry just sets the same slot again.
        /// </summary>
        public PHYS(List<E> enabledlist) : this()
        {
            foreach (E i in enabledlist) set((int)i, true);
        }
        public bool Inst(E phy)
        {
            return get((int)phy);
        }
        /// <summary>
        /// Lists the enabled modes in fixed slot order, each followed by a space. For example, 1M
        /// and S8 give "1M 125K ", and none enabled gives "".
        /// </summary>
        public override string ToString()
        {
            string x = "";
            if (get((int)E.PHY_1M))     x += "1M ";
            if (get((int)E.PHY_2M))     x += "2M ";
            if (get((int)E.PHY_S8))     x += "125K ";
            if (get((int)E.PHY_S2))     x += "500K ";
            return x;
        }
    }
}
