/*
 * Holds the mod's configuration: three BepInEx entries (General and DebugLog) bound by Bind, plus
 * many Tunable rows declared as static readonly fields and grouped by section (Sound, Paddle,
 * Flogger, Whip, Falls, Viewer). The static constructor subscribes to SettingChanged on each
 * weapon's rotation, grip and scale rows. It forwards every change to that weapon's single
 * parameterless event, so a subscriber gets one callback whichever of the five rows moved.
 * Read-only properties assemble Vector3 values from the rotation and backhand-axis rows. Viewer()
 * copies the viewer rows into one ViewerSettings package and clamps it.
 */
using System;
using BepInEx.Configuration;
using Fensaro.Common;
using UnityEngine;

namespace WhipItUp;

/// <summary>
/// The mod's settings. No game settings are replaced. Each weapon's alignment rows raise an event when they change,
/// so the models in the hand follow at once.
/// </summary>
internal static class ModSettings
{
    // ---- General ----
    public static ConfigEntry<bool>    EnableAll;
    /// <summary>
    /// Stays null until Bind runs, so reading MenuKey.Value before then throws a
    /// NullReferenceException.
    /// </summary>
    public static ConfigEntry<KeyCode> MenuKey;
    /// <summary>
    /// Before Bind assigns EnableAll, this reports true, so the mod counts as enabled until the
    /// entry exists; afterwards it follows the entry's value.
    /// </summary>
    public static bool On => EnableAll == null || EnableAll.Value;

    // ---- DebugLog ----
    public static ConfigEntry<bool> DebugLog;

    // ---- Weapons: Sound ----
    public static readonly Tunable<float> WhooshVolume = new("Sound", "WhooshVolume", 1f, 0f, 3f,
        "Swing (whoosh) volume 0..1.");
    /// <summary>
    /// The Tunable arguments read as section, key, default, lower bound, upper bound and
    /// description; the bool rows below take no bounds.
    /// </summary>
    public static readonly Tunable<float> SlapVolume = new("Sound", "SlapVolume", 2.2f, 0f, 3f,
        "Hit (slap) volume (user setting 2.2; the game plays anything above 1 at full volume - SlapGain makes it louder still).");
    /// <summary>
    /// Unlike the volume rows, whose ranges start at 0, both gain rows start at 0.5.
    /// </summary>
    public static readonly Tunable<float> WhooshGain = new("Sound", "WhooshGain", 1.5f, 0.5f, 3f,
        "Loudness multiplier on the whoosh data (above ~0.7 peaks are soft-limited).");
    public static readonly Tunable<float> SlapGain = new("Sound", "SlapGain", 1f, 0.5f, 3f,
        "Loudness multiplier on the slap data (1 = the file as it is; more squashes the peaks).");
    /// <summary>
    /// Per-weapon volume for the flogger hit, separate from the general SlapVolume row.
    /// </summary>
    public static readonly Tunable<float> FloggerSlapVolume = new("Sound", "FloggerSlapVolume", 1f, 0f, 3f,
        "Flogger hit volume (the file is played as it is).");
    /// <summary>
    /// Bool rows have only a default and no range; true is the default for both sync rows.
    /// </summary>
    public static readonly Tunable<bool>  FloggerSlapSync   = new("Sound", "FloggerSlapSync", true,
        "Start the flogger hit sound at its impact (skips the lead-in at playback, the file is not changed).");
    public static readonly Tunable<float> WhipSlapVolume    = new("Sound", "WhipSlapVolume", 1f, 0f, 3f,
        "Whip hit volume (the file is played as it is).");
    public static readonly Tunable<bool>  WhipSlapSync      = new("Sound", "WhipSlapSync", true,
        "Start the whip hit sound at its impact (skips the lead-in at playback, the file is not changed).");
    /// <summary>
    /// A plain on/off row with the default true.
    /// </summary>
    public static readonly Tunable<bool>  SlapTrim          = new("Sound", "SlapTrim", true,
        "Cut the quiet 50 ms lead-in of the slap so it lands on the hit (also normalises it).");

