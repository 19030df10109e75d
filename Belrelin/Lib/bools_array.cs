/*
 * Holds a fixed-length array of flags, a parallel array of name slots and an optional prefix
 * string. In one-hot mode, set with true clears every other flag, so writes made through set leave
 * at most one flag true. Writes made straight to the public array skip that rule. count_true and
 * isValid both scan the whole array.
 */
using Belrelin.Common;
using Belrelin.DI;
using NLog;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Belrelin.Lib
{
    public class bools_array
    {
        public bool[] bools;
        public string[] names;
        public string Prefix;
        private bool one_hot;
        /// <summary>
        /// The length is fixed at num, every flag starts false and every name starts null.
        /// </summary>
        public bools_array(int num, bool one_hot = false)
        {
            bools = new bool[num];
            names = new string[num];
            this.one_hot = one_hot;
        }
        public void set(int idx, bool val)
        {
            bools[idx] = val;
            // In one-hot mode, setting index 2 of [true,false,false] gives [false,false,true];
            // setting false clears only that one flag.
            if (one_hot)
            {
                if (val)
                {
                    for (int i = 0; i < bools.Length; i++)
                    {
                        if (i != idx)
                        {
                            bools[i] = false;
                        }
                    }
                }
            }
        }
        public bool get(int idx)
        {
            return bools[idx];
        }
        public int cnt()
        {
            // bools is public and can be replaced with null, in which case the count is 0.
            if (bools == null)
            {
                return 0;
            }
            return bools.Length;
        }
        public int count_true()
        {
            int has = 0;
            foreach (bool value in bools) if (value) has++;
            return has;
        }
        public void AssignPrefix(string name)
        {
            Prefix = name;
        }

        /// <summary>
        /// Returns true as soon as any flag is set, so an empty or all-false array gives false;
        /// this matches count_true() &gt; 0.
        /// </summary>
        public bool isValid()
        {
            foreach (var item in bools)
            {
                if (item)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
