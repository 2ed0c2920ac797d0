/*
 * Holds every setting of the mod in one static class. The float and bool Tunable fields are built
 * when the type loads, while the six ConfigEntry switches stay null until Bind(ConfigFile) runs.
 * Bind fills each switch with a default migrated from old keys still in the file, then calls
 * ConfigTools.ApplyCommaFix with a capture taken before binding, and then ConfigTools.DropRemoved.
 * The On-style properties combine each family switch with the master through Functions and read a
 * still-null entry as on. The static constructor ties each weapon's rotation, grip and scale
 * values to that weapon's alignment event, and Viewer() copies the viewer values into a
 * ViewerSettings.
 */
using BepInEx.Configuration;
using UnityEngine;
using FensaroCore.Common;
using WhipItUp.Core;
using WhipItUp.Ui;
using static FensaroCore.Common.ModLog;

namespace WhipItUp
{
    internal static class ModSettings
    {
        /// <summary>
        /// These are null until Bind assigns them. On, PaddleOn, FloggerOn, WhipOn and ViewerOn
        /// read a null entry as true, but DebugLog is read directly and is only used here after
        /// Bind.
        /// </summary>
        public static ConfigEntry<bool> EnableMod, PaddleEnable, FloggerEnable, WhipEnable, ViewerEnable, DebugLog;

