using System.Collections.Generic;
using Fensaro.Common;
using HarmonyLib;
using UnityEngine;
using WhipItUp.Sounds;

namespace WhipItUp.Weapons;

/// <summary>
/// Drives one whip's chains: coiled when idle or resting on a stand, free when dropped, lashing while the holder attacks and wrapped around a grabbed character.
/// </summary>
internal sealed class WhipMotion : MonoBehaviour, IFallDriver
{
    /// <summary>Animator states that count as an attack. Checked on the current state and, during a transition, on the next one.</summary>
    private static readonly Dictionary<int, string> AttackStates = new()
    {
        { Animator.StringToHash("swing_sword 0"), "swing_sword 0" },
        { Animator.StringToHash("swing_sword 1"), "swing_sword 1" },
        { Animator.StringToHash("swing_sword 2"), "swing_sword 2" },
        { Animator.StringToHash("swing_longsword0"), "swing_longsword0" },
        { Animator.StringToHash("swing_longsword1"), "swing_longsword1" },
        { Animator.StringToHash("swing_longsword2"), "swing_longsword2" },
        { Animator.StringToHash("spear_throw"), "spear_throw" },
    };

    /// <summary>The owner's animator, read out of its private field.</summary>
    private static readonly AccessTools.FieldRef<Character, Animator> AnimatorRef = AccessTools.FieldRefAccess<Character, Animator>("m_animator");

    private Character _holder;
    private Character _grabTarget;
    private float _sinceAttack = 99f;
    private float _grabTime = -99f;
    private Animator _attached;
    private bool _attachTried;

    /// <summary>Every instance that is enabled right now.</summary>
    internal static readonly List<WhipMotion> Live = new();

    /// <summary>What the chain is doing right now ("keyed lash ...", "lash", "grab", "coiling", "coiled", "coiled (item stand)", "free (dropped)", ...).</summary>
    internal string Mode => _mode;
    private string _mode = "";

    /// <summary>The character holding this whip, or null.</summary>
    internal Character Holder => _holder;

    /// <summary>Whether the last coil check passed. Null until a coil has been checked since this instance came alive.</summary>
    internal bool? LastCoilOk { get; private set; }
    internal float LastCoilAt { get; private set; } = -99f;

    /// <summary>The numbers behind LastCoilOk.</summary>
    internal string LastCoilDetail { get; private set; }

    /// <summary>The clip time seen on the last keyed frame; -1 before any.</summary>
    private float _lastKeyedT = -1f;
    /// <summary>Time.time when the clip being played was started, so a slap from this swing's hit can silence the crack.</summary>
    private float _swingStart = -100f;

    private string _keyedClip;
    private float _nextKeyedLog;
    /// <summary>The clip keyed last frame, so a new clip is told apart from the one already playing.</summary>
    private string _lastKeyedClip;

    /// <summary>Plays the whip crack at the lash's tip when the clip's time crosses its crack time. Returns whether the crack fired this frame.</summary>
    private bool Crack(WhipLashFrames lash, string clip, float t)
    {
        var m = lash.Get(clip);
        var newClip = clip != _lastKeyedClip || t < _lastKeyedT;
        if (newClip) { _swingStart = Time.time; }
        var prevT = newClip ? -1f : _lastKeyedT; _lastKeyedClip = clip; _lastKeyedT = t;
        if (m == null || m.CrackTime < 0f || !(prevT < m.CrackTime && t >= m.CrackTime)) { return false; }
        // one sound per swing: a hit that already slapped during this swing silences the crack
        var lastSlap = SlapOncePerSwingPatch.LastSlapTime;
        if (lastSlap >= _swingStart)
        {
            ModLog.Verbose("WhipMotion: crack " + clip + " frame " + m.Crack.ToString() + " skipped - this swing's hit played its slap " + (Time.time - lastSlap).ToString("0.00") + " s ago");
            return false;
        }
        var snap = WeaponSounds.WhipSlapPrefab;
        lash.Sample(clip, m.CrackTime, m.Nodes - 1, out var lx, out var ly, out var lz); var pos = transform.TransformPoint(new Vector3(lx, ly, lz));
        if (snap == null) { ModLog.Verbose("WhipMotion: crack of " + clip + " at frame " + m.Crack.ToString() + " - no whip slap sound loaded"); return false; }
        if (!SlapOncePerSwingPatch.TryClaim("whip crack " + clip + " frame " + m.Crack.ToString() + " (t " + prevT.ToString("0.00") + " -> " + t.ToString("0.00") + ")")) { return false; }
        UnityEngine.Object.Instantiate(snap, pos, Quaternion.identity);
        ModLog.Verbose("WhipMotion: crack " + clip + " at the tip " + pos.ToString("F2") + " (" + (_holder != null ? _holder.name : "?") + ")");
        return true;
    }

