/*
 * Tests for BitsObject, a bit sequence built implicitly from bool arrays or integers and read back
 * with to_ulong, to_uint and to_array. The checks cover the conversions both ways, indexed reads
 * and writes, capacity growth and shrink, value equality with other objects and with integers,
 * copy on assignment, and use as a dictionary key. Most tests walk the BOOLS table, where the
 * entry at index i is the binary form of i.
 */
using System;
using Belrelin.Common;
using Xunit;
using System.Collections.Generic;
using System.Linq;

namespace Belrelin.UnitTest.Common
{
    public class BitsObject_UT
    {
        /// <summary>
        /// A zero-length input; the tests expect it to convert to 0 and to read back as the single
        /// bit {false}.
        /// </summary>
        public static bool[] BOOLS_NONE = new bool [0];
        /// <summary>
        /// Entry i lists the bits of i least significant first, ending at the highest set bit. For
        /// example index 6 is {false, true, true}: 2 + 4 = 6.
        /// </summary>
        public static readonly bool[][] BOOLS = {
            new bool[]{false},
            new bool[]{true},
            new bool[]{false, true},
            new bool[]{true, true},
            new bool[]{false, false, true},
            new bool[]{true, false, true},
            new bool[]{false, true, true},
            new bool[]{true, true, true},
            new bool[]{false, false, false, true},
            new bool[]{true, false, false, true},
            new bool[]{false, true, false, true},
            new bool[]{true, true, false, true},
            new bool[]{false, false, true, true},
            new bool[]{true, false, true, true},
            new bool[]{false, true, true, true},
            new bool[]{true, true, true, true},
        };

        [Fact]
        public void init_bools_check_by_uint()
        {
            BitsObject x = BOOLS_NONE;
            Assert.Equal(0ul, x.to_ulong());

            for (uint i = 0; i < BOOLS.Length; i++)
            {
                BitsObject bs = BOOLS[i];
                Assert.Equal(i, bs.to_ulong());
            }
        }

        [Fact]
        public void init_bools_check_by_bools()
        {
            BitsObject x = BOOLS_NONE;
            // An empty array is expected to read back as BOOLS[0], one false bit rather than an
            // empty array.
            Assert.True(BOOLS[0].SequenceEqual(x.to_array()));

            for (uint i = 0; i < BOOLS.Length; i++)
            {
                BitsObject bs = BOOLS[i];
                Assert.True(BOOLS[i].SequenceEqual(bs.to_array()));
            }
        }

        [Fact]
        public void init_uint_check_by_uint()
        {
            for (uint i = 0; i < BOOLS.Length; i++)
            {
                BitsObject bs = (ulong)i;
                Assert.Equal((ulong)i, bs.to_ulong());
            }
        }

        [Fact]
        public void init_uint_check_by_bools()
        {
            for (uint i = 0; i < BOOLS.Length; i++)
            {
                BitsObject bs = (ulong)i;
                // Converting from a number must give exactly the table entry, length included, so
                // no trailing false bits are kept.
                Assert.True(BOOLS[i].SequenceEqual(bs.to_array()));
            }
        }

        [Fact]
        public void get_too_large_value_by_uint()
        {
            // 0x100000000 is 2^32, one past uint.MaxValue, so to_uint must throw while to_ulong
            // could still hold the value.
            var bs = (BitsObject)0x100000000;
            Assert.ThrowsAny<Exception>(() => { bs.to_uint(); });
        }

        [Fact]
        public void change_value()
        {
            BitsObject bs = 10;
            // 10 is binary 1010; setting bit 2 adds 4, giving 1110 = 14.
            bs[2] = true;
            Assert.Equal(14ul, bs.to_ulong());
        }

        [Fact]
        public void check_equals()
        {
            // BOOLS.Length / 2 is 8, the entry {false, false, false, true}. Two objects built
            // separately from it must compare equal by value.
            BitsObject bo1 = BOOLS[BOOLS.Length / 2];
            BitsObject bo2 = BOOLS[BOOLS.Length / 2];
            Assert.Equal(bo1, bo2);
        }

        [Fact]
        public void check_not_equals()
        {
            BitsObject bo1 = BOOLS[0];
            BitsObject bo2 = BOOLS[BOOLS.Length / 2];
            Assert.NotEqual(bo1, bo2);
        }

        [Fact]
        public void capacity_auto_resize()
        {
            BitsObject bo = BOOLS[0];
            bo[5] = true;
            // Writing bit 5 grows capacity to 6. Clearing it shrinks capacity back to the highest
            // set bit plus one, and to 1 when no bit is set.
            Assert.Equal(6, bo.capacity);
            bo[5] = false;
            Assert.Equal(1, bo.capacity);
        }

        [Fact]
        public void set_min_capacity()
        {
            BitsObject bo = BOOLS[0];
            Assert.Equal(1, bo.capacity);
            // min_capacity acts as a floor: capacity rises at once to 4, grows past it for bit 5,
            // then shrinks no lower than 4.
            bo.min_capacity = 4;
            Assert.Equal(4, bo.capacity);
            bo[5] = true;
            Assert.Equal(6, bo.capacity);
            bo[5] = false;
            Assert.Equal(4, bo.capacity);
        }

        [Fact]
        public void get_value_out_of_range()
        {
            BitsObject bo = new bool[1];
            // Reading beyond capacity returns false instead of throwing.
            bool bit_val = bo[5];
            Assert.False(bit_val);
        }

        [Fact]
        public void do_equals_with_int()
        {
            BitsObject bo = new bool[]{ false, true, false, true};
            // {false, true, false, true} is 2 + 8 = 10, so it equals 10 and differs from 11.
            Assert.True(bo == 10);
            Assert.True(bo != 11);
        }

        [Fact]
        public void independent_clone()
        {
            BitsObject bo1 = new BitsObject(new bool[3]);
            // Plain assignment is expected to copy the bits, so the write through bo2 must leave
            // bo1 unchanged.
            BitsObject bo2 = bo1;
            bo2[0] = true;

            Assert.False(bo1[0]);
            Assert.NotEqual(bo1, bo2);
        }

        [Fact]
        public void get_value_from_dict()
        {
            // Keys built from bool arrays are looked up with integers. Equal values from either
            // construction path must therefore give equal hash codes and compare equal.
            var dict = new Dictionary<BitsObject, string>();
            dict[BOOLS[0]] = "A";
            dict[BOOLS[1]] = "B";
            dict[BOOLS[2]] = "C";
            dict[BOOLS[3]] = "D";

            Assert.Equal("A", dict[0]);
            Assert.Equal("B", dict[1]);
            Assert.Equal("C", dict[2]);
            Assert.Equal("D", dict[3]);
        }
    }
}