    /// <summary>Paddle alignment in the hand.</summary>
    public static readonly Tunable<float> PaddleRotX = new("Paddle", "RotationX", 270f, -360f, 360f,
        "Paddle model rotation X (degrees) in the hand.");
    /// <summary>
    /// All three rotation rows share the range -360..360, so a turn of up to a full circle can be
    /// entered in either direction; the defaults give (270, 180, 0).
    /// </summary>
    public static readonly Tunable<float> PaddleRotY = new("Paddle", "RotationY", 180f,    -360f, 360f, "Paddle model rotation Y (degrees) in the hand.");
    /// <summary>
    /// Last of the three Euler components that PaddleRotation combines into one Vector3.
    /// </summary>
    public static readonly Tunable<float> PaddleRotZ = new("Paddle", "RotationZ", 0f,   -360f, 360f, "Paddle model rotation Z (degrees) in the hand.");
    /// <summary>
    /// Bounded to ±0.3 m around the middle of the grip, with 0.15 as the default.
    /// </summary>
    public static readonly Tunable<float> PaddleGrip = new("Paddle", "GripOffset", 0.15f, -0.3f, 0.3f,
        "Metres the hand sits from the middle of the grip (+ = toward the blade).");
    /// <summary>
    /// This is one of five paddle rows that the static constructor hooks to PaddleAlignmentChanged.
    /// </summary>
    public static readonly Tunable<float> PaddleScale = new("Paddle", "Scale", 1f, 0.5f, 2f,
        "Paddle model scale (1 = 0.65 m as modelled).");

    /// <summary>
    /// Attack 2: roll of the hand so the paddle's flat turns horizontal. One axis plus four times, all in clip-time
    /// (0..1) coordinates.
    /// </summary>
    public static readonly Tunable<float> BackhandAngle = new("Paddle", "BackhandAngle", 90f,
        -360f, 360f, "Wrist roll in degrees during attack 2 (0 = no roll, negative = the other way).");
    /// <summary>
    /// The three axis rows need not form a unit vector, because BackhandAxis normalises them before
    /// use.
    /// </summary>
    public static readonly Tunable<float> BackhandAxisX = new("Paddle", "BackhandAxisX", 0f,  -1f, 1f, "Roll axis X in the hand bone's own space.");
    /// <summary>
    /// With the defaults (0, 1, 0), the roll turns about the bone's +Y axis, which is also the
    /// fallback BackhandAxis uses for a zero vector.
    /// </summary>
    public static readonly Tunable<float> BackhandAxisY = new("Paddle", "BackhandAxisY", 1f,  -1f, 1f, "Roll axis Y in the hand bone's own space (Y = along the forearm on Valheim's rig).");
    public static readonly Tunable<float> BackhandAxisZ = new("Paddle", "BackhandAxisZ", 0f,  -1f, 1f, "Roll axis Z in the hand bone's own space.");
    /// <summary>
    /// The four clip-time rows are each bounded to 0..1 on their own. Their defaults run in order:
    /// the roll builds from 0.3 to 0.45, is held until 0.68, and unwinds by 0.85.
    /// </summary>
    public static readonly Tunable<float> BackhandInStart  = new("Paddle", "BackhandInStart", 0.3f,  0f, 1f, "Clip time where the roll starts.");
    /// <summary>
    /// Between InStart and InFull the roll grows toward BackhandAngle; with the defaults that takes
    /// 0.15 of the clip.
    /// </summary>
    public static readonly Tunable<float> BackhandInFull   = new("Paddle", "BackhandInFull", 0.45f,  0f, 1f, "Clip time where the roll is complete (just before the swing).");
    /// <summary>
    /// Paired with OutEnd, this gives the defaults an unwind span of 0.85 - 0.68 = 0.17 of the
    /// clip.
    /// </summary>
    public static readonly Tunable<float> BackhandOutStart = new("Paddle", "BackhandOutStart", 0.68f, 0f, 1f, "Clip time where the roll starts to unwind (after the hit).");
    /// <summary>
    /// Last of the four times; with the default 0.85, the final 0.15 of the clip runs with no roll.
    /// </summary>
    public static readonly Tunable<float> BackhandOutEnd   = new("Paddle", "BackhandOutEnd", 0.85f, 0f, 1f, "Clip time where the hand is back to normal.");
    /// <summary>Attack 2 stamina as a multiple of the rank's attack-1 stamina.</summary>
    public static readonly Tunable<float> BackhandStaminaFactor = new("Paddle", "BackhandStaminaFactor", 1.75f, 0.5f, 3f,
        "Attack 2 stamina = rank attack-1 stamina x this (the Flametal mace: 28 / 16). Game restart.");

