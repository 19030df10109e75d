/*
 * Tests FormParisOtpOptionsItem, an OTP option that owns one or more bit indexes and reports
 * through get_bit_value whether one of those bits is set. A one-bit item is switched directly by
 * enable_value and rejects add_option. A multi-bit item takes options as bool arrays with one
 * entry per bit index, and in these tests its bits read true after enable_value when an option
 * setting those bits has been added. enable_value refuses indexes outside the item's list, and
 * reset_value clears the bits back to false.
 */
using Belrelin.Common;
using RennoDor.Source;
using System;
using Xunit;

namespace MPToolUnitTest
{
    public class FormParisOtpOptionsItem_UT
    {
        /// <summary>
        /// xUnit constructs a new instance of this class for each test, so these items start fresh
        /// every time and state from one test's enable_value or add_option never carries into
        /// another.
        /// </summary>
        FormParisOtpOptionsItem item_one_bit = new FormParisOtpOptionsItem()
        {
            OtpTitle = "test1",
            BitIndexes = new int[] { 62 },
        };
        FormParisOtpOptionsItem item_two_bits = new FormParisOtpOptionsItem()
        {
            OtpTitle = "test2",
            BitIndexes = new int[] { 61, 60 },
        };

        /// <summary>
        /// These constants repeat the BitIndexes values above and must be kept in step with them.
        /// </summary>
        const int ONE_BIT_REF_INDEX = 62;
        const int TWO_BITS_REF_INDEX_1 = 61;
        const int TWO_BITS_REF_INDEX_2 = 60;

        [Fact]
        [Trait("one_bit", "")]
        public void one_bit_get_value_false()
        {
            Assert.False(item_one_bit.get_bit_value(ONE_BIT_REF_INDEX));
        }

        [Fact]
        [Trait("one_bit", "")]
        public void one_bit_get_value_true()
        {
            item_one_bit.enable_value(ONE_BIT_REF_INDEX);
            Assert.True(item_one_bit.get_bit_value(ONE_BIT_REF_INDEX));
        }

        [Fact]
        [Trait("one_bit", "")]
        public void one_bit_enable_error_index()
        {
            Assert.ThrowsAny<ArgumentException>(() => {
                // 52 is not in the item's BitIndexes {62}, so it is rejected as an argument.
                item_one_bit.enable_value(52);
            });
        }

        [Fact]
        [Trait("one_bit", "")]
        public void one_bit_add_option()
        {
            Assert.ThrowsAny<InvalidOperationException>(() => {
                // Adding an option to a one-bit item is treated as an invalid operation, not as a
                // bad argument.
                item_one_bit.add_option(new bool[] { false }, "desc1");
            });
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
            // Option arrays line up with BitIndexes by position: {true, false} sets index 61, the
            // first entry, and {false, true} below sets 60.
            item_two_bits.add_option(new bool[] { true, false }, "bit1 enable");
            item_two_bits.enable_value(TWO_BITS_REF_INDEX_1);
            Assert.True(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_1));
        }

        [Fact]
        [Trait("two_bits", "")]
        public void two_bits_get_2nd_value_true()
        {
            item_two_bits.add_option(new bool[] { false, true }, "bit2 enable");
            item_two_bits.enable_value(TWO_BITS_REF_INDEX_2);
            Assert.True(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_2));
        }

        [Fact]
        [Trait("two_bits", "")]
        public void two_bits_get_all_value_true()
        {
            item_two_bits.add_option(new bool[] { true, true }, "all enable");
            item_two_bits.enable_value(TWO_BITS_REF_INDEX_1);
            item_two_bits.enable_value(TWO_BITS_REF_INDEX_2);
            Assert.True(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_1));
            Assert.True(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_2));
        }

        [Fact]
        [Trait("two_bits", "")]
        public void two_bits_get_value_not_set_option()
        {
            // With only the all-false option registered, enabling 61 and then 60 leaves both bits
            // reading false, and the resulting state matches no registered option.
            item_two_bits.add_option(new bool[] { false, false }, "default");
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
            Assert.ThrowsAny<ArgumentException>(() => {
                item_two_bits.enable_value(51);
            });
        }

        [Fact]
        [Trait("two_bits", "")]
        public void two_bits_add_option()
        {
            Assert.ThrowsAny<ArgumentException>(() => {
                // Three flags for a two-bit item: the option length must equal the number of bit
                // indexes.
                item_two_bits.add_option(new bool[] { true, true, true }, "desc");
            });
        }

        [Fact]
        [Trait("two_bits", "")]
        public void two_bits_reset()
        {
            item_two_bits.add_option(new bool[] { true, true }, "all enable");
            item_two_bits.enable_value(TWO_BITS_REF_INDEX_1);
            item_two_bits.enable_value(TWO_BITS_REF_INDEX_2);
            // reset_value must clear both bits even though {true, true} is a registered option.
            item_two_bits.reset_value();
            Assert.False(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_1));
            Assert.False(item_two_bits.get_bit_value(TWO_BITS_REF_INDEX_2));
        }
    }
}
