// The hub jobs: the F6 window, its tabs and the 3D viewer, driven by keys and pointer commands.
using System.IO;
using Xunit;

namespace WhipItUp.Tests
{
    /// <summary>
    /// One host run with the debug log on is shared by the facts below. HostRun.After finds each
    /// ui, key and wheel command by its position in that run.
    /// </summary>
    public class HubTests : IClassFixture<HubTests.Session>
    {
        public sealed class Session
        {
            /// <summary>
            /// The ui dumps are indexed from 0 in order: after opening the hub, on the Flogger V3
            /// details, on the viewer, after Straight, on the Paddle V1 details, and after Escape
            /// closes the hub.
            /// </summary>
            public readonly string Out = HostRun.Run(HostRun.Debug, "world", "key F6", "ui",
                "pick Family Flogger", "pick Level 3", "click Details", "ui", "click Viewer", "ui",
                "pick Family Whip", "drag whipitup-viewport-image 50 20", "drag whipitup-viewport-image 0 1000",
                "drag whipitup-viewport-image 3000 0 1", "drag whipitup-viewport-image 3000 0 2", "wheel whipitup-viewport 1", "wheel whipitup-viewport 30",
                "click Straight", "ui", "click Coiled", "click \"Reset view\"",
                "pick Family Paddle", "pick Level 1", "click Details", "ui",
                "key W", "wheel whipitup-viewport 1", "key Escape", "ui", "key W", "wheel world 1");
        }

        private readonly string _o;
        public HubTests(Session s) { _o = s.Out; }

        [Fact]
        public void SettingsTabEditsTheCfgAndRefreshes()
        {
            // The host is held in a using block instead of Run, so its cfg can still be read after
            // End. Dispose deletes the working folder.
            using (var h = new HostRun(HostRun.Debug))
            {
                string o = h.Send("key F6", "click Settings", "ui", "pick \"Enable Whip\" false").End();
                string ui = HostRun.After(o, "ui");
                Assert.Contains("Label \"WhipItUp\"", ui);
                // The last key, plain Enable, is the DebugLog switch, listed next to the five
                // General switches.
                foreach (string key in new[] { "Enable Mod", "Enable Paddle", "Enable Flogger", "Enable Whip", "Enable Viewer", "Enable" })
                    Assert.Contains("Label \"" + key + "\"", ui);
                Assert.Contains("Plugin: config [General] Enable Whip changed - refreshing the features", o);
                Assert.Contains("Enable Whip = false", File.ReadAllText(h.CfgPath));
            }
        }

        [Fact]
        public void WeaponTabsFollowTheViewerSwitch()
        {
            string o = HostRun.Run(null, "key F6", "set General \"Enable Viewer\" false", "ui", "set General \"Enable Viewer\" true", "ui");
            // Index 0 is taken with the viewer off and index 1 after it is on again.
            Assert.DoesNotContain("Button \"Details\"", HostRun.After(o, "ui", 0));
            Assert.Contains("Button \"Settings\"", HostRun.After(o, "ui", 0));
            Assert.Contains("Button \"Viewer\"", HostRun.After(o, "ui", 1));
            Assert.Contains("Button \"Details\"", HostRun.After(o, "ui", 1));
        }

        [Fact]
        public void PickersShowThePickAndKeepItAcrossTabs()
        {
            Assert.Contains("pick: Level = 'V3 - Bear Necessities'", _o);
            // Level 3, picked on the flogger, shows as an upper-case title on the details tab
            // (index 1) and is still picked on the viewer tab (index 2).
            Assert.Contains("Label \"BEAR NECESSITIES\"", HostRun.After(_o, "ui", 1));
            Assert.Contains("Label \"Bear Necessities\"", HostRun.After(_o, "ui", 2));
        }

