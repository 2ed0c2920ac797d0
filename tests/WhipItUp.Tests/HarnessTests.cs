// The test harness jobs: the whipitup.* hooks, the arena and the self-test, through `hook`.
using Xunit;

namespace WhipItUp.Tests
{
    /// <summary>
    /// xUnit builds one Session for this class and passes the same instance to every fact, so the
    /// host runs once and each fact only searches the shared output.
    /// </summary>
    public class HarnessTests : IClassFixture<HarnessTests.Session>
    {
        public sealed class Session
        {
            /// <summary>
            /// The order of the commands matters. Arena runs before and after world, owned before
            /// and after give, and tabRegistered before and after the viewer is switched off, so
            /// HostRun.After can pick each half of a pair by its occurrence index.
            /// </summary>
            public readonly string Out = HostRun.Run(null, "hook whipitup.arena", "world",
                "hook whipitup.damage Paddle_V1", "hook whipitup.slash Whip_V1", "hook whipitup.blunt Paddle_V2", "hook whipitup.skill Paddle_V1",
                "hook whipitup.maxQuality Whip_V3", "hook whipitup.damage Nope",
                "hook whipitup.hasRecipe Whip_V7", "hook whipitup.station Whip_V7", "hook whipitup.cost Paddle_V1 2",
                "hook whipitup.owned Whip_V1", "give Whip_V1", "hook whipitup.owned Whip_V1", "equip Whip_V1", "hook whipitup.inHand Whip_V1",
                "spawn Troll 3", "attack 1", "attack 1", "hook whipitup.skillLevel Whip_V1", "hook whipitup.weapons",
                "hook whipitup.featureRunning whip", "hook whipitup.tabRegistered details", "set General \"Enable Viewer\" false",
                "hook whipitup.tabRegistered details", "hook whipitup.arena",
                "give Paddle_V1", "equip Paddle_V1", "frames 3", "hook whipitup.selftest");
        }

        private readonly string _o;
        public HarnessTests(Session s) { _o = s.Out; }

        [Fact]
        public void ItemHooksGiveTheLadderValuesAndAnErrorForAnUnknownPrefab()
        {
            Assert.Contains("hook: whipitup.damage = 30", _o);
            Assert.Contains("hook: whipitup.slash = 20", _o);
            Assert.Contains("hook: whipitup.blunt = 40.5", _o);
            Assert.Contains("hook: whipitup.skill = Clubs", _o);
            Assert.Contains("hook: whipitup.maxQuality = 4", _o);
            // The unknown prefab Nope is expected to surface as a thrown exception in the hook
            // line, not as a value.
            Assert.Contains("hook: whipitup.damage threw Exception: item Nope not found", _o);
        }

        [Fact]
        public void RecipeHooksGiveStationAndCost()
        {
            Assert.Contains("hook: whipitup.hasRecipe = true", _o);
            Assert.Contains("hook: whipitup.station = blackforge 2", _o);
            // The hook was asked for quality 2, and these amounts equal the quality 2 craft of
            // Paddle_V1 in ItemTests: half the base 10 hide, 2 resin and 5 wood (5, 1, 3), and a
            // flat 2 Tin.
            Assert.Contains("hook: whipitup.cost = LeatherScraps:5,Resin:1,Wood:3,Tin:2", _o);
        }

        [Fact]
        public void PlayerHooksFollowTheInventoryTheHandAndTheSkill()
        {
            // Index 0 is the owned check before give and index 1 the one after it. After cuts each
            // slice at the next echoed command, so one result cannot leak into the other.
            Assert.Contains("hook: whipitup.owned = false", HostRun.After(_o, "hook whipitup.owned", 0));
            Assert.Contains("hook: whipitup.owned = true", HostRun.After(_o, "hook whipitup.owned", 1));
            Assert.Contains("hook: whipitup.inHand = true", _o);
            Assert.Contains("hook: whipitup.skillLevel = 2", _o);
        }

        [Fact]
        public void WeaponsHookListsTheWeaponsOfTheFamiliesOnAtStart()
        {
            Assert.Contains("hook: whipitup.weapons = 21: Paddle_V1,", _o);
            // This is a separate host whose cfg switches Paddle and Flogger off, because the
            // shared session starts with every family on. Only the seven whips remain.
            string o = HostRun.Run("[General]\nEnable Paddle = false\nEnable Flogger = false\n", "world", "hook whipitup.weapons");
            Assert.Contains("hook: whipitup.weapons = 7: Whip_V1,Whip_V2,Whip_V3,Whip_V4,Whip_V5,Whip_V6,Whip_V7", o);
        }

        [Fact]
        public void FeatureAndTabHooksFollowTheSwitches()
        {
            Assert.Contains("hook: whipitup.featureRunning = true", _o);
            Assert.Contains("hook: whipitup.tabRegistered = true", HostRun.After(_o, "hook whipitup.tabRegistered", 0));
            Assert.Contains("hook: whipitup.tabRegistered = false", HostRun.After(_o, "hook whipitup.tabRegistered", 1));
        }

        [Fact]
        public void ArenaMovesThePlayerOrSaysThereIsNone()
        {
            Assert.Contains("hook: whipitup.arena = no local player - start a world first", _o);
            Assert.Contains("hook: whipitup.arena = moved Tester to the arena at (100.0, 0.0, 100.0)", _o);
        }

        [Fact]
        public void SelfTestRunsElevenChecksAndNoneFailsAfterAWhipWasSwapped()
        {
            Assert.Contains("hook: whipitup.selftest = InGameTests: 11 check(s), 10 PASS, 0 FAIL, 1 SKIP", _o);
            Assert.Contains("World_WhipSwapsKeptState PASS: 2 swap(s), every layer state carried over", _o);
            // The 21 recipes match the 21 weapons listed above. 6/2/2/2 is the metal for qualities
            // 1 to 4: 6 to craft, then a flat 2 per upgrade, as RuleTests also checks.
            Assert.Contains("World_MetalCostFlat PASS: 21 recipe(s), metal q1..q4 = 6/2/2/2", _o);
        }
    }
}