        /// <summary>
        /// Each Tunable is created by a static field initializer. Those initializers run before the
        /// static constructor below, which is why that constructor can attach SettingChanged
        /// handlers to them.
        /// </summary>
        public static readonly Tunable<float> WhooshVolume = new Tunable<float>("Sound", "WhooshVolume", 1.0f,
            0f, 3f, "Swing (whoosh) volume 0..1.");
        public static readonly Tunable<float> SlapVolume = new Tunable<float>("Sound", "SlapVolume", 2.2f,
            0f, 3f, "Hit (slap) volume (user setting 2.2; the game plays anything above 1 at full volume - SlapGain makes it louder still).");
        public static readonly Tunable<float> WhooshGain = new Tunable<float>("Sound", "WhooshGain", 1.5f,
            0.5f, 3f, "Loudness multiplier on the whoosh data (above ~0.7 peaks are soft-limited).");
        public static readonly Tunable<float> SlapGain = new Tunable<float>("Sound", "SlapGain", 1.0f,
            0.5f, 3f, "Loudness multiplier on the slap data (1 = the file as it is; more squashes the peaks).");
        public static readonly Tunable<float> FloggerSlapVolume = new Tunable<float>("Sound", "FloggerSlapVolume", 1.0f,
            0f, 3f, "Flogger hit volume (the file is played as it is).");
        public static readonly Tunable<bool> FloggerSlapSync = new Tunable<bool>("Sound", "FloggerSlapSync", true,
            "Start the flogger hit sound at its impact (skips the lead-in at playback, the file is not changed).");
        public static readonly Tunable<float> WhipSlapVolume = new Tunable<float>("Sound", "WhipSlapVolume", 1.0f,
            0f, 3f, "Whip hit volume (the file is played as it is).");
        public static readonly Tunable<bool> WhipSlapSync = new Tunable<bool>("Sound", "WhipSlapSync", true,
            "Start the whip hit sound at its impact (skips the lead-in at playback, the file is not changed).");
        public static readonly Tunable<bool> SlapTrim = new Tunable<bool>("Sound", "SlapTrim", true,
            "Cut the quiet 50 ms lead-in of the slap so it lands on the hit (also normalises it).");
        /// <summary>
        /// The rotation ranges span -360 to 360, so 270 and -90 give the same turn about this axis.
        /// </summary>
        public static readonly Tunable<float> PaddleRotX = new Tunable<float>("Paddle", "RotationX", 270f,
            -360f, 360f, "Paddle model rotation X (degrees) in the hand.");
        public static readonly Tunable<float> PaddleRotY = new Tunable<float>("Paddle", "RotationY", 180f,
            -360f, 360f, "Paddle model rotation Y (degrees) in the hand.");
        public static readonly Tunable<float> PaddleRotZ = new Tunable<float>("Paddle", "RotationZ", 0f,
            -360f, 360f, "Paddle model rotation Z (degrees) in the hand.");
        public static readonly Tunable<float> PaddleGrip = new Tunable<float>("Paddle", "GripOffset", 0.15f,
            -0.3f, 0.3f, "Metres the hand sits from the middle of the grip (+ = toward the blade).");
        public static readonly Tunable<float> PaddleScale = new Tunable<float>("Paddle", "Scale", 1f,
            0.5f, 2f, "Paddle model scale (1 = 0.65 m as modelled).");
        public static readonly Tunable<float> BackhandAngle = new Tunable<float>("Paddle", "BackhandAngle", 90f,
            -360f, 360f, "Wrist roll in degrees during attack 2 (0 = no roll, negative = the other way).");
        public static readonly Tunable<float> BackhandAxisX = new Tunable<float>("Paddle", "BackhandAxisX", 0f,
            -1f, 1f, "Roll axis X in the hand bone's own space.");
        public static readonly Tunable<float> BackhandAxisY = new Tunable<float>("Paddle", "BackhandAxisY", 1f,
            -1f, 1f, "Roll axis Y in the hand bone's own space (Y = along the forearm on Valheim's rig).");
        public static readonly Tunable<float> BackhandAxisZ = new Tunable<float>("Paddle", "BackhandAxisZ", 0f,
            -1f, 1f, "Roll axis Z in the hand bone's own space.");
        /// <summary>
        /// With the defaults the four clip times rise 0.30, 0.45, 0.68, 0.85, so the roll takes
        /// 0.15 of the clip to go in and 0.17 to come out. This class does not check that edited
        /// values keep that order.
        /// </summary>
        public static readonly Tunable<float> BackhandInStart = new Tunable<float>("Paddle", "BackhandInStart", 0.30f,
            0f, 1f, "Clip time where the roll starts.");
        public static readonly Tunable<float> BackhandInFull = new Tunable<float>("Paddle", "BackhandInFull", 0.45f,
            0f, 1f, "Clip time where the roll is complete (just before the swing).");
        public static readonly Tunable<float> BackhandOutStart = new Tunable<float>("Paddle", "BackhandOutStart", 0.68f,
            0f, 1f, "Clip time where the roll starts to unwind (after the hit).");
        public static readonly Tunable<float> BackhandOutEnd = new Tunable<float>("Paddle", "BackhandOutEnd", 0.85f,
            0f, 1f, "Clip time where the hand is back to normal.");
        /// <summary>
        /// Worked example: with the factor at 1.75, a rank whose attack 1 costs 16 stamina gets 16
        /// × 1.75 = 28 for attack 2, the ratio given in the description.
        /// </summary>
        public static readonly Tunable<float> BackhandStaminaFactor = new Tunable<float>("Paddle", "BackhandStaminaFactor", 1.75f,
            0.5f, 3f, "Attack 2 stamina = rank attack-1 stamina x this (the Flametal mace: 28 / 16). Game restart.");
        public static readonly Tunable<float> FloggerRotX = new Tunable<float>("Flogger", "RotationX", 270f,
            -360f, 360f, "Flogger model rotation X (degrees) in the hand.");
        public static readonly Tunable<float> FloggerRotY = new Tunable<float>("Flogger", "RotationY", 180f,
            -360f, 360f, "Flogger model rotation Y (degrees) in the hand.");
        public static readonly Tunable<float> FloggerRotZ = new Tunable<float>("Flogger", "RotationZ", 0f,
            -360f, 360f, "Flogger model rotation Z (degrees) in the hand.");
        public static readonly Tunable<float> FloggerGrip = new Tunable<float>("Flogger", "GripOffset", 0.15f,
            -0.3f, 0.3f, "Metres the hand sits from the middle of the grip (+ = toward the falls).");
        public static readonly Tunable<float> FloggerScale = new Tunable<float>("Flogger", "Scale", 1f,
            0.5f, 2f, "Flogger model scale (1 = 0.76 m as modelled).");
        public static readonly Tunable<float> WhipRotX = new Tunable<float>("Whip", "RotationX", 270f,
            -360f, 360f, "Whip model rotation X (degrees) in the hand.");
        public static readonly Tunable<float> WhipRotY = new Tunable<float>("Whip", "RotationY", 180f,
            -360f, 360f, "Whip model rotation Y (degrees) in the hand.");
        public static readonly Tunable<float> WhipRotZ = new Tunable<float>("Whip", "RotationZ", 0f,
            -360f, 360f, "Whip model rotation Z (degrees) in the hand.");
        public static readonly Tunable<bool> WhipCustomAnimations = new Tunable<bool>("Whip", "CustomAnimations", true,
            "Whip attacks play the whip's own clips with the keyed lash (T-013); off = the club / spear clips with the physics lash. Applies the next time a whip is equipped.");
        public static readonly Tunable<float> WhipGrip = new Tunable<float>("Whip", "GripOffset", 0.11f,
            -0.3f, 0.3f, "Metres the hand sits from the middle of the grip (+ = toward the lash).");
        /// <summary>
        /// The lash length scales with this value: the default 1.5 × the 1.8 m modelled length =
        /// 2.7 m, and the top of the range, 2.5, gives 4.5 m.
        /// </summary>
        public static readonly Tunable<float> WhipScale = new Tunable<float>("Whip", "Scale", 1.5f,
            0.5f, 2.5f, "Whip model scale (user default 1.5 = 2.7 m lash; 1 = 1.8 m as modelled).");
        public static readonly Tunable<float> WhipReach = new Tunable<float>("Whip", "Reach", 4.8f,
            1f, 8f, "Attack 1 range in metres (club: 2.4). Game restart.");
        public static readonly Tunable<float> WhipGrabRange = new Tunable<float>("Whip", "GrabRange", 5f,
            1f, 10f, "Attack 2 range in metres: an enemy within it gets the lash around the body and is pulled in. Game restart.");
        public static readonly Tunable<float> WhipHitStop = new Tunable<float>("Whip", "HitStop", 0.05f,
            0f, 0.15f, "How long your swing pauses when a whip hit lands, in seconds (game default for every melee weapon: 0.15; 0 = no pause; T-019).");
        public static readonly Tunable<float> WhipGrabDamage = new Tunable<float>("Whip", "GrabDamage", 2f,
            0.5f, 5f, "Attack 2 damage as a multiple of attack 1 (2 = twice the damage of a normal hit; T-017 / D-061). Game restart.");
        public static readonly Tunable<float> WhipGrabAngle = new Tunable<float>("Whip", "GrabAngle", 25f,
            5f, 90f, "Attack 2 cone in degrees. Game restart.");
        public static readonly Tunable<float> WhipPullForce = new Tunable<float>("Whip", "PullForce", 80f,
            0f, 300f, "How hard attack 2 pulls the enemy toward you (push force; heavy enemies move less).");
        public static readonly Tunable<float> WhipGrabSeconds = new Tunable<float>("Whip", "GrabSeconds", 0.9f,
            0.1f, 3f, "How long the lash stays wrapped around the body (visual).");
        public static readonly Tunable<float> WhipGrabPull = new Tunable<float>("Whip", "GrabPull", 25f,
            1f, 60f, "How fast the lash snaps around the body (1/s).");
        public static readonly Tunable<float> WhipGrabRadius = new Tunable<float>("Whip", "GrabRadius", 0.14f,
            0.05f, 0.5f, "Least radius of the wrap around the grabbed body (m); bigger creatures use their own body radius.");
        public static readonly Tunable<float> WhipLashStiffness = new Tunable<float>("Whip", "LashStiffness", 6f,
            0f, 20f, "While attacking: pull toward the straight lash (1/s; higher = snappier).");
        public static readonly Tunable<float> WhipLashGravity = new Tunable<float>("Whip", "LashGravity", 2f,
            0f, 5f, "While attacking: gravity on the lash (x Falls Gravity).");
        public static readonly Tunable<float> WhipCoilPull = new Tunable<float>("Whip", "CoilPull", 40f,
            1f, 80f, "While idle: pull into the coil (1/s; 40+ = it snaps into the coil).");
        public static readonly Tunable<float> WhipCoilReturnSeconds = new Tunable<float>("Whip", "CoilReturnSeconds", 0.3f,
            0.05f, 2f, "Time after an attack until the lash is fully coiled again.");
        public static readonly Tunable<float> WhipCoilRadius = new Tunable<float>("Whip", "CoilRadius", 0.18f,
            0.08f, 0.5f, "Coil loop radius in metres (world size).");
        public static readonly Tunable<float> WhipCoilDrop = new Tunable<float>("Whip", "CoilDrop", 0f,
            -0.5f, 0.5f, "Slides the coil along the handle in metres (negative = back toward the hand; the first bones stay at the collar).");
        public static readonly Tunable<float> FallGravity = new Tunable<float>("Falls", "Gravity", 9.8f,
            0f, 20f, "Downward pull on the falls (m/s2; the world's is 9.81).");
        public static readonly Tunable<float> FallStiffness = new Tunable<float>("Falls", "Stiffness", 0.03f,
            0f, 2f, "Pull back toward the straight rest shape per second (0 = fully limp; above ~1 the falls stop hanging).");
        public static readonly Tunable<float> FallDamping = new Tunable<float>("Falls", "Damping", 0.08f,
            0f, 0.5f, "Velocity lost per frame (0..1; higher = calmer falls).");
        public static readonly Tunable<float> FallInertia = new Tunable<float>("Falls", "Inertia", 0.6f,
            0f, 1f, "How much of the hand's motion the falls lag behind (0 = rigid, 1 = full).");
        public static readonly Tunable<float> ViewerRotateSpeed = new Tunable<float>("Viewer", "RotateSpeed", 0.4f,
            0.05f, 2f, "Degrees the weapon turns per UI pixel you drag.");
        public static readonly Tunable<float> ViewerZoomStep = new Tunable<float>("Viewer", "ZoomStep", 1.2f,
            1.02f, 2f, "Magnification factor per mouse-wheel notch or +/- press (1.2 = 20 % closer).");
        public static readonly Tunable<float> ViewerZoomMax = new Tunable<float>("Viewer", "ZoomMax", 8f,
            1f, 20f, "Most magnification (x times; 1 = the whole weapon fits the frame).");
        public static readonly Tunable<float> ViewerZoomMin = new Tunable<float>("Viewer", "ZoomMin", 0.5f,
            0.2f, 1f, "Least magnification (x times; below 1 the weapon is smaller than the frame).");
        public static readonly Tunable<float> ViewerPitchLimit = new Tunable<float>("Viewer", "PitchLimit", 80f,
            0f, 89f, "Degrees the view may tilt up or down.");
        public static readonly Tunable<float> ViewerFrameHeight = new Tunable<float>("Viewer", "FrameHeight", 420f,
            200f, 800f, "Height of the 3D view in UI pixels (1080p reference; reopen the menu to apply).");
        public static readonly Tunable<float> ViewerMargin = new Tunable<float>("Viewer", "Margin", 0.08f,
            0f, 0.5f, "Room around the weapon at zoom 1 (0.08 = 8 %).");
        public static readonly Tunable<float> ViewerStartYaw = new Tunable<float>("Viewer", "StartYaw", 20f,
            -180f, 180f, "Degrees the default view (and Reset) is turned.");
        public static readonly Tunable<float> ViewerStartPitch = new Tunable<float>("Viewer", "StartPitch", 12f,
            -89f, 89f, "Degrees the default view (and Reset) looks down on the weapon.");
        public static readonly Tunable<float> ViewerPanSpeed = new Tunable<float>("Viewer", "PanSpeed", 1f,
            0.2f, 3f, "How far the weapon moves per pixel you middle-drag (x times; 1 = it follows the mouse exactly).");
        public static readonly Tunable<float> ViewerPanLimit = new Tunable<float>("Viewer", "PanLimit", 0.8f,
            0f, 3f, "Farthest the weapon may be moved from the middle, in view heights at zoom 1 (0.8 = about half a weapon length).");