    /// <summary>Flogger alignment in the hand.</summary>
    public static readonly Tunable<float> FloggerRotX = new("Flogger", "RotationX", 270f,
        -360f, 360f, "Flogger model rotation X (degrees) in the hand.");
    /// <summary>
    /// Same range and defaults as the paddle rotation rows; FloggerRotation combines the three.
    /// </summary>
    public static readonly Tunable<float> FloggerRotY = new("Flogger", "RotationY", 180f, -360f, 360f, "Flogger model rotation Y (degrees) in the hand.");
    public static readonly Tunable<float> FloggerRotZ = new("Flogger", "RotationZ", 0f,   -360f, 360f, "Flogger model rotation Z (degrees) in the hand.");
    /// <summary>
    /// The grip row uses the same ±0.3 m bounds as the other weapons.
    /// </summary>
    public static readonly Tunable<float> FloggerGrip = new("Flogger", "GripOffset", 0.15f, -0.3f, 0.3f,
        "Metres the hand sits from the middle of the grip (+ = toward the falls).");
    /// <summary>
    /// This is one of five flogger rows that raise FloggerAlignmentChanged.
    /// </summary>
    public static readonly Tunable<float> FloggerScale = new("Flogger", "Scale", 1f, 0.5f, 2f,
        "Flogger model scale (1 = 0.76 m as modelled).");

    /// <summary>Whip alignment in the hand, sibling of the paddle and flogger rows.</summary>
    public static readonly Tunable<float> WhipRotX = new("Whip", "RotationX", 270f,
        -360f, 360f, "Whip model rotation X (degrees) in the hand.");
    /// <summary>
    /// Same range and defaults as the paddle and flogger rotation rows; WhipRotation combines the
    /// three.
    /// </summary>
    public static readonly Tunable<float> WhipRotY = new("Whip", "RotationY", 180f, -360f, 360f, "Whip model rotation Y (degrees) in the hand.");
    public static readonly Tunable<float> WhipRotZ = new("Whip", "RotationZ", 0f,   -360f, 360f, "Whip model rotation Z (degrees) in the hand.");
    /// <summary>
    /// Whip attacks play the whip's own clips with the keyed lash; off = the club / spear clips with the physics
    /// lash. Applies the next time a whip is equipped.
    /// </summary>
    public static readonly Tunable<bool> WhipCustomAnimations = new("Whip", "CustomAnimations", true,
        "Whip attacks play the whip's own clips with the keyed lash (T-013); off = the club / spear clips with the physics lash. Applies the next time a whip is equipped.");
    /// <summary>
    /// The five whip rows hooked to WhipAlignmentChanged are the three rotations, GripOffset and
    /// Scale. CustomAnimations and the lash and grab rows below are not hooked to any event here.
    /// </summary>
    public static readonly Tunable<float> WhipGrip = new("Whip", "GripOffset", 0.11f, -0.3f, 0.3f,
        "Metres the hand sits from the middle of the grip (+ = toward the lash).");
    /// <summary>User default 1.5 (lash ~2.7 m); the cfg file keeps whatever you set.</summary>
    public static readonly Tunable<float> WhipScale = new("Whip", "Scale", 1.5f, 0.5f, 2.5f,
        "Whip model scale (user default 1.5 = 2.7 m lash; 1 = 1.8 m as modelled).");
    /// <summary>Attack 1: the plain whip swing.</summary>
    public static readonly Tunable<float> WhipReach = new("Whip", "Reach", 4.8f, 1f, 8f,
        "Attack 1 range in metres (club: 2.4). Game restart.");
    /// <summary>Attack 2: the lash grabs the enemy and pulls it in.</summary>
    public static readonly Tunable<float> WhipGrabRange = new("Whip", "GrabRange", 5f, 1f, 10f,
        "Attack 2 range in metres: an enemy within it gets the lash around the body and is pulled in. Game restart.");
    /// <summary>How long the swing pauses when a whip hit lands, in seconds; 0 = no pause.</summary>
    public static readonly Tunable<float> WhipHitStop = new("Whip", "HitStop", 0.05f, 0f, 0.15f,
        "How long your swing pauses when a whip hit lands, in seconds (game default for every melee weapon: 0.15; 0 = no pause; T-019).");

