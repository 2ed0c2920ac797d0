// The combat and motion jobs, through the game stand-in's own attack flow in the host example.
using System;
using System.IO;
using Xunit;

namespace WhipItUp.Tests
{
    /// <summary>
    /// All the output-checking facts share one Session, so the host runs once per class and each
    /// test only searches its text.
    /// </summary>
    public class CombatTests : IClassFixture<CombatTests.Session>
    {
        public sealed class Session
        {
            /// <summary>
            /// The commands run in this order, and some assertions depend on it: the whip's shorter
            /// pause must appear after the paddle's pause in the output.
            /// </summary>
            public readonly string Out = HostRun.Run(HostRun.Debug, "world",
                "spawn Troll 2", "spawn Greydwarf 2.5", "give Paddle_V1", "equip Paddle_V1", "attack 1", "attack 2",
                "give Flogger_V2", "equip Flogger_V2", "frames 5",
                "give Whip_V1", "equip Whip_V1", "frames 60", "attack 1", "attack 1", "frames 200", "attack 2",
                "equip Paddle_V1", "frames 3", "stand Whip_V1",
                "give Whip_V2", "equip Whip_V2", "hook whipitup.arena", "frames 30", "attack 1");
        }

        /// <summary>
        /// Output of the shared host run, searched by the tests that do not start their own run.
        /// </summary>
        private readonly string _o;
        public CombatTests(Session s) { _o = s.Out; }

        [Fact]
        public void SlapIsTrimmedAndBoostedFromRealSamples()
        {
            // Works on a private copy of the bin folder so the asset file can be edited without
            // affecting other runs; the copy is deleted before the assertion.
            string bin = HostRun.CopyOfBin();
            File.WriteAllBytes(Path.Combine(bin, "slap.wav"), Wav(44100, 0.3, 0.05, 0.5));
            // Swaps the 'AudioClip sfx_slap 0.3' line for one naming slap.wav. If that text is not
            // present, Replace changes nothing and the expected ClipTools line never appears.
            File.WriteAllText(Path.Combine(bin, "whipitup"), File.ReadAllText(Path.Combine(bin, "whipitup")).Replace("AudioClip sfx_slap 0.3", "AudioClip sfx_slap slap.wav"));
            string o;
            using (var h = new HostRun(HostRun.Debug, bin)) o = h.Send("world").End();
            Directory.Delete(bin, true);
            // The tone starts after 0.05 s of silence. Its first crest, about 1.1 ms later, is 0.5
            // * exp(-20 * 0.00114) ≈ 0.489. The trim of 45 ms gives 0.300 - 0.045 = 0.255 s.
            Assert.Contains("ClipTools: slap: 'sfx_slap' peak 0.489, x2.01, 45 ms lead-in removed (0.300 s -> 0.255 s)", o);
        }