        /// <summary>
        /// This is the master switch, and a null EnableMod (before Bind) counts as on. Every family
        /// property below ANDs its own switch with this value through Functions.IsOn, so turning
        /// the master off at runtime makes all of them false without changing the family entries.
        /// </summary>
        public static bool On => EnableMod == null || EnableMod.Value;
        /// <summary>
        /// Example: EnableMod true and PaddleEnable false gives IsOn(true, false) = false, and
        /// EnableMod false gives false whatever PaddleEnable holds.
        /// </summary>
        public static bool PaddleOn => Functions.IsOn(On, PaddleEnable == null || PaddleEnable.Value);
        public static bool FloggerOn => Functions.IsOn(On, FloggerEnable == null || FloggerEnable.Value);
        public static bool WhipOn => Functions.IsOn(On, WhipEnable == null || WhipEnable.Value);
        /// <summary>
        /// True when the flogger or the whip is on. The paddle never counts, so with only paddles
        /// enabled this is false.
        /// </summary>
        public static bool SkillOn => Functions.SkillNeeded(FloggerOn, WhipOn);
        public static bool ViewerOn => Functions.IsOn(On, ViewerEnable == null || ViewerEnable.Value);
        /// <summary>
        /// Looks a family up by name: "Paddle", "Flogger" or "Whip" in any letter case. Any other
        /// string, including null, gives false.
        /// </summary>
        public static bool FamilyOn(string family) => Functions.FamilyOn(family, PaddleOn, FloggerOn, WhipOn);
        /// <summary>
        /// The viewer toggle and the master must both be on, and at least one weapon family must be
        /// on. With every family off the viewer is hidden even when ViewerEnable is true.
        /// </summary>
        public static bool ViewerShown => Functions.ViewerShown(ViewerOn, PaddleOn, FloggerOn, WhipOn);