    /// <summary>Keys every node of the lash straight out of the recorded clip. Returns false (and lets the solver lash) while no lash is playing.</summary>
    private bool DriveKeyed(FallChains chains)
    {
        if (!WhipAnimations.CurrentLash(_attached, out var clip, out var t))
        {
            _keyedClip = null;
            _lastKeyedClip = null;
            return false;
        }
        var lash = WhipAnimations.Lash;
        var tr = transform;
        chains.Override = (c, i) => lash.Sample(clip, t, i, out var x, out var y, out var z) ? tr.TransformPoint(new Vector3(x, y, z)) : chains.NodePosition(c, i);
        chains.Pull = 60f; chains.GravityScale = 0f; chains.Snap = 1f;
        Crack(lash, clip, t);
        SetMode("keyed lash " + clip);

        // the full log on every new clip, a quarter-second beat while one plays
        if (clip != _keyedClip || Time.time >= _nextKeyedLog)
        {
            lash.Sample(clip, t, 0, out var x0, out var y0, out var z0);
            var start = tr.TransformPoint(new Vector3(x0, y0, z0));
            if (clip != _keyedClip && chains.ChainCount > 0) { ModLog.Check("WhipMotion: keyed lash start vs the real lash start (" + clip + ")", (start - chains.RootPosition(0)).magnitude, 0, 0.03, "m"); }
            lash.Sample(clip, t, chains.ChainCount > 0 ? chains.NodeCount(0) - 1 : 0, out var x1, out var y1, out var z1);
            ModLog.Verbose("WhipMotion: keyed lash " + clip + " t " + t.ToString("0.00") + ", tip " + tr.TransformPoint(new Vector3(x1, y1, z1)).ToString("F2") + ", lash start " + start.ToString("F2") + ", visual scale " + tr.lossyScale.x.ToString("0.00"));
            _nextKeyedLog = Time.time + 0.25f; _keyedClip = clip;
        }
        return true;
    }

    /// <summary>Picks up the holder, resets the state and registers this instance.</summary>
    private void OnEnable()
    {
        _holder = GetComponentInParent<Character>();
        _sinceAttack = 99f;
        _grabTarget = null;
        _attachTried = false;
        _standChecked = -1;
        _standPosed = false;
        _coilNormal = Vector3.zero;
        Live.Add(this);
    }

    /// <summary>Removes the bundle's controllers from the holder's animator, if attached, so they stop overriding the vanilla clips.</summary>
    private void OnDisable()
    {
        Live.Remove(this);
        if (_attachTried) { WhipAnimations.Detach(_attached, _holder != null ? _holder.name : "a whip holder"); }
        _attachTried = false; _attached = null;
    }

    /// <summary>Wraps the whip around a character it hit for a while.</summary>
    public void StartGrab(Character target)
    {
        _grabTarget = target; _grabTime = Time.time;
        ModLog.Verbose("WhipMotion: grab " + (target != null ? target.name : "null"));
    }