    /// <summary>The grab deals this multiple of attack 1's damage.</summary>
    public static readonly Tunable<float> WhipGrabDamage = new("Whip", "GrabDamage", 2f, 0.5f, 5f,
        "Attack 2 damage as a multiple of attack 1 (2 = twice the damage of a normal hit; T-017 / D-061). Game restart.");
    /// <summary>
    /// The cone is bounded to 5..90 degrees, with 25 as the default.
    /// </summary>
    public static readonly Tunable<float> WhipGrabAngle = new("Whip", "GrabAngle", 25f, 5f, 90f,
        "Attack 2 cone in degrees. Game restart.");
    /// <summary>
    /// The only whip row whose range starts at 0.
    /// </summary>
    public static readonly Tunable<float> WhipPullForce = new("Whip", "PullForce", 80f, 0f, 300f,
        "How hard attack 2 pulls the enemy toward you (push force; heavy enemies move less).");
    /// <summary>
    /// Bounded to 0.1..3 seconds, so it can never be set to zero.
    /// </summary>
    public static readonly Tunable<float> WhipGrabSeconds = new("Whip", "GrabSeconds", 0.9f, 0.1f, 3f,
        "How long the lash stays wrapped around the body (visual).");
    /// <summary>
    /// A rate in 1/s, bounded to 1..60, with 25 as the default.
    /// </summary>
    public static readonly Tunable<float> WhipGrabPull = new("Whip", "GrabPull", 25f, 1f, 60f,
        "How fast the lash snaps around the body (1/s).");
    /// <summary>
    /// A lower bound on the wrap radius; per its description, larger bodies use their own radius
    /// instead.
    /// </summary>
    public static readonly Tunable<float> WhipGrabRadius = new("Whip", "GrabRadius", 0.14f, 0.05f, 0.5f,
        "Least radius of the wrap around the grabbed body (m); bigger creatures use their own body radius.");
    /// <summary>While attacking the lash is pulled toward the straight shape.</summary>
    public static readonly Tunable<float> WhipLashStiffness = new("Whip", "LashStiffness", 6f, 0f, 20f,
        "While attacking: pull toward the straight lash (1/s; higher = snappier).");
    /// <summary>
    /// A multiple of the Falls Gravity row: the defaults give 2 × 9.8 = 19.6 m/s² on the lash while
    /// attacking.
    /// </summary>
    public static readonly Tunable<float> WhipLashGravity = new("Whip", "LashGravity", 2f, 0f, 5f,
        "While attacking: gravity on the lash (x Falls Gravity).");
    /// <summary>
    /// The idle counterpart of LashStiffness, likewise a rate in 1/s, but with the higher default
    /// of 40.
    /// </summary>
    public static readonly Tunable<float> WhipCoilPull = new("Whip", "CoilPull", 40f, 1f, 80f,
        "While idle: pull into the coil (1/s; 40+ = it snaps into the coil).");
    /// <summary>
    /// Bounded to 0.05..2 seconds after an attack.
    /// </summary>
    public static readonly Tunable<float> WhipCoilReturnSeconds = new("Whip", "CoilReturnSeconds", 0.3f, 0.05f, 2f,
        "Time after an attack until the lash is fully coiled again.");
    /// <summary>
    /// A world-space radius in metres, bounded to 0.08..0.5.
    /// </summary>
    public static readonly Tunable<float> WhipCoilRadius = new("Whip", "CoilRadius", 0.18f, 0.08f, 0.5f,
        "Coil loop radius in metres (world size).");
    /// <summary>Coil position along the handle, metres (negative = further back toward the hand).</summary>
    public static readonly Tunable<float> WhipCoilDrop = new("Whip", "CoilDrop", 0f, -0.5f, 0.5f,
        "Slides the coil along the handle in metres (negative = back toward the hand; the first bones stay at the collar).");

