/*
 * Records whether TX, RX or both are enabled as two flags from bools_array, with slot 0 for TX and
 * slot 1 for RX.
 */
using System.Collections.Generic;

namespace Belrelin.Lib
{
    public class TXRX : bools_array
    {
        public enum E { TX, RX };

        public TXRX() : base((int)E.RX + 1)
        {
            names[(int)E.TX] = "TX";
            names[(int)E.RX] = "RX";
        }

        public TXRX(List<E> enabledlist) : this()
        {
            foreach (E i in enabledlist) set((int)i, true);
        }
        public bool Inst(E trx)
        {
            return get((int)trx);
        }
        /// <summary>
        /// Returns "TX RX", "TX", "RX", or "none" when neither is set, with no trailing space,
        /// unlike PHYS.
        /// </summary>
        public override string ToString()
        {
            return (get((int)E.TX) && get((int)E.RX)) ? "TX RX" :
                   get((int)E.TX) ? "TX" : get((int)E.RX) ? "RX" : "none";
        }
    }
}