    /// <summary>One frame of control. Grab, then the bundle's keyframed lash while its clip plays, then the solver's lash while an attack animation plays, then the coil.</summary>
    public void Drive(FallChains chains, float dt)
    {
        if (_holder == null) { _holder = GetComponentInParent<Character>(); }
        if (_holder == null)
        {
            // Nobody's holding it: on an item stand lay it into the board once, then coil; on any stand coil; otherwise it lies free.
            var stand = StandName();
            if (stand != null)
            {
                if (stand == "item stand" && !_standPosed && chains.ChainCount > 0 && chains.SegmentLength(0, 1) > 1e-5f)
                {
                    _standPosed = true;
                    _coilNormal = WhipStand.LayIntoBoard(transform, GetComponentInParent<ItemStand>(), chains.RootPosition(0));
                }
                DriveCoil(chains, 1f, "coiled (" + stand + ")");
                return;
            }
            SetMode("free (dropped)");
            return;
        }
        if (!_attachTried) { _attachTried = true; _attached = AnimatorRef(_holder); WhipAnimations.Attach(_attached, _holder.name); }
        var attacking = IsAttacking();
        _sinceAttack = attacking ? 0f : _sinceAttack + dt;
        if (_grabTarget != null && Time.time - _grabTime < ModSettings.WhipGrabSeconds.Value && !_grabTarget.IsDead())
        {
            // the whip wraps around the target's centre, so the loop's radius covers the target's own radius too
            var head = _grabTarget.GetCenterPoint();
            var r = Mathf.Max(ModSettings.WhipGrabRadius.Value, _grabTarget.GetRadius() * 1.05f);
            var start = transform.position;
            var seg = chains.ChainCount > 0 ? chains.SegmentLength(0, 1) : 0.1f;
            if (_grabLogged != _grabTarget) { _grabLogged = _grabTarget; ModLog.Verbose("WhipMotion: grab wraps " + _grabTarget.name + " at its centre " + head.ToString("F2") + ", radius " + r.ToString("0.00") + " m (collider " + _grabTarget.GetRadius().ToString("0.00") + " m, setting " + ModSettings.WhipGrabRadius.Value.ToString() + " m), " + (head - start).magnitude.ToString("0.00") + " m away"); }
            chains.Override = (c, i) => GrabTarget(start, head, i * seg, r);
            chains.Pull = ModSettings.WhipGrabPull.Value; chains.GravityScale = 0f;
            SetMode("grab"); return;
        }
        _grabTarget = null;
        // the bundle's keyframed lash, while its clip plays
        if (DriveKeyed(chains)) { _sinceAttack = 0f; return; } // keyed frame = lash
        if (attacking)
        {
            // the solver's lash, lasting through the whole animation
            chains.Pull = ModSettings.WhipLashStiffness.Value; chains.GravityScale = ModSettings.WhipLashGravity.Value;
            SetMode("lash"); return;
        }
        DriveCoil(chains, Mathf.Clamp01(_sinceAttack / Mathf.Max(0.01f, ModSettings.WhipCoilReturnSeconds.Value)), null);
    }

    /// <summary>Which way the loop hangs: along the plane normal's cross with the axis when there is one (pointing down), otherwise down projected off the axis, otherwise the fallback.</summary>
    internal static Vector3 CoilDown(Vector3 axis, Vector3 planeNormal, Vector3 fallbackRight)
    {
        if (planeNormal != Vector3.zero)
        {
            var d = Vector3.Cross(planeNormal, axis);
            if (Vector3.Dot(d, Vector3.down) < 0f) { d = -d; }
            if (d.sqrMagnitude > 1e-6f) { return d.normalized; }
        }
        var down = Vector3.ProjectOnPlane(Vector3.down, axis);
        if (down.sqrMagnitude < 1e-4f) { down = Vector3.ProjectOnPlane(fallbackRight, axis); }
        return down.normalized;
    }

    /// <summary>What is carrying this whip right now: "item stand", "armor stand" or null. Rechecked at most twice a second while not on a stand.</summary>
    private int _standChecked = -1; // -1 not checked yet, 1 checked
    private float _standNextCheck;
    private string _stand;
    private string StandName()
    {
        if (_standChecked == 1 && (_stand != null || Time.time < _standNextCheck)) { return _stand; }
        var was = _standChecked == 1 ? _stand ?? "none" : "unknown";
        _standChecked = 1; _standNextCheck = Time.time + 0.5f;
        _stand = GetComponentInParent<ItemStand>() != null ? "item stand" : GetComponentInParent<ArmorStand>() != null ? "armor stand" : null;
        if ((_stand ?? "none") != was) { ModLog.Verbose("WhipMotion: no character holds this whip - " + (_stand != null ? "on an " + _stand + ": coiled" : "not on a stand (dropped): free") + " (" + transform.root.name + ")"); }
        return _stand;
    }

