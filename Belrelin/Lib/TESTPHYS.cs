/*
 * Same flag set as PHYS but limited to the 1M and 2M modes, so it holds two slots, 0 and 1.
 */
using System.Collections.Generic;

namespace Belrelin.Lib
{
    public class TESTPHYS : bools_array
    {
        public enum E
        {
            PHY_1M = (int)ATM_PHY.LE_1M - 1,
            PHY_2M = (int)ATM_PHY.LE_2M - 1,
        };

        public TESTPHYS() : base((int)E.PHY_2M + 1)
        {
            names[(int)E.PHY_1M] = "1M";
            names[(int)E.PHY_2M] = "2M";
        }
        public TESTPHYS(List<E> enabledlist) : this()
        {
            foreach (E i in enabledlist) set((int)i, true);
        }
        public bool Inst(E phy)
        {
            return get((int)phy);
        }
        /// <summary>
        /// Only 1M and 2M are named, each followed by a space; for example, both enabled give "1M
        /// 2M ".
        /// </summary>
        public override string ToString()
        {
            string x = "";
            if (get((int)E.PHY_1M)) x += "1M ";
            if (get((int)E.PHY_2M)) x += "2M ";
            return x;
        }
    }
}