    /// <summary>The flogger's falls.</summary>
    public static readonly Tunable<float> FallGravity = new("Falls", "Gravity", 9.8f, 0f, 20f,
        "Downward pull on the falls (m/s2; the world's is 9.81).");
    /// <summary>
    /// A rate per second; at the default 0.03 the falls hang almost limp.
    /// </summary>
    public static readonly Tunable<float> FallStiffness = new("Falls", "Stiffness", 0.03f, 0f, 2f,
        "Pull back toward the straight rest shape per second (0 = fully limp; above ~1 the falls stop hanging).");
    /// <summary>
    /// A fraction per frame, bounded to 0..0.5, so no setting removes all velocity in one frame.
    /// </summary>
    public static readonly Tunable<float> FallDamping = new("Falls", "Damping", 0.08f, 0f, 0.5f,
        "Velocity lost per frame (0..1; higher = calmer falls).");
    /// <summary>
    /// A 0..1 blend between rigid (0) and full lag (1).
    /// </summary>
    public static readonly Tunable<float> FallInertia = new("Falls", "Inertia", 0.6f, 0f, 1f,
        "How much of the hand's motion the falls lag behind (0 = rigid, 1 = full).");

    /// <summary>
    /// The weapon viewer: drag to turn the weapon, wheel / +/- keys to move it towards or away.
    /// </summary>
    public static readonly Tunable<float> ViewerRotateSpeed = new("Viewer", "RotateSpeed", 0.4f, 0.05f, 2f,
        "Degrees the weapon turns per UI pixel you drag.");
    /// <summary>
    /// A multiplicative step: three notches at 1.2 give 1.2 × 1.2 × 1.2 ≈ 1.73 times closer. The
    /// lower bound of 1.02 keeps every notch a real change.
    /// </summary>
    public static readonly Tunable<float> ViewerZoomStep = new("Viewer", "ZoomStep", 1.2f, 1.02f, 2f,
        "Magnification factor per mouse-wheel notch or +/- press (1.2 = 20 % closer).");
    /// <summary>
    /// Its range starts at 1 where ZoomMin's ends, so values inside both ranges keep ZoomMin ≤
    /// ZoomMax.
    /// </summary>
    public static readonly Tunable<float> ViewerZoomMax = new("Viewer", "ZoomMax", 8f, 1f, 20f,
        "Most magnification (x times; 1 = the whole weapon fits the frame).");
    /// <summary>
    /// Bounded to 0.2..1, with 0.5 as the default.
    /// </summary>
    public static readonly Tunable<float> ViewerZoomMin = new("Viewer", "ZoomMin", 0.5f, 0.2f, 1f,
        "Least magnification (x times; below 1 the weapon is smaller than the frame).");
    /// <summary>
    /// The upper bound of 89 stops short of looking straight up or down.
    /// </summary>
    public static readonly Tunable<float> ViewerPitchLimit = new("Viewer", "PitchLimit", 80f, 0f, 89f,
        "Degrees the view may tilt up or down.");
    /// <summary>
    /// Given in UI pixels at a 1080p reference; per its description, it applies when the menu is
    /// reopened.
    /// </summary>
    public static readonly Tunable<float> ViewerFrameHeight = new("Viewer", "FrameHeight", 420f, 200f, 800f,
        "Height of the 3D view in UI pixels (1080p reference; reopen the menu to apply).");
    /// <summary>
    /// A fraction of the frame; the default 0.08 leaves 8 % room around the weapon at zoom 1.
    /// </summary>
    public static readonly Tunable<float> ViewerMargin = new("Viewer", "Margin", 0.08f, 0f, 0.5f,
        "Room around the weapon at zoom 1 (0.08 = 8 %).");
    /// <summary>
    /// The starting yaw is bounded to ±180, a full turn.
    /// </summary>
    public static readonly Tunable<float> ViewerStartYaw   = new("Viewer", "StartYaw", 20f,    -180f, 180f, "Degrees the default view (and Reset) is turned.");
    /// <summary>
    /// The starting pitch has the same ±89 bounds as the PitchLimit range.
    /// </summary>
    public static readonly Tunable<float> ViewerStartPitch = new("Viewer", "StartPitch", 12f,  -89f,  89f,  "Degrees the default view (and Reset) looks down on the weapon.");
    /// <summary>Right-drag moves the weapon sideways, limited to a distance from the middle.</summary>
    public static readonly Tunable<float> ViewerPanSpeed = new("Viewer", "PanSpeed", 1f, 0.2f, 3f,
        "How far the weapon moves per pixel you right-drag (x times; 1 = it follows the mouse exactly).");
    /// <summary>
    /// Measured in view heights at zoom 1; 0 keeps the weapon centred.
    /// </summary>
    public static readonly Tunable<float> ViewerPanLimit = new("Viewer", "PanLimit", 0.8f, 0f, 3f,
        "Farthest the weapon may be moved from the middle, in view heights at zoom 1 (0.8 = about half a weapon length).");