        /// <summary>
        /// This is the roll axis for the attack-2 wrist roll, read fresh from the three tunables on
        /// every access.
        /// </summary>
        public static Vector3 BackhandAxis
        {
            get
            {
                Vector3 a = new Vector3(BackhandAxisX.Value, BackhandAxisY.Value, BackhandAxisZ.Value);
                // The axis is normalised to unit length: (0, 2, 0) becomes (0, 1, 0) and (1, 1, 0)
                // becomes about (0.707, 0.707, 0). A vector whose squared length is at most 1e-6
                // (a length of 0.001 or less), such as all three set to 0, cannot be normalised
                // usefully and falls back to Vector3.up.
                return a.sqrMagnitude > 1e-6f ? a.normalized : Vector3.up;
            }
        }

        /// <summary>
        /// Each rotation property builds a new Vector3 from the current X, Y and Z tunables on
        /// every read. The event after it is raised by the static constructor's handlers whenever
        /// one of that family's rotation, grip or scale values changes.
        /// </summary>
        public static Vector3 PaddleRotation => new Vector3(PaddleRotX.Value, PaddleRotY.Value, PaddleRotZ.Value);
        public static event System.Action PaddleAlignmentChanged;
        public static Vector3 FloggerRotation => new Vector3(FloggerRotX.Value, FloggerRotY.Value, FloggerRotZ.Value);
        public static event System.Action FloggerAlignmentChanged;
        public static Vector3 WhipRotation => new Vector3(WhipRotX.Value, WhipRotY.Value, WhipRotZ.Value);
        public static event System.Action WhipAlignmentChanged;

