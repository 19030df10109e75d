/*
 * Exercises an OTP option item that owns one or two bit positions: reading and setting those bits,
 * rejecting indexes outside BitIndexes, checking option patterns against the bit count, and reset.
 * xUnit builds a fresh instance of the test class for each test, so both item fields start cleared
 * every time and changes made by one test do not leak into another.
 */
using System;
using Xunit;
using Belrelin.Common;
using Belrelin.GUI;

namespace Belrelin.UnitTest
{
    public class FormParisOtpOptionsItem_UT
    {
        /// <summary>
        /// Bit positions owned by the items; any other index, such as 52 or 51 below, lies outside
        /// BitIndexes.
        /// </summary>
        private const int ONE_BIT_REF_INDEX = 62;
        private const int TWO_BITS_REF_INDEX_1 = 61;
        private const int TWO_BITS_REF_INDEX_2 = 60;
        private FormParisOtpOptionsItem item_one_bit = 
            new FormParisOtpOptionsItem() { 
                OtpTitle = "test1", 
                BitIndexes = new int[1] { ONE_BIT_REF_INDEX }
            };

        private FormParisOtpOptionsItem item_two_bits =
            new FormParisOtpOptionsItem()
            {
                OtpTitle = "test2",
                BitIndexes = new int[2] { TWO_BITS_REF_INDEX_1, TWO_BITS_REF_INDEX_2 }
            };

        [Fact]
        [Trait("one_bit", "")]
        public void one_bit_get_value_false()
        {
            // A newly built item is expected to report its bit as clear.
            Assert.False(item_one_bit.get_bit_value(ONE_BIT_REF_INDEX));
        }
        [Fact]
        [Trait("one_bit", "")]
        public void one_bit_get_value_true()
        {
            // The one-bit tests enable the bit without adding an option first, since that item
            // refuses options.
            item_one_bit.enable_value(ONE_BIT_REF_INDEX);
            Assert.True(item_one_bit.get_bit_value(ONE_BIT_REF_INDEX));
        }
        private void add_option_to_one_bit_item()
        {
            // Wrapped in a method so ThrowsAny can take it as an Action; the single-bit item is
            // expected to refuse any option with InvalidOperationException.
            item_one_bit.add_option((BitsObject)new bool[1], "desc1");
        }
        [Fact]
        [Trait("one_bit", "")]
        public void one_bit_enable_error_index()
        {
            Assert.ThrowsAny<ArgumentException>(() =>
            {
                // 52 is not in BitIndexes {62}, so an ArgumentException or a subtype of it is
                // expected.
                item_one_bit.enable_value(52);
            });
        }
        [Fact]
        [Trait("one_bit", "")]
        public void one_bit_add_option()
        {
            Assert.ThrowsAny<InvalidOperationException>(add_option_to_one_bit_item);
        }
        [Fact]
        [Trait("one_bit", "")]
        public void one_bit_reset_value()
        {
            item_one_bit.enable_value(ONE_BIT_REF_INDEX);
            item_one_bit.reset_value();
            Assert.False(item_one_bit.get_bit_value(ONE_BIT_REF_INDEX));
        }
        [Fact]
        [Trait("two_bits", "")]
        public void two_bits_get_1st_value_false()
        {
            Assert.False(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_1));
        }
        [Fact]
        [Trait("two_bits", "")]
        public void two_bits_get_2nd_value_false()
        {
            Assert.False(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_2));
        }
        [Fact]
        [Trait("two_bits", "")]
        public void two_bits_get_1st_value_true()
        {
            // The tests pair array element 0 with BitIndexes[0] (61) and element 1 with 60, so
            // {true,false} is the pattern for bit 61 alone.
            item_two_bits.add_option((BitsObject)new bool[] { true, false }, "bit1 enable");
            item_two_bits.enable_value(TWO_BITS_REF_INDEX_1);
            Assert.True(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_1));
        }
        [Fact]
        [Trait("two_bits", "")]
        public void two_bits_get_2nd_value_true()
        {
            item_two_bits.add_option((BitsObject)new bool[] { false, true }, "bit2 enable");
            item_two_bits.enable_value(TWO_BITS_REF_INDEX_2);
            Assert.True(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_2));
        }
        [Fact]
        [Trait("two_bits", "")]
        public void two_bits_get_all_value_true()
        {
            item_two_bits.add_option((BitsObject)new bool[] { true, true }, "all enable");
            item_two_bits.enable_value(TWO_BITS_REF_INDEX_1);
            item_two_bits.enable_value(TWO_BITS_REF_INDEX_2);
            Assert.True(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_1));
            Assert.True(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_2));
        }
        [Fact]
        [Trait("two_bits", "")]
        public void two_bits_get_value_not_set_option()
        {
            // Only the all-clear pattern is registered; enabling 61 and then 60 gives {true,false}
            // and then {true,true}, and neither has an option, so both reads are expected false
            // and the item reports no option for its current value.
            item_two_bits.add_option((BitsObject)0ul, "default");
            item_two_bits.enable_value(TWO_BITS_REF_INDEX_1);
            Assert.False(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_1));
            item_two_bits.enable_value(TWO_BITS_REF_INDEX_2);
            Assert.False(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_2));
            Assert.False(item_two_bits.is_current_enable_value_has_option());
        }
        [Fact]
        [Trait("two_bits", "")]
        public void two_bits_enable_error_index()
        {
            Assert.ThrowsAny<ArgumentException>(() =>
            {
                item_two_bits.enable_value(51);
            });
        }

        private void add_three_bits_option_to_two_bits_item()
        {
            // Three elements against two bit indexes is a length mismatch, expected to raise
            // ArgumentException.
            item_two_bits.add_option((BitsObject)new bool[] { true, true, true }, "desc");
        }

        [Fact]
        [Trait("two_bits", "")]
        public void two_bits_add_option()
        {
            Assert.ThrowsAny<System.ArgumentException>(() =>
            {
                add_three_bits_option_to_two_bits_item();
            });
        }
        [Fact]
        [Trait("two_bits", "")]
        public void two_bits_reset()
        {
            item_two_bits.add_option((BitsObject)new bool[] { true, true }, "all enable");
            item_two_bits.enable_value(TWO_BITS_REF_INDEX_1);
            item_two_bits.enable_value(TWO_BITS_REF_INDEX_2);
            // Reset is expected to clear every owned bit, not only the last one enabled.
            item_two_bits.reset_value();
            Assert.False(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_1));
            Assert.False(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_2));
        }
    }
}