    /// <summary>The whole viewer block in one package.</summary>
    internal static WhipItUp.Ui.ViewerSettings Viewer()
    {
        // A new package is built on every call, so it holds the values current at that moment;
        // later changes to the rows need a fresh call.
        var v = new WhipItUp.Ui.ViewerSettings
        {
            RotateSpeed = ViewerRotateSpeed.Value, ZoomStep = ViewerZoomStep.Value, ZoomMax = ViewerZoomMax.Value,
            ZoomMin = ViewerZoomMin.Value, PitchLimit = ViewerPitchLimit.Value,
            FrameHeight = ViewerFrameHeight.Value, Margin = ViewerMargin.Value,
            StartYaw = ViewerStartYaw.Value, StartPitch = ViewerStartPitch.Value,
            PanSpeed = ViewerPanSpeed.Value, PanLimit = ViewerPanLimit.Value,
        };
        // Clamp works on the copy, so the config rows themselves keep whatever was entered;
        // ModLog.Verbose is handed to it as the log callback.
        v.Clamp(ModLog.Verbose);
        return v;
    }

    /// <summary>
    /// Runs once, after the static field initialisers, so every Tunable exists before handlers are
    /// attached. Each handler logs the row and invokes its weapon's event with ?., so a change with
    /// no subscribers does nothing. A null sender yields a null name in the log line rather than an
    /// exception. The item classes subscribe through the callbacks that Plugin.Awake passes to
    /// Register.
    /// </summary>
    static ModSettings()
    {
        // Paddle rows notify the attached models at once (no restart).
        foreach (var t in new Tunable<float>[] { PaddleRotX, PaddleRotY, PaddleRotZ, PaddleGrip, PaddleScale })
            t.SettingChanged += (s, _) => { ModLog.Verbose("Config: paddle alignment " + ((Tunable<float>)s)?.ToString()); PaddleAlignmentChanged?.Invoke(); };
        // Whip rows likewise.
        foreach (var t in new Tunable<float>[] { WhipRotX, WhipRotY, WhipRotZ, WhipGrip, WhipScale })
            t.SettingChanged += (s, _) => { ModLog.Verbose("Config: whip alignment " + ((Tunable<float>)s)?.ToString()); WhipAlignmentChanged?.Invoke(); };
        // Flogger rows likewise.
        foreach (var t in new Tunable<float>[] { FloggerRotX, FloggerRotY, FloggerRotZ, FloggerGrip, FloggerScale })
            t.SettingChanged += (s, _) => { ModLog.Verbose("Config: flogger alignment " + ((Tunable<float>)s)?.ToString()); FloggerAlignmentChanged?.Invoke(); };
    }

