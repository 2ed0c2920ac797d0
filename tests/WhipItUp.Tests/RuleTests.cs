// The rules the jobs rest on, through the mod's own code.
using WhipItUp.Ui;
using WhipItUp.Weapons;
using Xunit;

namespace WhipItUp.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ViewerZoomPitchYawAndPanStayWithinTheirLimits()
        {
            // 7 times 1.2 is 8.4, which is cut to the upper bound 8. One step down from 0.55 would
            // fall below 0.5, so it stops at the lower bound.
            Assert.Equal(8f, ViewerMath.StepZoom(7f, 1f, 1.2f, 0.5f, 8f));
            Assert.Equal(0.5f, ViewerMath.StepZoom(0.55f, -1f, 1.2f, 0.5f, 8f));
            Assert.Equal(80f, ViewerMath.ClampPitch(95f, 80f));
            // 200 is past 180, so it wraps by 360 to -160.
            Assert.Equal(-160f, ViewerMath.WrapYaw(200f));
            float x = 3f, y = 4f, z = 0f;
            Assert.True(ViewerMath.ClampLength(ref x, ref y, ref z, 1f));
            // The vector of length 5 is scaled to length 1, so x becomes 3/5 = 0.6. The true
            // result reports that it had to be shortened.
            Assert.Equal(0.6f, x, 4);
        }

        [Fact]
        public void SelectionRefusesAWeaponTheCatalogLacksAndKeepsTheRankAcrossFamilies()
        {
            var catalog = new System.Collections.Generic.List<WeaponInfo> { new WeaponInfo("Paddle", 1, "a", ""), new WeaponInfo("Paddle", 3, "b", ""), new WeaponInfo("Whip", 3, "c", ""), new WeaponInfo("Whip", 5, "d", "") };
            var s = new WeaponSelection(catalog);
            int changes = 0;
            s.Changed += () => changes++;
            // The catalog has no Flogger, so this set fails and raises no Changed.
            Assert.False(s.Set("Flogger", 1));
            Assert.True(s.SetRank(3));
            Assert.True(s.SetFamily("Whip"));
            Assert.Equal(3, s.Rank);
            Assert.True(s.SetFamily("Paddle") && s.SetRank(1) && s.SetFamily("Whip"));
            // Whip has no rank 1 in this catalog, and the rank comes out as 3.
            Assert.Equal(3, s.Rank);
            // Five matches the number of calls above that returned true.
            Assert.Equal(5, changes);
        }

        [Fact]
        public void LadderAmountsFollowTheUpgradeRules()
        {
            var hide = new Ladder.Ingredient("LeatherScraps", 10);
            Assert.Equal(10, Ladder.UpgradeAmount(hide, 1));
            Assert.Equal(5, Ladder.UpgradeAmount(hide, 2));
            Assert.Equal(15, Ladder.UpgradeAmount(hide, 4));
            Assert.Equal(17, Ladder.UpgradeAmount(hide, 5));
            Assert.Equal(2, Ladder.UpgradeAmount(Ladder.Ingredients[0][3], 4));
            Assert.Throws<System.ArgumentOutOfRangeException>(() => Ladder.PrefabName("Whip", 8));
            // Index 5 is the sixth rank, whose fourth ingredient resolves to FlametalNew, the
            // metal of Flogger_V6 in ItemTests.
            Assert.Equal("FlametalNew", Ladder.Resolve(Ladder.Ingredients[5][3], n => n == "FlametalNew"));
        }
    }
}
