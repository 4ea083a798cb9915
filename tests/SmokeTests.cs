/*
 * Checks that pressing F8 in a room draws the Group Manager window.
 */
using Xunit;

namespace IxsaVel.Tests
{
    public class SmokeTests : ModTest
    {
        [Fact]
        public void GroupManagerOpens()
        {
            Room();
            Run("key F8", "frames 1");
            Assert.True(Drawn("window", "Group Manager"));
        }
    }
}
