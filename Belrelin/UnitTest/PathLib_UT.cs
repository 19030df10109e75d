/*
 * Checks that get_absolute_path prefixes a relative path with the tool's base folder and a
 * backslash, but returns a rooted path unchanged.
 */
using Xunit;
using Belrelin.Common;

namespace Belrelin.UnitTest
{
    public class PathLib_UT
    {
        [Fact]
        public void get_absolute_path_by_relative_path()
        {
            string fake_rel_path = "demo_path\\demo_file.txt";
            string act = PathLib.get_absolute_path(fake_rel_path);
            string exp = PathLib.BASE_PATH_OF_TOOL + "\\" + fake_rel_path;
            Assert.Equal(exp, act);
        }

        [Fact]
        public void get_absolute_path_by_absolute_path()
        {
            // This path starts with a drive letter, so it counts as already absolute.
            string fake_rel_path = "C:\\demo_path\\demo_file.txt";
            string act = PathLib.get_absolute_path(fake_rel_path);
            string exp = fake_rel_path;
            Assert.Equal(exp, act);
        }
    }
}
