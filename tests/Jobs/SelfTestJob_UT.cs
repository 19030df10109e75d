using Xunit;

namespace Belrelin.Test.Jobs
{
    public class SelfTestJob_UT
    {
        /// <summary>
        /// SELFTEST finds a resource text for every setting of the settings page and exits 0.
        /// </summary>
        [Fact]
        public void Selftest_finds_every_setting_text_and_exits_0()
        {
            using (var mp = new JobRunner())
            {
                Assert.Equal(0, mp.run("SELFTEST"));
                Assert.Contains("##### All self-test success #####", mp.output);
                Assert.DoesNotContain("No ", mp.output);
            }
        }
    }
}