    /// <summary>Pulls every node toward its coil slot; back runs from 0 (just after an attack) to 1 (settled).</summary>
    private void DriveCoil(FallChains chains, float back, string standMode)
    {
        if (!BuildCoil(chains)) { SetMode("free (no chain)"); return; }
        chains.Override = (c, i) => _coil![Mathf.Clamp(i, 0, _coil.Length - 1)];
        chains.Pull = Mathf.Lerp(ModSettings.WhipLashStiffness.Value, ModSettings.WhipCoilPull.Value, back);
        chains.GravityScale = 1f - back;
        chains.Snap = back * back;
        if (back >= 1 && _mode != "coiled" && _mode != standMode) { _nextDiag = Time.time + 1f; } // check a second after settling
        SetMode(standMode ?? (back < 1 ? "coiling" : "coiled"));
        if (back >= 1 && _coil != null && !_coilLogged)
        {
            _coilLogged = true;
            var sb = new System.Text.StringBuilder("WhipMotion: coil points (world): ");
            for (var i = 0; i < _coil.Length; i += 4) { sb.Append(i).Append('=').Append(_coil[i].ToString("F2")).Append(' '); }
            ModLog.Verbose(sb.ToString());
        }
        if (back < 1) { _coilLogged = false; }
        // every three seconds while settled
        if (back >= 1 && Time.time >= _nextDiag) { _nextDiag = Time.time + 3f; LogCoilHealth(chains); }
    }

    /// <summary>The coil's own self-check: the chain's bone/node mismatch and its largest bone turn against the turn the used radius and longest bone give.</summary>
    private float _coilRadiusUsed;
    private float _coilLongest;
    private bool LogCoilHealth(FallChains chains)
    {
        var want = _coilLongest > 1e-5f && _coilRadiusUsed > 1e-5f ? 2f * Mathf.Asin(Mathf.Clamp01(_coilLongest / (2f * _coilRadiusUsed))) * Mathf.Rad2Deg : 0f;
        var okNodes = ModLog.Check("WhipMotion: coil bone/node mismatch", chains.LastMismatch, 0, CoilMismatchTolerance, "m");
        var okTurn = ModLog.Check("WhipMotion: coil max bone turn (radius " + _coilRadiusUsed.ToString("0.000") + " m, longest bone " + _coilLongest.ToString("0.000") + " m)", chains.LastMaxTurn, want, CoilTurnToleranceDeg, "deg");
        ModLog.Verbose("WhipMotion: coil - radius setting " + ModSettings.WhipCoilRadius.Value.ToString() + " m, used " + _coilRadiusUsed.ToString("0.000") + " m, bone 0-1 " + chains.SegmentLength(0, 1).ToString("0.000") + " m, lossyScale " + transform.lossyScale.ToString("F2") + " (info only, not used for sizing)");
        LastCoilOk = okNodes && okTurn;
        LastCoilAt = Time.time;
        LastCoilDetail = "mismatch " + chains.LastMismatch.ToString("0.000") + " m (expected 0 +- " + CoilMismatchTolerance + "), max bone turn " + chains.LastMaxTurn.ToString("0.0") + " deg (expected " + want.ToString("0.0") + " +- " + CoilTurnToleranceDeg + "), radius " + _coilRadiusUsed.ToString("0.000") + " m";
        return okNodes && okTurn;
    }

    private Vector3[] _coil;
    private float _nextDiag;
    private bool _radiusWarned;
    private bool _coilLogged;
    private Character _grabLogged;
    /// <summary>The board's normal on an item stand the whip was laid into; zero otherwise.</summary>
    private Vector3 _coilNormal;
    private bool _standPosed;

