/*
 * Exercises BitsObject, a growable bit sequence that converts implicitly from bool arrays and
 * integers and reads back through to_ulong, to_uint, to_array and an indexer. Most tests build
 * values from the BOOLS table, whose entry at position i is i in binary with the least significant
 * bit first, so the array route can be cross-checked against the integer route. Other tests pin
 * down capacity growth and shrinking, out-of-range reads, equality, copy independence and
 * dictionary keys.
 */
using Belrelin.Common;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MPToolUnitTest
{
    public class BitsObject_UT
    {
        /// <summary>
        /// Empty input; the tests expect it to read back as 0 and as the one-bit array {false}, the
        /// same as BOOLS[0].
        /// </summary>
        public static bool[] BOOLS_NONE = new bool[] { };
        /// <summary>
        /// Entry i holds i, lowest bit first, with no trailing false except in entry 0: for example
        /// {true, false, true} is 1 + 4 = 5, and entries run from 0 to 15.
        /// </summary>
        public static readonly bool[][] BOOLS = new bool[][] {
            new bool[] { false },
            new bool[] { true },
            new bool[] { false, true },
            new bool[] { true, true },
            new bool[] { false, false, true },
            new bool[] { true, false, true },
            new bool[] { false, true, true },
            new bool[] { true, true, true },
            new bool[] { false, false, false, true },
            new bool[] { true, false, false, true },
            new bool[] { false, true, false, true },
            new bool[] { true, true, false, true },
            new bool[] { false, false, true, true },
            new bool[] { true, false, true, true },
            new bool[] { false, true, true, true },
            new bool[] { true, true, true, true },
        };

        [Fact]
        public void init_bools_check_by_uint()
        {
            BitsObject t1 = BOOLS_NONE;
            Assert.Equal(0ul, t1.to_ulong());
            for (uint i = 0; i < BOOLS.Length; i++) {
                BitsObject t2 = BOOLS[i];
                Assert.Equal(i, t2.to_ulong());
            }
        }

        [Fact]
        public void init_bools_check_by_bools()
        {
            BitsObject t1 = BOOLS_NONE;
            Assert.True(BOOLS[0].SequenceEqual(t1.to_array()));
            for (uint i = 0; i < BOOLS.Length; i++) {
                BitsObject t2 = BOOLS[i];
                Assert.True(BOOLS[i].SequenceEqual(t2.to_array()));
            }
        }

        [Fact]
        public void init_uint_check_by_uint()
        {
            for (uint i = 0; i < BOOLS.Length; i++) {
                BitsObject t = i;
                Assert.Equal(i, t.to_ulong());
            }
        }

        [Fact]
        public void init_uint_check_by_bools()
        {
            for (uint i = 0; i < BOOLS.Length; i++) {
                BitsObject t = i;
                Assert.True(BOOLS[i].SequenceEqual(t.to_array()));
            }
        }

        [Fact]
        public void get_too_large_value_by_uint()
        {
            // 0x100000000 is 2^32, one above the largest uint, so narrowing it with to_uint has to
            // fail.
            BitsObject bs = 0x100000000UL;
            Assert.ThrowsAny<System.Exception>(() => {
                bs.to_uint();
            });
        }

        [Fact]
        public void change_value()
        {
            BitsObject bs = 10;
            // 10 is 1010 in binary; setting bit 2 gives 1110, which is 14.
            bs[2] = true;
            Assert.Equal(14ul, bs.to_ulong());
        }

        [Fact]
        public void check_equals()
        {
            // BOOLS.Length / 2 is 8, the entry {false, false, false, true}; two separate
            // conversions must still compare equal by value.
            BitsObject t1 = BOOLS[BOOLS.Length / 2];
            BitsObject t2 = BOOLS[BOOLS.Length / 2];
            Assert.Equal(t1, t2);
        }

        [Fact]
        public void check_not_equals()
        {
            BitsObject t1 = BOOLS[0];
            BitsObject t2 = BOOLS[BOOLS.Length / 2];
            Assert.NotEqual(t1, t2);
        }

        [Fact]
        public void capacity_auto_resize()
        {
            // Writing true at index 5 grows storage to six bits, and clearing that top bit shrinks
            // it back to one.
            BitsObject bs = BOOLS[0];
            bs[5] = true;
            Assert.Equal(6, bs.capacity);
            bs[5] = false;
            Assert.Equal(1, bs.capacity);
        }

        [Fact]
        public void set_min_capacity()
        {
            BitsObject bs = BOOLS[0];
            Assert.Equal(1, bs.capacity);
            // Raising min_capacity grows the value at once, and later shrinking stops at that
            // floor.
            bs.min_capacity = 4;
            Assert.Equal(4, bs.capacity);
            bs[5] = true;
            Assert.Equal(6, bs.capacity);
            bs[5] = false;
            Assert.Equal(4, bs.capacity);
        }

        [Fact]
        public void get_value_out_of_range()
        {
            bool[] ary = new bool[1];
            BitsObject bs = ary;
            bool v = bs[5];
            Assert.False(v);
        }

        [Fact]
        public void do_equals_with_int()
        {
            BitsObject t = new bool[] { false, true, false, true };
            // {false, true, false, true} is 2 + 8 = 10, or 0x0a; 0x0b differs only in bit 0.
            Assert.True(t == 0x0a);
            Assert.True(t != 0x0b);
        }

        [Fact]
        public void independent_clone()
        {
            BitsObject t1 = new BitsObject(new bool[] { false, false, false });
            // The test expects that changing t2 after plain assignment leaves t1 untouched, so the
            // two must not share bit storage.
            BitsObject t2 = t1;
            t2[0] = true;
            Assert.False(t1[0]);
            Assert.NotEqual(t1, t2);
        }

        [Fact]
        public void get_value_from_dict()
        {
            Dictionary<BitsObject, string> dict = new Dictionary<BitsObject, string>();
            dict[BOOLS[0]] = "A";
            dict[BOOLS[1]] = "B";
            dict[BOOLS[2]] = "C";
            dict[BOOLS[3]] = "D";
            // Lookups with int keys rely on the implicit int conversion producing keys whose
            // equality and hash match those built from bool arrays.
            Assert.Equal("A", dict[0]);
            Assert.Equal("B", dict[1]);
            Assert.Equal("C", dict[2]);
            Assert.Equal("D", dict[3]);
        }
    }
}