        [Fact]
        public void ViewerTurnsPansZoomsResetsAndSwitchesThePose()
        {
            Assert.Contains("rotate drag ended (button 0 released), view yaw 0 deg, pitch 20 deg", _o);
            // The second drag pushes pitch further, and it stops at 80 deg.
            Assert.Contains("view yaw 0 deg, pitch 80 deg", _o);
            // No line is expected for the button 1 drag, while the button 2 drag pans by -0.8 view
            // heights.
            Assert.DoesNotContain("(button 1, pointer", _o);
            Assert.Contains("pan drag ended (button 2 released), view yaw 0 deg, pitch 80 deg, zoom x1, pan (-0.8, 0, 0) view heights", _o);
            Assert.Contains("ViewerOrbit: zoom 1 -> 1.2 (1 step(s), range 0.5..8)", _o);
            // A wheel value of 30 is still logged as one step. Each step multiplies the zoom by
            // 1.2: 1 to 1.2, then 1.2 to 1.44.
            Assert.Contains("ViewerOrbit: zoom 1.2 -> 1.44 (1 step(s), range 0.5..8)", _o);
            Assert.Contains("drawn after reset button (yaw 20 deg, pitch 12 deg, zoom x1, pan (0, 0, 0) view heights)", _o);
            Assert.Contains("Button \"Coiled\"", HostRun.After(_o, "ui", 3));
            Assert.Contains("ViewerPose: straight -> coiled", _o);
            Assert.Contains("WeaponViewerRig: made at (0.00, -5000.00, 0.00) on layer 30", _o);
            // Level 3 carried over from the flogger to the whip, so Whip V3 is shown. The framing
            // radius 1.050 is half the 2.100 m tallest extent.
            Assert.Contains("WeaponViewerRig: showing Whip V3 'Bear Witness', bounds (0.040, 2.100, 0.040) m, framed on radius 1.050 m", _o);
        }

        [Fact]
        public void DetailsShowTheItemsNumbers()
        {
            string ui = HostRun.After(_o, "ui", 4);
            // Parts ending in a newline pin a whole label, so 30 cannot match inside a longer
            // number. Removing carriage returns lets those newlines match Windows output as well.
            foreach (string part in new[] { "Label \"GENERAL\"", "Label \"ATTACK 1\"", "Label \"ATTACK 2\"", "Label \"DEFENCE\"", "Label \"DURABILITY\"", "Label \"CRAFTING\"",
                "Label \"Blunt\"\n", "Label \"30\"\n", "Label \"48\"\n", "Label \"Workbench, level 1\"", "Label \"Tin\"\n", "Label \"6 (+2 per upgrade)\"", "Label \"Quality 4\"", "Label \"Clubs\"" })
                Assert.Contains(part, ui.Replace("\r", ""));
        }

        [Fact]
        public void DetailsOutsideAWorldShowOnlyTheNameAndANote()
        {
            // No world command is sent, so the details tab has no stats to show.
            string ui = HostRun.After(HostRun.Run(null, "key F6", "click Details", "ui"), "ui");
            Assert.Contains("Label \"BOAR'D GAME\"", ui);
            Assert.Contains("The stats are shown once a world is loaded.", ui);
            Assert.DoesNotContain("Label \"GENERAL\"", ui);
        }

        [Fact]
        public void OpenHubHoldsThePlayerAndTheGameCamera()
        {
            Assert.Contains("UiInputLock: held by 'FensaroCore.Hub'", _o);
            // Index 0 of key W comes while the hub is open, so the player must not move. Index 1
            // comes after Escape, and the player does move.
            Assert.DoesNotContain("player: moved", HostRun.After(_o, "key W", 0));
            // Index 1 is the viewport wheel sent while the hub is still open, and it must not
            // reach the game camera.
            Assert.DoesNotContain("camera: zoomed", HostRun.After(_o, "wheel whipitup-viewport 1", 1));
            Assert.Contains("ui: nothing on screen", HostRun.After(_o, "ui", 5));
            Assert.Contains("player: moved to (0.00, 0.00, 0.07)", HostRun.After(_o, "key W", 1));
            Assert.Contains("camera: zoomed to 3 m", HostRun.After(_o, "wheel world 1"));
        }
    }
}