        /// <summary>
        /// Copies the eleven viewer values into a new ViewerSettings and calls its Clamp with
        /// Verbose before returning it. Each call therefore yields a separate object that holds the
        /// float values as they were at that moment, and later config changes do not reach an
        /// object already returned.
        /// </summary>
        internal static ViewerSettings Viewer()
        {
            ViewerSettings v = new ViewerSettings
            {
                RotateSpeed = ViewerRotateSpeed.Value,
                ZoomStep = ViewerZoomStep.Value,
                ZoomMax = ViewerZoomMax.Value,
                ZoomMin = ViewerZoomMin.Value,
                PitchLimit = ViewerPitchLimit.Value,
                FrameHeight = ViewerFrameHeight.Value,
                Margin = ViewerMargin.Value,
                StartYaw = ViewerStartYaw.Value,
                StartPitch = ViewerStartPitch.Value,
                PanSpeed = ViewerPanSpeed.Value,
                PanLimit = ViewerPanLimit.Value,
            };
            v.Clamp(Verbose);
            Verbose($"ModSettings.Viewer(): viewer settings read, {(v != null)}");
            return v;
        }

        /// <summary>
        /// Runs once, after all the Tunable initializers above, and attaches one handler per
        /// alignment value, so a change to any of a family's five rotation, grip or scale values
        /// raises that family's event. The handler casts its sender to Tunable&lt;float&gt; for the
        /// log line, so SettingChanged has to be raised with the tunable itself as sender. ?.Invoke
        /// skips an event that has no subscribers.
        /// </summary>
        static ModSettings()
        {
            foreach (Tunable<float> t in new[] { PaddleRotX, PaddleRotY, PaddleRotZ, PaddleGrip, PaddleScale })
                t.SettingChanged += delegate (object s, System.EventArgs e) { Verbose("Config: paddle alignment " + (Tunable<float>)s); PaddleAlignmentChanged?.Invoke(); };
            foreach (Tunable<float> t in new[] { WhipRotX, WhipRotY, WhipRotZ, WhipGrip, WhipScale })
                t.SettingChanged += delegate (object s, System.EventArgs e) { Verbose("Config: whip alignment " + (Tunable<float>)s); WhipAlignmentChanged?.Invoke(); };
            foreach (Tunable<float> t in new[] { FloggerRotX, FloggerRotY, FloggerRotZ, FloggerGrip, FloggerScale })
                t.SettingChanged += delegate (object s, System.EventArgs e) { Verbose("Config: flogger alignment " + (Tunable<float>)s); FloggerAlignmentChanged?.Invoke(); };
        }