        [Fact]
        public void ChangingASoundValueRebuildsTheClips()
        {
            // A unique temp folder per run, so parallel or repeated runs do not share files.
            string dir = Path.Combine(Path.GetTempPath(), "whipitup-snd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "slap.wav"), Wav(44100, 0.3, 0.05, 0.4));
            File.WriteAllText(Path.Combine(dir, "whipitup"), "AudioClip sfx_whoosh 0.2\nAudioClip sfx_slap slap.wav\n");
            // Sounds must be loaded from the bundle before Apply can build clips from them.
            WhipItUp.Sounds.WeaponSounds.Load(UnityEngine.AssetBundle.LoadFromFile(Path.Combine(dir, "whipitup")));
            var template = new UnityEngine.GameObject("sfx_template");
            template.AddComponent<UnityEngine.AudioSource>();
            template.AddComponent<ZSFX>();
            // The start effect's only prefab is the template that carries an AudioSource and ZSFX.
            var shared = new ItemDrop.ItemData.SharedData { m_startEffect = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = template } } } };
            WhipItUp.Sounds.WeaponSounds.Apply(shared, "Test", WhipItUp.Sounds.HitSound.Slap);
            ZSFX slap = WhipItUp.Sounds.WeaponSounds.SlapPrefab.GetComponent<ZSFX>();
            // m_audioClips[0] is read afresh after the setting changes, so the check passes if
            // that slot gets a rebuilt clip or if the same clip's samples change.
            float before = Loudness(slap.m_audioClips[0]);
            WhipItUp.ModSettings.SlapGain.Value = 2f;
            float after = Loudness(slap.m_audioClips[0]);
            // SlapGain is a shared static setting, so it is reset for later tests. An exception
            // thrown before this line would leave it at 2.
            WhipItUp.ModSettings.SlapGain.Reset();
            Directory.Delete(dir, true);
            // Requires at least 30 % more summed amplitude after the gain is raised to 2.
            Assert.True(after > before * 1.3f, "slap loudness " + before + " -> " + after);
        }

        /// <summary>
        /// Returns the sum of absolute sample values over all channels, not an average, so it only
        /// compares clips of equal length.
        /// </summary>
        private static float Loudness(UnityEngine.AudioClip c)
        {
            var data = new float[c.samples * c.channels];
            c.GetData(data, 0);
            float sum = 0f;
            foreach (float v in data) sum += Math.Abs(v);
            return sum;
        }

        // 16-bit mono: silence, then a decaying tone of the given peak.
        private static byte[] Wav(int rate, double seconds, double silence, double peak)
        {
            // Number of samples, for example 44100 * 0.3 = 13230.
            int n = (int)(rate * seconds);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The RIFF size is 36 header bytes after this field plus n * 2 data bytes, which makes
            // a 44-byte header in all.
            w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray());
            // fmt chunk: size 16, PCM format 1, one channel, the sample rate, a byte rate of rate
            // * 2, a block align of 2 and 16 bits per sample.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(n * 2);
            for (int i = 0; i < n; i++)
            {
                // Time is shifted by the silence length, so every sample before it is exactly
                // zero.
                double t = i / (double)rate - silence;
                // A 220 Hz sine under an exp(-20t) envelope, so it fades to about 1/e after 0.05
                // s.
                double v = t < 0 ? 0 : peak * Math.Exp(-t * 20) * Math.Sin(t * 2 * Math.PI * 220);
                // Scaled to 16-bit. A peak no larger than 1 keeps the value within short range.
                w.Write((short)Math.Round(v * 32767));
            }
            return ms.ToArray();
        }

        [Fact]
        public void OneSwingPlaysOneSlapOnTwoCreatures()
        {
            Assert.Contains("damage: Greydwarf takes 30", _o);
            Assert.Contains("duplicate slap of the same swing dropped", _o);
        }

        [Fact]
        public void PaddleAttackTwoRollsTheWrist()
        {
            Assert.Contains("BackhandRoll: Tester rolled at t", _o);
            Assert.Contains("BackhandRoll: Tester done at t", _o);
        }

        [Fact]
        public void WhipAttackTwoGrabsAndPulls()
        {
            Assert.Contains("Whip: attack 2 grabbed Troll", _o);
            Assert.Contains("pull 80 toward Player", _o);
            Assert.Contains("WhipMotion: grab wraps Troll", _o);
        }

        [Fact]
        public void WhipHitsPauseShorterThanOtherWeapons()
        {
            // Position of the paddle's 0.15 s pause, used below to require the whip's 0.05 s pause
            // to come later in the output.
            int paddle = _o.IndexOf("freeze: the swing pauses 0.15 s");
            Assert.True(paddle >= 0);
            Assert.Contains("Whip: hit-stop 0.15 s -> 0.05 s (Whip_V1)", _o);
            Assert.True(_o.IndexOf("freeze: the swing pauses 0.05 s") > paddle);
        }

        [Fact]
        public void DebugProbeReportsTheNearestCreature()
        {
            Assert.Contains("Whip: attack 2 hit check (range 5, angle 25", _o);
            Assert.Contains("nearest in front: Troll", _o);
        }

        [Fact]
        public void BleedTicksAndIsNotRestartedByANewHit()
        {
            Assert.Contains("Bleed: 'SE_Whip_V1_Bleed' hit again while bleeding - ignored", _o);
            Assert.Contains("Bleed: 'SE_Whip_V1_Bleed' tick 5/5 on 'Troll'", _o);
            // The bleed stops at five ticks, and a second hit does not add a sixth.
            Assert.DoesNotContain("tick 6/5", _o);
        }

        [Fact]
        public void FloggerFallsArePrimedAndSimulated()
        {
            Assert.Contains("FallChains: 5 chain(s) on WhipItUpVisual, 6 bone(s) each", _o);
            Assert.Contains("FallChains: WhipItUpVisual primed (5 chains)", _o);
        }

        [Fact]
        public void TheLashCoilsFollowsTheSheetAndCracks()
        {
            Assert.Contains("WhipMotion: Player -> coiled", _o);
            Assert.Contains("CHECK ok: WhipMotion: coil bone/node mismatch", _o);
            Assert.Contains("WhipMotion: Player -> keyed lash W", _o);
            Assert.Contains("CHECK ok: WhipMotion: keyed lash start vs the real lash start", _o);
            Assert.Contains("skipped - this swing's hit played its slap", _o);
            Assert.Contains("WhipMotion: crack W", HostRun.After(_o, "attack 1", 3));
            Assert.Contains("sound: sfx_whipitup_whip_slap(Clone)", HostRun.After(_o, "attack 1", 3));
        }

        [Fact]
        public void HoldingAWhipSwapsTheBodyClipsAndLettingGoPutsThemBack()
        {
            Assert.Contains("override of 'PlayerController' made: 4 clip slot(s) replaced of 7", _o);
            Assert.Contains("attack: primary plays state hash", _o);
            Assert.Contains("with clip 'Body_W", _o);
            Assert.Contains("WhipAnimations: Player back to 'PlayerController'", _o);
        }

        [Fact]
        public void AWhipLiesFlatOnAnItemStand()
        {
            Assert.Contains("WhipMotion: laid into itemstand board 'board'", _o);
            Assert.Contains("WhipMotion: dropped whip -> coiled (item stand)", _o);
        }
    }
}
