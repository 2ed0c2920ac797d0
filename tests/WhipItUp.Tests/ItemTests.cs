// The item jobs, in a world of the host example.
using System.Text.RegularExpressions;
using Xunit;

namespace WhipItUp.Tests
{
    public class ItemTests : IClassFixture<ItemTests.Session>
    {
        public sealed class Session
        {
            /// <summary>
            /// Paddle_V1 is crafted at qualities 1, 2 and 3 so the upgrade costs can be compared.
            /// The troll is hit first with Flogger_V1 in hand and later with Paddle_V1.
            /// </summary>
            public readonly string Out = HostRun.Run(HostRun.Debug, "world", "craft Paddle_V1", "craft Paddle_V1 2", "craft Paddle_V1 3",
                "craft Flogger_V6", "craft Whip_V7", "give Whip_V3", "equip Whip_V3", "spawn Troll 2", "give Flogger_V1", "equip Flogger_V1",
                "attack 1", "frames 400", "give Paddle_V1", "equip Paddle_V1", "attack 1");
        }

        private readonly string _o;
        public ItemTests(Session s) { _o = s.Out; }

        [Fact]
        public void OnlyTheFamiliesThatAreOnGetItemsAndTheSkillFollowsFloggerAndWhip()
        {
            // The debug section is appended to a cfg that switches Flogger and Whip off.
            string o = HostRun.Run("[General]\nEnable Flogger = false\nEnable Whip = false\n" + HostRun.Debug, "world", "craft Whip_V1");
            Assert.Contains("PaddleItems: 7 items added", o);
            Assert.DoesNotContain("FloggerItems: 7 items added", o);
            Assert.Contains("craft: no item 'Whip_V1'", o);
            // With both Flogger and Whip off, the Whips skill must not be registered at all.
            Assert.DoesNotContain("WhipSkill: 'Whips' registered", o);
        }

        [Fact]
        public void TheRanksHaveTheirStationsAndRecipes()
        {
            Assert.Contains("craft: Paddle_V1 quality 1 at piece_workbench 1: 10 LeatherScraps, 2 Resin, 5 Wood, 6 Tin", _o);
            Assert.Contains("craft: Flogger_V6 quality 1 at blackforge 1: 10 AskHide, 2 CharredBone, 5 Blackwood, 6 FlametalNew", _o);
            // Only three ingredients are listed because MooseHide is missing from the host, as the
            // next assertion shows.
            Assert.Contains("craft: Whip_V7 quality 1 at blackforge 2: 2 SealHide, 5 Frostwood, 6 Gold", _o);
            Assert.Contains("Whip_V7: ingredient 'MooseHide' is not in the game - the recipe is made WITHOUT it", _o);
        }

        [Fact]
        public void TheLadderSetsDamageAndAttackTwo()
        {
            Assert.Contains("damage: Troll takes 20 (health 580)", _o);
            // 30 is the Paddle_V1 damage that the harness hook reports.
            Assert.Contains("damage: Troll takes 30 (", _o);
            Assert.Contains("PaddleItems: Paddle_V1 attack 2 = MaceEldner 'mace_secondary'", _o);
            Assert.Contains("WhipItems: Whip_V1 attack 2 = SpearBronze 'spear_throw' as melee grab, range 5, angle 25, damage x2", _o);
        }

        [Fact]
        public void UpgradesCostAFlatTwoMetal()
        {
            Assert.Contains("craft: Paddle_V1 quality 2 at piece_workbench 1: 5 LeatherScraps, 1 Resin, 3 Wood, 2 Tin", _o);
            // Against the quality 1 cost of 10, 2, 5 and 6, quality 2 gives 5, 1, 3 and quality 3
            // gives 10, 2, 6, while Tin stays at 2 for both.
            Assert.Contains("craft: Paddle_V1 quality 3 at piece_workbench 1: 10 LeatherScraps, 2 Resin, 6 Wood, 2 Tin", _o);
        }

        [Fact]
        public void EveryItemGetsAnIconAndTheWhipIconBecomesTheSkillIcon()
        {
            Assert.Contains("(icon Whip_V3_IconSource_icon 128x128)", _o);
            Assert.Contains("WhipSkill: icon = Whip_V1 -> True", _o);
        }

        [Fact]
        public void TheModelIsInTheHandWithTheRanksAlbedo()
        {
            Assert.Contains("WhipItUpVisual [WhipMotion, FallChains] scale 1.5", _o);
            Assert.Contains("Whip_body [SkinnedMeshRenderer(Whip_mesh, 12 bones, Whip_V3_mat: whip_Albedo_V3)]", _o);
        }

        [Fact]
        public void TheWhipsSkillIsRegisteredOnceAndTrainedByFloggerAndWhip()
        {
            // The skill type number is captured so the flogger line can be matched against the
            // same value.
            Match m = Regex.Match(_o, @"WhipSkill: 'Whips' registered as skill type (\d+)");
            Assert.True(m.Success);
            // The skill is counted once, although both the flogger and the whip train it.
            Assert.Equal(1, HostRun.Count(_o, "WhipSkill: 'Whips' registered"));
            Assert.Contains("FloggerItems: Flogger_V1 skill " + m.Groups[1].Value, _o);
        }

        [Fact]
        public void FloggerHitsBleedFiveTicksOfTheLadderRate()
        {
            Assert.Contains("Bleed: 'SE_Flogger_V1_Bleed' started on 'Troll': 10 x 5", _o);
            Assert.Contains("Bleed: 'SE_Flogger_V1_Bleed' tick 5/5 on 'Troll' for 10", _o);
            // Exactly five damage lines of 10 are expected, one per bleed tick, so no other hit in
            // the run may deal 10.
            Assert.Equal(5, HostRun.Count(_o, "damage: Troll takes 10 ("));
        }

        [Fact]
        public void NamesAndDescriptionsShowAsText()
        {
            Assert.Contains("give: Whip_V3 'Bear Witness' - For making an impression", _o);
            // No name or description may be printed in its raw $whipitup_ key form.
            Assert.DoesNotContain("'$whipitup_", _o);
        }

        [Fact]
        public void TheItemsPlayTheirOwnSounds()
        {
            Assert.Contains("sound: sfx_whipitup_whoosh(Clone)", _o);
            Assert.Contains("sound: sfx_whipitup_flogger_slap(Clone) plays 'sfx_flogger_slap'", _o);
            Assert.Contains("sound: sfx_whipitup_slap(Clone) plays 'sfx_slap'", _o);
        }
    }
}