        /// <summary>Old ModToggles settings, read for migration only.</summary>
        private static bool Old(ConfigFile c, params string[] sectionAndKey)
        {
            if (RuleLog.IsOn()) Verbose(string.Format("ModSettings.Old(c={0})", c));
            // Reads ConfigFile's OrphanedEntries through reflection, including non-public members,
            // because that dictionary holds file lines no Bind has claimed, keyed by
            // ConfigDefinition with the raw text as value. That is where values under the old keys
            // remain.
            System.Reflection.PropertyInfo orphaned = typeof(ConfigFile).GetProperty("OrphanedEntries",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic);
            // If the property is missing or is not an IDictionary, orph stays null, the loop never
            // runs and the method returns true.
            System.Collections.IDictionary orph = orphaned != null
                ? orphaned.GetValue(c, null) as System.Collections.IDictionary : null;
            // The arguments are read as section and key pairs in order, and the first pair whose
            // stored text parses as a bool decides the result. The i + 1 bound ignores a trailing
            // unpaired argument. For EnableMod, General/Enable mod is tried before
            // General/EnableAll.
            for (int i = 0; orph != null && i + 1 < sectionAndKey.Length; i += 2)
            {
                ConfigDefinition d = new ConfigDefinition(sectionAndKey[i], sectionAndKey[i + 1]);
                if (orph.Contains(d))
                {
                    bool v;
                    // Trim followed by bool.TryParse accepts " False " or "TRUE". A value that is
                    // not a string, or text such as "yes", falls through to the next pair.
                    if (bool.TryParse((orph[d] as string ?? "").Trim(), out v))
                    {
                        if (RuleLog.IsOn()) Verbose(string.Format("ModSettings.Old: returns {0} (line 172)", v));
                        return v;
                    }
                }
            }
            if (RuleLog.IsOn()) Verbose(string.Format("ModSettings.Old: returns true (line 176) - inputs (c={0})", c));
            // With no usable old key the migrated default is true, so a file without old keys
            // starts with every switch on.
            return true;
        }