    /// <summary>Allowed bone/node mismatch of the coil, in metres.</summary>
    private const double CoilMismatchTolerance = 0.01;
    /// <summary>Allowed difference between the expected and the measured largest bone turn, in degrees.</summary>
    private const double CoilTurnToleranceDeg = 3.0;
    /// <summary>Rebuilds the coil targets from the chain's current root: a widening spiral hanging off the root. False when the chain has no first bone.</summary>
    private bool BuildCoil(FallChains chains)
    {
        if (chains.ChainCount == 0 || chains.SegmentLength(0, 1) <= 1e-5f) { return chains.ChainCount > 0 && chains.SegmentLength(0, 1) > 1e-5f; }
        var n = chains.NodeCount(0);
        if (_coil == null || _coil.Length != n) { _coil = new Vector3[n]; }
        var root = chains.RootPosition(0);
        var axis = root - transform.position; if (axis.sqrMagnitude < 1e-8f) { axis = transform.up; } axis.Normalize();
        // down the hanging side of the loop
        var down = CoilDown(axis, _coilNormal, transform.right);
        var side = Vector3.Cross(axis, down).normalized;
        // CoilRadius, and never less than half the longest bone (a smaller radius makes a chord shorter than the bone)
        var radius = Mathf.Max(0.03f, ModSettings.WhipCoilRadius.Value);
        var drop = axis * ModSettings.WhipCoilDrop.Value;
        var centre = root + down * radius;
        var start = root - centre; var dStart = start.magnitude; var angleS = Mathf.Atan2(Vector3.Dot(start, down), Vector3.Dot(start, axis));
        _coil[0] = root;
        var longest = 0f; for (var i = 1; i < n; i++) { longest = Mathf.Max(longest, chains.SegmentLength(0, i)); }
        var minRadius = longest * 0.5f * 1.05f;
        if (radius < minRadius)
        {
            if (!_radiusWarned) { ModLog.Warn("WhipMotion: CoilRadius " + radius.ToString("0.000") + " m is smaller than half the longest bone (" + longest.ToString("0.000") + " m) - using " + minRadius.ToString("0.000") + " m"); }
            radius = minRadius; centre = root + down * radius; // warn once
            _radiusWarned = true;
            start = root - centre; dStart = start.magnitude; angleS = Mathf.Atan2(Vector3.Dot(start, down), Vector3.Dot(start, axis));
        }
        _coilRadiusUsed = radius; _coilLongest = longest;
        var angle = angleS; var started = 0f;
        for (var i = 1; i < n; i++)
        {
            var want = chains.SegmentLength(0, i);
            // a ring of radius R has chords 2R sin(a/2), so every bone fits its step; the ring widens from the entry radius to the coil radius over the first three bones
            var ringRadius = Mathf.Lerp(dStart, radius, Mathf.Clamp01(i / 3f));
            var step = 2f * Mathf.Asin(want / (2f * ringRadius));
            angle += step; started += step;
            var pos = centre + (axis * Mathf.Cos(angle) + down * Mathf.Sin(angle)) * ringRadius + side * (0.02f * started / (2f * Mathf.PI));
            // keep every bone at its own length off the node before it
            var dir = pos - _coil[i - 1];
            _coil[i] = dir.sqrMagnitude > 1e-10f ? _coil[i - 1] + dir.normalized * want : pos;
        }
        // the drop grows over the first four nodes
        for (var i = 1; i < n; i++) { _coil[i] += drop * Mathf.Clamp01(i / 4f); }
        return _coil.Length == n;
    }

    /// <summary>Where the node at arc length s goes while grabbing: straight from the hand toward the target, then around the target on a circle of radius r, sinking a little per radian.</summary>
    private static Vector3 GrabTarget(Vector3 start, Vector3 head, float s, float r)
    {
        var axis = head - start; var ringStart = Mathf.Max(0.01f, axis.magnitude - r);
        if (s <= ringStart) { return start + axis.normalized * s; }
        var t = (s - ringStart) / r; // radians around the circle, from the first ring point on
        var normal = Vector3.Cross(Vector3.up, axis.normalized).normalized;
        var side = Vector3.Cross(normal, Vector3.up);
        return head - (side * Mathf.Cos(t) + normal * Mathf.Sin(t)) * r + Vector3.down * (0.02f * t);
    }

    private bool IsAttacking()
    {
        if (_holder is Humanoid h && h.IsOwner() && h.InAttack()) { return true; }
        var anim = AnimatorRef(_holder);
        for (int layer = 0; anim != null && layer < anim.layerCount; layer++)
        {
            if (AttackStates.ContainsKey(anim.GetCurrentAnimatorStateInfo(layer).shortNameHash)) { return true; }
            if (anim.IsInTransition(layer) && AttackStates.ContainsKey(anim.GetNextAnimatorStateInfo(layer).shortNameHash)) { return true; }
        }
        return false;
    }

    /// <summary>Logs a mode change (these fire every frame otherwise).</summary>
    private void SetMode(string mode)
    {
        if (mode == _mode) { return; }
        _mode = mode;
        ModLog.Verbose("WhipMotion: " + (_holder != null ? _holder.name : "dropped whip") + " -> " + mode);
    }
}
