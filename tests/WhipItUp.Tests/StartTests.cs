// The start and settings jobs, through the host as a user runs it.
using System.IO;
using Xunit;

namespace WhipItUp.Tests
{
    public class StartTests
    {
        [Fact]
        public void BootAnnouncesOnceAndSummarisesTheFeatures()
        {
            string o = HostRun.Run(HostRun.Debug, "frames 2");
            // The session header must appear exactly once per start.
            Assert.Equal(1, HostRun.Count(o, "NEW LOG SESSION STARTS HERE"));
            Assert.Contains("WhipItUp 2.0.3 loaded (dll built ", o);
            Assert.Contains("Plugin: Awake finished (architecture features, installer ok; paddle True, flogger True, whip True, viewer True)", o);
        }

        [Fact]
        public void DebugLogFollowsItsSwitchAndDropsRepeats()
        {
            // With no cfg the debug log starts off. The Paddle change comes before the log is
            // switched on, and Flogger is then changed three times.
            string o = HostRun.Run(null, "set General \"Enable Paddle\" false", "set DebugLog Enable true",
                "set General \"Enable Flogger\" false", "set General \"Enable Flogger\" true", "set General \"Enable Flogger\" false");
            Assert.DoesNotContain("Plugin: Awake finished", o);
            Assert.DoesNotContain("[General] Enable Paddle changed", o);
            // Three Flogger changes are made, yet only one refresh line is expected.
            Assert.Equal(1, HostRun.Count(o, "Plugin: config [General] Enable Flogger changed - refreshing the features"));
        }

        [Fact]
        public void CfgIsWrittenWithItsSixEntriesAndDescriptions()
        {
            using (var h = new HostRun())
            {
                // End lets the host quit first. The cfg must be read before Dispose, which deletes
                // the folder.
                h.End();
                string cfg = File.ReadAllText(h.CfgPath);
                // These are the defaults of a fresh file: every General switch on and the DebugLog
                // Enable off.
                foreach (string key in new[] { "Enable Mod = true", "Enable Paddle = true", "Enable Flogger = true", "Enable Whip = true", "Enable Viewer = true", "Enable = false" })
                    Assert.Contains(key, cfg);
                Assert.Contains("## Switches the whole mod on / off while playing.", cfg);
            }
        }

        [Fact]
        public void OldKeysAreMigratedAndDropped()
        {
            // The file holds two old keys, General EnableAll and Paddle Enable, both false.
            using (var h = new HostRun("[General]\nEnableAll = false\n\n[Paddle]\nEnable = false\n"))
            {
                string o = h.End();
                string cfg = File.ReadAllText(h.CfgPath);
                Assert.Contains("Config: 2 entry(ies) that are no longer settings were removed from the file", o);
                // Their false values carry over to Enable Mod and Enable Paddle.
                Assert.Contains("Enable Mod = false", cfg);
                Assert.Contains("Enable Paddle = false", cfg);
                Assert.DoesNotContain("EnableAll", cfg);
                Assert.DoesNotContain("[Paddle]", cfg);
            }
        }

        [Fact]
        public void MasterSwitchMakesTheModInert()
        {
            string o = HostRun.Run(HostRun.Debug, "set General \"Enable Mod\" false");
            Assert.Contains("Config: Enable Mod = False, the mod is inert (no effects or menus)", o);
            // With the master switch off, no feature is left running.
            Assert.Contains("ModInstaller: refreshed, running []", o);
        }

        [Fact]
        public void AnyChangeRefreshesTheFeatures()
        {
            string o = HostRun.Run(HostRun.Debug, "set General \"Enable Whip\" false", "set General \"Enable Whip\" true");
            Assert.Contains("Plugin: config [General] Enable Whip changed - refreshing the features", o);
            Assert.Contains("WhipFeature: stopped", o);
            // Turning Whip back on brings the running list back to five features.
            Assert.Contains("ModInstaller: refreshed, running [skill, paddle, flogger, whip, viewer]", o);
        }

        [Fact]
        public void EditOnDiskIsReloaded()
        {
            using (var h = new HostRun(HostRun.Debug))
            {
                // WaitFor blocks until the host echoes the command, so the edit below is made
                // while the host is running.
                h.Send("frames 1").WaitFor("> frames 1");
                System.Threading.Thread.Sleep(300);
                File.WriteAllText(h.CfgPath, File.ReadAllText(h.CfgPath).Replace("Enable Whip = true", "Enable Whip = false"));
                // The host keeps running for 60 frames after the edit before quit is sent.
                h.Send("frames 60");
                string o = h.End();
                Assert.Contains("Config file changed on disk - reloaded.", o);
                Assert.Contains("WhipFeature: stopped", o);
            }
        }

        [Fact]
        public void OnlyTheServerOrAnAdminChangesSettings()
        {
            // The first change comes before peer client and is accepted. The second comes after
            // it, so it is refused and put back to true.
            string o = HostRun.Run(null, "set General \"Enable Whip\" false", "peer client", "set General \"Enable Flogger\" false");
            Assert.Contains("[General] Enable Whip = false", o);
            Assert.Contains("ModSync: [General] Enable Flogger = False refused - only the server or an admin may change it; put back to True", o);
            Assert.Contains("[General] Enable Flogger = true", o);
        }

        [Fact]
        public void QuitShutsDownCleanly()
        {
            // No commands are sent, so the run only starts the host and quits it.
            string o = HostRun.Run(HostRun.Debug);
            Assert.Contains("Plugin: destroyed (installer gone True, watcher gone True)", o);
            Assert.Contains("ConfigReloader: stopped", o);
        }
    }
}