        /// <summary>
        /// Must run before the switches are read. Each Old(...) result is only the default passed
        /// to Bind, so it applies only when the new key is not yet in the file; a value already
        /// stored under the new key wins.
        /// </summary>
        public static bool Bind(ConfigFile c)
        {
            // The file is captured before the first Bind, and that capture is passed to
            // ApplyCommaFix only after all six entries are bound.
            string[] raw = ConfigTools.Capture(c);
            EnableMod = c.Bind("General", "Enable Mod", Old(c, "General", "Enable mod", "General", "EnableAll"),
                ConfigOrder.First("Switches the whole mod on / off while playing. Off: no effects and " +
                    "no menus from this mod; things already built stay in the world.", null));
            PaddleEnable = c.Bind("General", "Enable Paddle", Old(c, "Paddle", "Enable"),
                "The Paddle weapons (7 ranks, Clubs skill). Off: they are not added to the game. Needs a game restart.");
            FloggerEnable = c.Bind("General", "Enable Flogger", Old(c, "Flogger", "Enable"),
                "The Flogger weapons (7 ranks, Whips skill). Off: they are not added to the game. Needs a game restart.");
            WhipEnable = c.Bind("General", "Enable Whip", Old(c, "Whip", "Enable"),
                "The Whip weapons (7 ranks, Whips skill) with their own animations and lash. Off: they are not added to the game. Needs a game restart.");
            ViewerEnable = c.Bind("General", "Enable Viewer", Old(c, "Viewer", "Enable"),
                "The weapon viewer and details tabs in the QV hub (F6). Off: the tabs are not shown. Needs a game restart.");
            // The debug log has no older key to migrate and defaults to off.
            DebugLog = c.Bind("DebugLog", "Enable", false,
                "Writes detailed lines about everything the mod does to the BepInEx log (for bug reports). " +
                "Leave off while playing normally.");
            ConfigTools.ApplyCommaFix(c, raw);
            ConfigTools.DropRemoved(c);
            // Logged through ModLog.Info rather than Verbose, each time the master switch changes
            // after Bind.
            EnableMod.SettingChanged += delegate
            {
                ModLog.Info("Config: Enable Mod = " + EnableMod.Value +
                    (EnableMod.Value ? ", the mod is on" : ", the mod is inert (no effects or menus)"));
            };
            // Reads the derived properties, so the line shows the effective states with the master
            // folded in. For example, it prints "paddle False" when the master is off even if
            // Enable Paddle is true.
            Verbose("Config: bound (Enable Mod " + EnableMod.Value + ", paddle " + PaddleOn + ", flogger " + FloggerOn +
                ", whip " + WhipOn + ", skill " + SkillOn + ", viewer " + ViewerOn + ", debug log " + DebugLog.Value + ")");
            // Reports success only when all six entries were assigned; false means some Bind
            // returned null.
            return EnableMod != null && PaddleEnable != null && FloggerEnable != null && WhipEnable != null &&
                ViewerEnable != null && DebugLog != null;
        }
    }
}
