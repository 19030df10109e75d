/*
 * Holds a set of flags as the bits of one ulong, bit i being flag i, plus a min_capacity that only
 * affects how long the output of to_array and ToString is. A bool[] is packed by
 * calculate_bools_to_int, while a ulong is stored as is; both also arrive through implicit
 * conversions. capacity is the larger of min_capacity and the bit length of the value, and it sets
 * the size of the array from to_array. Equality, hashing and the indexer look only at the packed
 * value.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Belrelin.Common
{
    /* This structure represents an array of bits as a 64-bit unsigned integer value.
     * It converts implicitly from a `bool[]` array or a `ulong` value.
     * BitsObject argumnet in function invocation will be passed by value.
     */
    public struct BitsObject
    {
        public BitsObject(bool[] values)
        {
            // A null or empty array gives value 0, whose capacity is 1.
            if (values == null || values.Length == 0)
            {
                inner_value = 0;
                l = 0;
            }
            else
            {
                inner_value = calculate_bools_to_int(values);
                // The array length is not kept: {false,true,false,false} packs to 2 and gives
                // capacity 2, so trailing false entries do not come back from to_array.
                l = 0;
            }
        }

        public BitsObject(ulong value, uint min_capacity) : this(value, (int)min_capacity)
        {
        }

        public BitsObject(ulong value, int min_capacity = 0)
        {
            inner_value = value;
            this.min_capacity = min_capacity;
        }

        public int capacity => Math.Max(min_capacity, length_by_uint_value);

        public int min_capacity { get => l; set => l = value; }

        /* For simplicity, the array of bits is represented as uint (32-bit) value.
         */
        public static uint calculate_bools_to_int(bool[] values)
        {
            uint val = 0;
            // Element i sets bit i, so {true,false,true} becomes 5.
            for (int i = 0; i < values.Length; i++)
            {
                if (!values[i]) continue;
                val |= (uint)(1 << i);
            }
            return val;
        }

        /// <summary>
        /// Bit length as floor(log2)+1: 5 gives log2 of about 2.32, so 3; zero counts as length 1.
        /// </summary>
        private int length_by_uint_value => (inner_value != 0) ? ((int)(Math.Log(inner_value, 2) + 1)) : 1;

        public uint to_uint()
        {
            // Throws rather than truncate when any bit above 31 is set.
            if (inner_value > uint.MaxValue)
            {
                throw new Exception("The value " + String.Format("{0} is large the uint.MaxValu", inner_value));
            }
            return (uint)inner_value;
        }

        public ulong to_ulong()
        {
            return inner_value;
        }

        public bool[] to_array()
        {
            if (inner_value == 0) return Enumerable.Repeat(false, capacity).ToArray();
            var ret = new bool[capacity];
            // Bits up to the highest set one are copied, and the slots from there to capacity stay
            // false, e.g. value 5 with min_capacity 6 gives [T,F,T,F,F,F].
            for (int i = 0; i < length_by_uint_value; i++)
            {
                var bit = 1UL << i;
                ret[i] = ((inner_value & bit) == bit);
            }
            return ret;
        }

        public override bool Equals(object obj)
        {
            if (obj is BitsObject)
            {
                var b_obj = (BitsObject)obj;
                // Only the packed value is compared; min_capacity is ignored, so 5 with capacity 3
                // equals 5 with capacity 8.
                return this.inner_value == b_obj.inner_value;
            }
            var a_obj = (obj as bool[]);
            if (a_obj != null)
            {
                var int_val = calculate_bools_to_int(a_obj);
                return inner_value == int_val;
            }
            // Only a boxed uint matches by value here; a boxed ulong or int falls through to
            // false.
            if (obj is uint)
            {
                var uint_val = (uint)obj;
                return inner_value == uint_val;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return inner_value.GetHashCode();
        }
        // Just to make life easier for dummies we need to overload operators and provide indexer support
        public bool this[int index]
        {
            get
            {
                // index is not range-checked, and C# keeps only the low six bits of a ulong shift
                // count.
                var bit = 1UL << index;
                return ((inner_value & bit) == bit);
            }
            set
            {
                if (value)
                {
                    var bit = 1UL << index;
                    inner_value |= bit;
                }
                else
                {
                    var bit = 1UL << index;
                    inner_value &= ~bit;
                }
            }
        }

        public static bool operator ==(BitsObject a, BitsObject b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if ((object)a == null || (object)b == null)
            {
                return false;
            }

            // The result comes from Equals, so it depends only on the packed values.
            return a.Equals(b);
        }

        public static bool operator !=(BitsObject a, BitsObject b)
        {
            return !(a == b);
        }

        // Implicit conversion rule
        public static implicit operator BitsObject(bool[] values)
        {
            return new BitsObject(values);
        }

        public static implicit operator BitsObject(ulong value)
        {
            // min_capacity is 0, so capacity is just the bit length of the value.
            return new BitsObject(value);
        }

        public override string ToString()
        {
            ulong v = inner_value;
            string result_str = "";
            do
            {
                // Digits are prepended lowest bit first, so the string reads most significant bit
                // first; the do-loop yields "0" for zero.
                result_str = (v & 0b1).ToString() + result_str;
                v >>= 1;
            } while (v != 0);
            result_str = result_str.PadLeft(min_capacity, '0');
            result_str =
               string.Join(",", result_str.Select(c => c.ToString()));

            // 5 with min_capacity 4 prints "5 (0,1,0,1)".
            return string.Format("{0} ({1})", inner_value, result_str);
        }

        /// <summary>
        /// Backs min_capacity and is hidden from the debugger view.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int l;

        private ulong inner_value;
    }
}