    /// <summary>Raised when a paddle alignment setting changes.</summary>
    public static event Action PaddleAlignmentChanged;

    /// <summary>The paddle's rotation as a Euler vector.</summary>
    public static Vector3 PaddleRotation => new(PaddleRotX.Value, PaddleRotY.Value, PaddleRotZ.Value);

    /// <summary>Raised when a flogger alignment setting changes.</summary>
    public static event Action FloggerAlignmentChanged;

    /// <summary>The flogger's rotation as a Euler vector.</summary>
    public static Vector3 FloggerRotation => new(FloggerRotX.Value, FloggerRotY.Value, FloggerRotZ.Value);

    /// <summary>Whip sibling of PaddleAlignmentChanged.</summary>
    public static event Action WhipAlignmentChanged;

    /// <summary>The whip's rotation as a Euler vector.</summary>
    public static Vector3 WhipRotation => new(WhipRotX.Value, WhipRotY.Value, WhipRotZ.Value);

    /// <summary>The paddle's backhand roll axis (normalised; a zero axis falls back to +Y, the forearm direction on
    /// Valheim's rig).</summary>
    public static Vector3 BackhandAxis
    {
        // The result is rebuilt from the three rows on every read, so it reflects edits right
        // away.
        get
        {
            // The components come straight from the rows; (0, 2, 0) is allowed and becomes (0, 1,
            // 0) below.
            Vector3 a = new(BackhandAxisX.Value, BackhandAxisY.Value, BackhandAxisZ.Value);
            // The threshold on the squared length means any axis shorter than 0.001 counts as
            // zero: (0.0005, 0, 0) has a squared length of 2.5e-7, so it returns Vector3.up.
            return a.sqrMagnitude > 1e-6f ? a.normalized : Vector3.up;
        }
    }

    /// <summary>Bind the General and DebugLog entries (called from <see cref="Plugin.Awake"/>).</summary>
    public static bool Bind(ConfigFile c)
    {
        // The snapshot must come before the first c.Bind, because ApplyCommaFix receives it below.
        var before = ConfigTools.Capture(c);
        // BepInEx's Bind returns the entry with the value from the cfg file when present, or the
        // given default otherwise.
        EnableAll = c.Bind("General", "EnableAll", true,
            "Switches the whole mod on / off while playing. Off: no effects and no menus from this mod; things already built stay in the world.");
        // The default key is F6.
        MenuKey   = c.Bind("General", "MenuKey", KeyCode.F6,
            "Opens / closes the WhipItUp menu. None = no menu.");
        // DebugLog gates the verbose log through the callback given in ModLog.Init, so until this
        // line runs only non-verbose lines get through.
        DebugLog   = c.Bind("DebugLog", "Enable", false,
            "Writes detailed lines about everything the mod does to the BepInEx log (for bug reports). Leave off while playing normally.");
        // Runs only after all three entries are bound, so it sees them alongside the earlier
        // snapshot.
        ConfigTools.ApplyCommaFix(c, before);
        // Called after the binds and ApplyCommaFix.
        ConfigTools.DropRemoved(c);
        EnableAll.SettingChanged += (_, _) =>
            ModLog.Info("Config: EnableAll = " + EnableAll.Value + (EnableAll.Value ? ", the mod is on" : ", the mod is inert (no effects or menus)"));
        // Written after the listener is attached, and only when verbose logging is on.
        ModLog.Verbose("Config: bound (EnableAll " + EnableAll.Value + ", menu key " + MenuKey.Value + ", debug log " + DebugLog.Value + ")");
        // Returns true only when all three entries were assigned.
        return EnableAll != null && MenuKey != null && DebugLog != null;
    }
}
