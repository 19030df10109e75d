using Xunit;

namespace MPToolUnitTest
{
    /// <summary>
    /// Unit test of Belrelin MP Tool Component Lib
    /// Data prepare
    /// </summary>
    public class PathLib_UT
    {
        /// <summary>
        /// Description: 
        /// Check a relative path is resolved against the base path of the tool
        /// </summary>
        [Fact]
        public void get_absolute_path_by_relative_path()
        {
            // The input has no drive or leading separator, so it counts as relative.
            string in_path = $"demo_path\\demo_file.txt";
            string act_ret = Belrelin.Common.PathLib.get_absolute_path(in_path, "");

            // The expected result is the tool base path and the input joined with one backslash.
            string expect_ret = $"{Belrelin.Common.PathLib.BASE_PATH_OF_TOOL}\\{in_path}";
            Assert.Equal(expect_ret, act_ret);
        }

        /// <summary>
        /// Description: 
        /// Check an absolute path is returned unchanged
        /// </summary>
        [Fact]
        public void get_absolute_path_by_absolute_path()
        {
            // An input with a drive letter is returned as it is, unchanged.
            string in_path = $"C:\\demo_path\\demo_file.txt";
            string act_ret = Belrelin.Common.PathLib.get_absolute_path(in_path, "");

            string expect_ret = $"{in_path}";
            Assert.Equal(expect_ret, act_ret);
        }
    }
}
