/*
 * Moves a whip's simulated chain each tick through a `Drive` callback, choosing one mode in
 * priority order: holder missing (stand coil or free), grab, keyed lash, lash, then idle coil.
 * Each mode sets the chain's per-node override, pull, gravity scale and snap. The coil and grab
 * paths compute node targets geometrically, while keyed lashes sample `WhipAnimations.Lash` and
 * fire a tip crack by edge detection. State lives in instance fields that `OnEnable` resets. The
 * animator is attached once per enable and detached in `OnDisable`.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using WhipItUp.Core;
using WhipItUp.Sounds;
using FensaroCore.Common;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// Drives one whip's <see cref="FallChains"/>:
    ///
    ///   * grab   - the whip runs straight to its target, then wraps around it
    ///   * keyed  - a keyed lash animation places every node, and the tip's crack
    ///     plays at the keyed frame
    ///   * lash   - an attack with no keyed lash uses the lash stiffness and gravity
    ///   * coil   - idle, the whip coils back over the coil return time
    ///   * coiled - no character holds it but a stand does: it coils (laid into the
    ///     board on an item stand)
    ///   * free   - no character and no stand holds it (dropped)
    /// </summary>
    internal sealed class WhipMotion : MonoBehaviour, IFallDriver
    {
        /// <summary>
        /// Starts at 99 so a whip that has not attacked yet gets a coil fraction clamped to 1,
        /// fully coiled, on its first idle tick.
        /// </summary>
        private float _sinceAttack = 99f;
        /// <summary>
        /// Set by `StartGrab`; with the initial -99 the elapsed-time test fails until a grab really
        /// starts.
        /// </summary>
        private float _grabTime = -99f;
        /// <summary>
        /// Current mode label; `SetMode` compares against it, so a tick that keeps the mode logs
        /// nothing.
        /// </summary>
        private string _mode = "";

        // Enabled whips.
        internal static readonly List<WhipMotion> Live = new List<WhipMotion>();

        /// <summary>
        /// Reads the character's private `m_animator` field through a Harmony field reference; used
        /// both to attach lash animations and to scan attack states.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorRef =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        /// <summary>
        /// Maps `Animator.StringToHash` short-name hashes to clip names, so `IsAttacking` can test
        /// a state's `shortNameHash` with one lookup.
        /// </summary>
        private static readonly Dictionary<int, string> AttackStates = new Dictionary<int, string>();

        /// <summary>
        /// Allowed bone/node mismatch in metres when the coil health check runs.
        /// </summary>
        private const double CoilMismatchTolerance = 0.01;
        /// <summary>
        /// Allowed deviation in degrees between the measured largest bone turn and the turn the
        /// coil geometry predicts.
        /// </summary>
        private const double CoilTurnToleranceDeg = 3d;

        /// <summary>
        /// Fills `AttackStates` once per type, before any instance can call `IsAttacking`.
        /// </summary>
        static WhipMotion()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"WhipMotion.WhipMotion(): attack states {AttackStates.Count}");
            foreach (string clip in new[]
            {
                "swing_sword 0", "swing_sword 1", "swing_sword 2", "swing_longsword0",
                "swing_longsword1", "swing_longsword2", "spear_throw"
            })
                AttackStates[Animator.StringToHash(clip)] = clip;
        }

        /// <summary>
        /// Resets per-enable state so a whip re-enabled in a new place re-finds its holder and
        /// stand, re-attaches, and is posed again. `_radiusWarned` is not reset here, so the radius
        /// warning stays once per component.
        /// </summary>
        private void OnEnable()
        {
            _holder = GetComponentInParent<Character>();
            _sinceAttack = 99f;
            _grabTarget = null;
            _attachTried = false;
            // -1 marks the stand as unknown, forcing `StandName` to look it up on its next call.
            _standChecked = -1;
            _standPosed = false;
            // Zero means "no board plane"; `CoilDown` then hangs the coil straight down.
            _coilNormal = Vector3.zero;
            Live.Add(this);
        }

        /// <summary>
        /// Detaches only when an attach was attempted, pairing each `WhipAnimations.Attach` with
        /// one `Detach`.
        /// </summary>
        private void OnDisable()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"WhipMotion.OnDisable(): live {Live.Count}");
            Live.Remove(this);
            if (_attachTried) WhipAnimations.Detach(_attached, _holder != null ? _holder.name : "a whip holder");
            _attachTried = false;
            _attached = null;
        }

        private Character _holder;
        private Character _grabTarget;
        private Animator _attached;
        private bool _attachTried;
        private string _keyedClip;
        private float _nextKeyedLog;
        internal string Mode => _mode;
        internal Character Holder => _holder;

        // Outcome of the most recent coil-health log (LogCoilHealth): true = matching,
        // false = disagreeing, null until the coil has been logged once; and when it
        // was taken.
        internal bool? LastCoilOk { get; private set; }
        internal string LastCoilDetail { get; private set; }
        internal float LastCoilAt { get; private set; } = -99f;

        /// <summary>
        /// Only records the target and start time; `Drive` does the wrapping for the next
        /// `WhipGrabSeconds` seconds or until the target dies.
        /// </summary>
        public void StartGrab(Character target)
        {
            _grabTarget = target;
            _grabTime = Time.time;
            ModLog.Verbose("WhipMotion: grab " + (target != null ? target.name : "null"));
        }

        /// <summary>
        /// Called once per tick with the step time. The first branch that applies returns, so grab
        /// beats keyed lash, keyed lash beats the lash settings, and the lash settings beat the
        /// idle coil.
        /// </summary>
        public void Drive(FallChains chains, float dt)
        {
            // The holder is looked up again every tick while missing, so a dropped whip that is
            // picked up switches to the held modes.
            if (_holder == null)
            {
                _holder = GetComponentInParent<Character>();
                if (_holder == null)
                {
                    string on = StandName();
                    if (on != null)
                    {
                        // Poses the whip into an item stand's board once per enable, and only when
                        // the chain has a usable first bone. The returned normal becomes the coil
                        // plane for `CoilDown`.
                        if (on == "item stand" && !_standPosed && chains.ChainCount > 0 &&
                            chains.SegmentLength(0, 1) > 1e-5f)
                        {
                            _standPosed = true;
                            _coilNormal = WhipStand.LayIntoBoard(transform, GetComponentInParent<ItemStand>(),
                                chains.RootPosition(0));
                        }
                        // A whip on a stand is coiled fully at once (fraction 1) rather than over
                        // the coil return time.
                        DriveCoil(chains, 1f, $"coiled ({on})");
                        if (RuleLog.IsOn()) ModLog.Every("WhipMotion.Drive:152", 2.0, $"WhipMotion.Drive: returns (line 152) - inputs (chains={chains}, dt={dt})");
                        return;
                    }
                    SetMode("free (dropped)");
                    if (RuleLog.IsOn()) ModLog.Every("WhipMotion.Drive:155", 2.0, $"WhipMotion.Drive: returns (line 155) - inputs (chains={chains}, dt={dt})");
                    return;
                }
            }

            // Attempted once per enable even if the animator is null; `OnDisable` then detaches
            // the same reference.
            if (!_attachTried)
            {
                _attachTried = true;
                _attached = AnimatorRef(_holder);
                WhipAnimations.Attach(_attached, _holder.name);
            }

            bool attacking = IsAttacking();
            // Counts time since the last attacking tick; example: return time 1 s, 0.5 s after the
            // attack, gives a coil fraction of 0.5.
            _sinceAttack = attacking ? 0f : _sinceAttack + dt;

            // Grab holds while within `WhipGrabSeconds` of `StartGrab` and the target lives;
            // otherwise the target is cleared below and never resumed.
            if (_grabTarget != null && Time.time - _grabTime < ModSettings.WhipGrabSeconds.Value &&
                !_grabTarget.IsDead())
            {
                // The target moves: sample its centre and radius fresh every tick.
                Vector3 centre = _grabTarget.GetCenterPoint();
                // At least 5% beyond the target's collider radius; example: collider 0.4 m and
                // setting 0.3 m give 0.42 m.
                float radius = Mathf.Max(ModSettings.WhipGrabRadius.Value, _grabTarget.GetRadius() * 1.05f);
                Vector3 start = transform.position;
                // Arc length of node i is taken as i times the first bone's length, with 0.1 m
                // used when there is no chain.
                float seg = chains.ChainCount > 0 ? chains.SegmentLength(0, 1) : 0.1f;
                if (_grabLogged != _grabTarget)
                {
                    _grabLogged = _grabTarget;
                    ModLog.Verbose("WhipMotion: grab wraps " + _grabTarget.name + " at its centre " + centre.ToString("F2") +
                                   ", radius " + radius.ToString("0.00") + " m (collider " + _grabTarget.GetRadius().ToString("0.00") +
                                   " m, setting " + ModSettings.WhipGrabRadius.Value + " m), " +
                                   (centre - start).magnitude.ToString("0.00") + " m away");
                }
                // The lambda captures this tick's start, centre, spacing and radius, so each tick
                // re-aims at the moving target.
                chains.Override = (c, i) => GrabTarget(start, centre, i * seg, radius);
                chains.Pull = ModSettings.WhipGrabPull.Value;
                chains.GravityScale = 0f;
                SetMode("grab");
                if (RuleLog.IsOn()) ModLog.Every("WhipMotion.Drive:182", 2.0, $"WhipMotion.Drive: returns (line 182) - inputs (chains={chains}, dt={dt})");
                return;
            }
            // Reached when the grab has expired or its target died.
            _grabTarget = null;

            // Keyed lash: while the holder plays a keyed lash animation the whip follows
            // it instead of its built-in physics.
            if (DriveKeyed(chains))
            {
                // Keeps the coil timer at zero during a keyed lash, so the idle coil return starts
                // only after the lash ends.
                _sinceAttack = 0f;
                if (RuleLog.IsOn()) ModLog.Every("WhipMotion.Drive:185", 2.0, $"WhipMotion.Drive: returns (line 185) - inputs (chains={chains}, dt={dt})");
                return;
            }

            // An attack recognised by `IsAttacking` with no keyed lash playing.
            if (attacking)
            {
                // No keyed animation for this attack: falling back to the lash settings.
                chains.Pull = ModSettings.WhipLashStiffness.Value;
                chains.GravityScale = ModSettings.WhipLashGravity.Value;
                SetMode("lash");
                if (RuleLog.IsOn()) ModLog.Every("WhipMotion.Drive:191", 2.0, $"WhipMotion.Drive: returns (line 191) - inputs (chains={chains}, dt={dt})");
                return;
            }

            // Idle: coil back over the coil return time since the last attack.
            DriveCoil(chains, Mathf.Clamp01(_sinceAttack / Mathf.Max(0.01f, ModSettings.WhipCoilReturnSeconds.Value)), null);
        }

        // The direction from the coil's root toward the circle's centre. With a plane
        // normal (a whip laid on a board) it lies in that plane, pointing downward;
        // otherwise it is straight down taken off the axis, or fallbackRight when the
        // axis itself points straight down.
        internal static Vector3 CoilDown(Vector3 axis, Vector3 planeNormal, Vector3 fallbackRight)
        {
            if (RuleLog.IsOn()) ModLog.Every("WhipMotion.CoilDown", 2.0,
                $"WhipMotion.CoilDown(axis={axis}, planeNormal={planeNormal}, fallbackRight={fallbackRight})");
            // A zero normal skips the plane case; the cross product of the board normal and the
            // axis lies in the board and is perpendicular to the axis.
            if (planeNormal != Vector3.zero)
            {
                Vector3 ic = Vector3.Cross(planeNormal, axis);
                // Flips the in-plane direction so it never points upward.
                if (Vector3.Dot(ic, Vector3.down) < 0f) ic = -ic;
                // A normal parallel to the axis gives a near-zero cross product; that case falls
                // through to the plain downward projection.
                if (ic.sqrMagnitude > 1e-6f)
                {
                    Vector3 v = ic.normalized;
                    if (RuleLog.IsOn()) ModLog.Every("WhipMotion.CoilDown:208", 2.0, $"WhipMotion.CoilDown: returns {v} (line 208)");
                    return v;
                }
            }
            // Downward with its axial part removed, so the result is always perpendicular to the
            // axis; example: axis straight up gives zero, so `fallbackRight` is used.
            Vector3 c = Vector3.ProjectOnPlane(Vector3.down, axis);
            if (c.sqrMagnitude < 0.0001f) c = Vector3.ProjectOnPlane(fallbackRight, axis);
            Vector3 r = c.normalized;
            if (RuleLog.IsOn()) ModLog.Every("WhipMotion.CoilDown:212", 2.0, $"WhipMotion.CoilDown: returns {r} (line 212)");
            return r;
        }

        /// <summary>
        /// Returns "item stand", "armor stand" or null. A found stand is cached until the next
        /// enable, while "no stand" is rechecked at most every 0.5 s.
        /// </summary>
        private string StandName()
        {
            if (_standChecked == 1 && (_stand != null || Time.time < _standNextCheck))
            {
                if (RuleLog.IsOn()) ModLog.Every("WhipMotion.StandName:222", 2.0, "WhipMotion.StandName: returns " + _stand + " (line 222)");
                return _stand;
            }

            // The previous answer, so the message below is logged only when the answer changes.
            string prev = _standChecked == 1 ? _stand ?? "none" : "unknown";
            _standChecked = 1;
            _standNextCheck = Time.time + 0.5f;
            _stand = GetComponentInParent<ItemStand>() != null ? "item stand" :
                GetComponentInParent<ArmorStand>() != null ? "armor stand" : null;
            if ((_stand ?? "none") != prev)
                ModLog.Verbose("WhipMotion: no character holds this whip - " +
                               (_stand != null ? "on an " + _stand + ": coiled" : "not on a stand (dropped): free") +
                               " (" + transform.root.name + ")");
            return _stand;
        }

        /// <summary>
        /// `back` runs from 0 (just attacked) to 1 (fully coiled); `standMode`, when given,
        /// replaces the coiling/coiled label.
        /// </summary>
        private void DriveCoil(FallChains chains, float back, string standMode)
        {
            if (!BuildCoil(chains))
            {
                SetMode("free (no chain)");
                if (RuleLog.IsOn()) ModLog.Every("WhipMotion.DriveCoil:235", 2.0, $"WhipMotion.DriveCoil: returns (line 235) - inputs (chains={chains}, back={back}, standMode={standMode})");
                return;
            }
            chains.Override = (c, i) => _coil[Mathf.Clamp(i, 0, _coil.Length - 1)];
            // Blends from lash stiffness to coil pull; example: back 0.5 gives gravity scale 0.5
            // and snap 0.25, since snap grows with the square.
            chains.Pull = Mathf.Lerp(ModSettings.WhipLashStiffness.Value, ModSettings.WhipCoilPull.Value, back);
            chains.GravityScale = 1f - back;
            chains.Snap = back * back;
            // On first reaching full coil, the first health check is delayed 1 s.
            if (back >= 1f && _mode != "coiled" && _mode != standMode) _nextDiag = Time.time + 1f;
            SetMode(standMode ?? (back < 1f ? "coiling" : "coiled"));
            // Logs every fourth coil point once per spell of full coil.
            if (back >= 1f && _coil != null && !_coilLogged)
            {
                _coilLogged = true;
                StringBuilder sb = new StringBuilder("WhipMotion: coil points (world): ");
                for (int i = 0; i < _coil.Length; i += 4)
                    sb.Append(i).Append('=').Append(_coil[i].ToString("F2")).Append(' ');
                ModLog.Verbose(sb.ToString());
            }
            // Re-arms the coil-point log whenever the whip uncoils.
            if (back < 1f) _coilLogged = false;
            // After the first delayed check, coil health is logged every 3 s while fully coiled.
            if (back >= 1f && Time.time >= _nextDiag) { _nextDiag = Time.time + 3f; LogCoilHealth(chains); }
        }

        // How well the chain matches the coil: the bone/node mismatch (expected 0) and
        // the largest bone turn (expected the turn of the longest bone on the coil's
        // circle). Returns whether both are within tolerance.
        private bool LogCoilHealth(FallChains chains)
        {
            // A chord of length L on a circle of radius R turns by 2·asin(L/2R); example: L 0.1 m,
            // R 0.1 m gives 60°.
            float expectedTurn = _coilLongest > 1e-5f && _coilRadiusUsed > 1e-5f
                ? 2f * Mathf.Asin(Mathf.Clamp01(_coilLongest / (2f * _coilRadiusUsed))) * Mathf.Rad2Deg : 0f;
            bool ok = ModLog.Check("WhipMotion: coil bone/node mismatch", chains.LastMismatch, 0.0, CoilMismatchTolerance, "m");
            // `&=` (not `&&`) so the turn check runs and logs even when the mismatch check fails.
            ok &= ModLog.Check("WhipMotion: coil max bone turn (radius " + _coilRadiusUsed.ToString("0.000") + " m, longest bone " + _coilLongest.ToString("0.000") + " m)",
                chains.LastMaxTurn, expectedTurn, CoilTurnToleranceDeg, "deg");
            ModLog.Verbose("WhipMotion: coil - radius setting " + ModSettings.WhipCoilRadius.Value + " m, used " + _coilRadiusUsed.ToString("0.000") + " m, bone 0-1 " + chains.SegmentLength(0, 1).ToString("0.000") + " m, lossyScale " + transform.lossyScale.ToString("F2") + " (info only, not used for sizing)");
            LastCoilOk = ok;
            LastCoilAt = Time.time;
            LastCoilDetail = "mismatch " + chains.LastMismatch.ToString("0.000") + " m (expected 0 +- " + CoilMismatchTolerance +
                             "), max bone turn " + chains.LastMaxTurn.ToString("0.0") + " deg (expected " +
                             expectedTurn.ToString("0.0") + " +- " + CoilTurnToleranceDeg + "), radius " + _coilRadiusUsed.ToString("0.000") + " m";
            if (RuleLog.IsOn()) ModLog.Every("WhipMotion.LogCoilHealth:276", 2.0, $"WhipMotion.LogCoilHealth: returns {ok} (line 276)");
            return ok;
        }

        // Lays the coil's node positions (world) into _coil: from the root the nodes
        // run around a circle of the coil radius (at least half the longest bone), each
        // bone keeping its length, drifting sideways a little per turn; the nodes past
        // the root then sink by the coil drop.
        private bool BuildCoil(FallChains chains)
        {
            // Returns false with no chain or a near-zero first bone; `DriveCoil` then reports
            // "free (no chain)".
            if (chains.ChainCount == 0 || chains.SegmentLength(0, 1) <= 1e-5f) { bool r0 = chains.ChainCount > 0 && chains.SegmentLength(0, 1) > 1e-5f; if (RuleLog.IsOn()) ModLog.Every("WhipMotion.BuildCoil:293", 2.0, $"WhipMotion.BuildCoil: returns {r0} (line 293)"); return r0; }

            int count = chains.NodeCount(0);
            // The buffer is reused across ticks and reallocated only when the node count changes.
            if (_coil == null || _coil.Length != count) _coil = new Vector3[count];

            Vector3 root = chains.RootPosition(0);
            // The coil axis runs from the whip's transform to the chain root; transform.up is used
            // when the two coincide.
            Vector3 axis = root - transform.position;
            if (axis.sqrMagnitude < 1e-8f) axis = transform.up;
            axis.Normalize();
            // `down` is perpendicular to `axis`, so the circle lies in the plane they span with
            // the root on it.
            Vector3 down = CoilDown(axis, _coilNormal, transform.right);
            Vector3 side = Vector3.Cross(axis, down).normalized;
            float radius = Mathf.Max(0.03f, ModSettings.WhipCoilRadius.Value);
            Vector3 drop = axis * ModSettings.WhipCoilDrop.Value;
            // With a unit `down`, the root sits one radius from the centre at angle -90°, so the
            // first step moves along +axis.
            Vector3 centre = root + down * radius;
            Vector3 fromCentre = root - centre;
            float startRadius = fromCentre.magnitude;
            // The angle is measured with `axis` as the cosine direction and `down` as the sine
            // direction, the same basis used to place ring points below.
            float startAngle = Mathf.Atan2(Vector3.Dot(fromCentre, down), Vector3.Dot(fromCentre, axis));
            _coil[0] = root;

            float longest = 0f;
            for (int i = 1; i < count; i++)
                longest = Mathf.Max(longest, chains.SegmentLength(0, i));
            // Keeps the asin argument below 1 in the step formula; example: longest bone 0.2 m
            // gives a minimum radius of 0.105 m.
            float minRadius = longest * 0.5f * 1.05f;
            if (radius < minRadius)
            {
                if (!_radiusWarned)
                    ModLog.Warn("WhipMotion: CoilRadius " + radius.ToString("0.000") + " m is smaller than half the longest bone (" +
                                longest.ToString("0.000") + " m) - using " + minRadius.ToString("0.000") + " m");
                _radiusWarned = true;
                radius = minRadius;
                centre = root + down * radius;
                fromCentre = root - centre;
                startRadius = fromCentre.magnitude;
                startAngle = Mathf.Atan2(Vector3.Dot(fromCentre, down), Vector3.Dot(fromCentre, axis));
            }
            // Saved for `LogCoilHealth`'s expected-turn calculation.
            _coilRadiusUsed = radius;
            _coilLongest = longest;

            float angle = startAngle;
            float turned = 0f;
            for (int i = 1; i < count; i++)
            {
                float length = chains.SegmentLength(0, i);
                // Blends from the root's distance to the coil radius over the first three nodes.
                float ringRadius = Mathf.Lerp(startRadius, radius, Mathf.Clamp01(i / 3f));
                // The angle subtended by a chord of this bone's length; example: bone 0.1 m on
                // radius 0.1 m steps 60°.
                float step = 2f * Mathf.Asin(length / (2f * ringRadius));
                angle += step;
                turned += step;
                // The sideways term shifts 0.02 m along `side` per full turn, so successive loops
                // do not overlap.
                Vector3 onRing = centre + (axis * Mathf.Cos(angle) + down * Mathf.Sin(angle)) * ringRadius +
                                 side * (0.02f * turned / (2f * Mathf.PI));
                Vector3 toRing = onRing - _coil[i - 1];
                // Placing each node at exactly `length` from the previous one keeps bone lengths
                // exact, even where the ring point is not reached.
                _coil[i] = toRing.sqrMagnitude > 1e-10f ? _coil[i - 1] + toRing.normalized * length : onRing;
            }
            // The drop ramps in: node 1 gets a quarter of it, and nodes 4 and beyond get all of
            // it.
            for (int i = 1; i < count; i++)
                _coil[i] += drop * Mathf.Clamp01(i / 4f);

            bool result = _coil.Length == count;
            if (RuleLog.IsOn()) ModLog.Every("WhipMotion.BuildCoil:345", 2.0, $"WhipMotion.BuildCoil: returns {result} (line 345)");
            return result;
        }

        // Where the point at arc length s along a grabbing whip lies: straight toward
        // the target until r short of its centre, then around it on a horizontal circle
        // of radius r, sinking slightly per radian wrapped. Pure geometry (no state).
        private static Vector3 GrabTarget(Vector3 start, Vector3 head, float s, float r)
        {
            if (RuleLog.IsOn()) ModLog.Every("WhipMotion.GrabTarget", 2.0,
                $"WhipMotion.GrabTarget(start={start}, head={head}, s={s}, r={r})");
            Vector3 span = head - start;
            // Length of the straight run, at least 0.01 m; example: target 2 m away with r 0.5 m
            // gives 1.5 m.
            float reach = Mathf.Max(0.01f, span.magnitude - r);
            if (s <= reach)
            {
                Vector3 v0 = start + span.normalized * s;
                if (RuleLog.IsOn()) ModLog.Every("WhipMotion.GrabTarget:356", 2.0, $"WhipMotion.GrabTarget: returns {v0} (line 356)");
                return v0;
            }
            // Radians wrapped past the straight run; example: s 2 m, reach 1.5 m and r 0.5 m give
            // 1 rad, sinking 0.02 m.
            float a = (s - reach) / r;
            // The horizontal basis `x`, `y` is built from world up and the approach direction, so
            // the wrap circle is horizontal around the head.
            Vector3 perp = Vector3.Cross(Vector3.up, span.normalized);
            Vector3 x = perp.normalized, y = Vector3.Cross(x, Vector3.up);
            Vector3 v = head - (y * Mathf.Cos(a) + x * Mathf.Sin(a)) * r + Vector3.down * (0.02f * a);
            if (RuleLog.IsOn()) ModLog.Every("WhipMotion.GrabTarget:360", 2.0, $"WhipMotion.GrabTarget: returns {v} (line 360)");
            return v;
        }

        private bool IsAttacking()
        {
            if (RuleLog.IsOn()) ModLog.Every("WhipMotion.IsAttacking", 2.0,
                "WhipMotion.IsAttacking(): holder " + (_holder != null ? _holder.name : "none"));
            // The owner's attack state is checked first, because it answers without inspecting
            // animator layers.
            Humanoid humanoid = _holder as Humanoid;
            if (humanoid != null && humanoid.IsOwner() && humanoid.InAttack())
            {
                if (RuleLog.IsOn()) ModLog.Every("WhipMotion.IsAttacking:368", 2.0, "WhipMotion.IsAttacking: returns True (line 368)");
                return true;
            }

            // Otherwise scans every animator layer's current state and, during a transition, its
            // next state against `AttackStates`, stopping at the first hit.
            Animator animator = AnimatorRef(_holder);
            bool hit = false;
            for (int layer = 0; animator != null && layer < animator.layerCount && !hit; layer++)
            {
                hit = AttackStates.ContainsKey(animator.GetCurrentAnimatorStateInfo(layer).shortNameHash) ||
                      (animator.IsInTransition(layer) &&
                       AttackStates.ContainsKey(animator.GetNextAnimatorStateInfo(layer).shortNameHash));
            }
            if (RuleLog.IsOn()) ModLog.Every("WhipMotion.IsAttacking:374", 2.0, $"WhipMotion.IsAttacking: returns {hit} (line 374)");
            return hit;
        }

        /// <summary>
        /// Changes and logs only when the label differs; modes that carry the stand or clip name
        /// count as distinct labels.
        /// </summary>
        private void SetMode(string mode)
        {
            if (mode == _mode)
            {
                if (RuleLog.IsOn()) ModLog.Every("WhipMotion.SetMode:379", 2.0, "WhipMotion.SetMode: returns (line 379) - inputs (mode=" + mode + ")");
                return;
            }
            _mode = mode;
            ModLog.Verbose("WhipMotion: " + (_holder != null ? _holder.name : "dropped whip") + " -> " + mode);
        }

        // Drives every node from the keyed lash animation, whoever keyed it: each node
        // is placed at its own keyed position, and the tip's crack plays at the keyed
        // frame. False when no keyed lash is playing.
        private bool DriveKeyed(FallChains chains)
        {
            string clip; float t;
            // Clearing both clip fields makes the next keyed play log its start and re-arm the
            // crack.
            if (!WhipAnimations.CurrentLash(_attached, out clip, out t)) { _keyedClip = null; _lastKeyedClip = null; if (RuleLog.IsOn()) ModLog.Every("WhipMotion.DriveKeyed:92", 2.0, $"WhipMotion.DriveKeyed: returns false (line 92) - inputs (chains={chains})"); return false; }

            WhipLashFrames lash = WhipAnimations.Lash;
            Transform self = transform;
            // The lambda captures this tick's clip and time. A keyed local position is turned into
            // world space through the whip's transform, and nodes with no sample keep their
            // current position.
            chains.Override = (c, i) =>
            {
                float lx, ly, lz;
                Vector3 r = lash.Sample(clip, t, i, out lx, out ly, out lz)
                    ? self.TransformPoint(new Vector3(lx, ly, lz))
                    : chains.NodePosition(c, i);
                if (RuleLog.IsOn()) ModLog.Every("WhipMotion.DriveKeyed:98", 2.0, $"WhipMotion.DriveKeyed: returns {r} (line 98)");
                return r;
            };
            // Fixed values for keyed lashes, independent of the lash settings.
            chains.Pull = 60f;
            chains.GravityScale = 0f;
            chains.Snap = 1f;
            Crack(lash, clip, t);
            SetMode("keyed lash " + clip);

            // Logs on a clip change, or otherwise at most every 0.25 s; the start-versus-root
            // check runs only on a clip change, with 0.03 m tolerance.
            if (clip != _keyedClip || Time.time >= _nextKeyedLog)
            {
                float lx, ly, lz;
                lash.Sample(clip, t, 0, out lx, out ly, out lz);
                Vector3 start = self.TransformPoint(new Vector3(lx, ly, lz));
                if (clip != _keyedClip && chains.ChainCount > 0)
                    ModLog.Check("WhipMotion: keyed lash start vs the real lash start (" + clip + ")",
                        (start - chains.RootPosition(0)).magnitude, 0.0, 0.03, "m");
                lash.Sample(clip, t, chains.ChainCount > 0 ? chains.NodeCount(0) - 1 : 0, out lx, out ly, out lz);
                ModLog.Verbose("WhipMotion: keyed lash " + clip + " t " + t.ToString("0.00") +
                               ", tip " + self.TransformPoint(new Vector3(lx, ly, lz)).ToString("F2") +
                               ", lash start " + start.ToString("F2") +
                               ", visual scale " + self.lossyScale.x.ToString("0.00"));
                _nextKeyedLog = Time.time + 0.25f;
                _keyedClip = clip;
            }
            if (RuleLog.IsOn()) ModLog.Every("WhipMotion.DriveKeyed:118", 2.0, $"WhipMotion.DriveKeyed: returns true (line 118) - inputs (chains={chains})");
            return true;
        }

        // The tip's crack at its keyed frame. It is edge-detected, not sampled: it fires
        // when this clip's time steps across its crack time, re-armed when the clip
        // changes or its time goes back (a new play). A swing whose hit already played
        // its slap gets no crack.
        private string _lastKeyedClip;
        private float _lastKeyedT = -1f;
        // When the current play started.
        private float _swingStart = -100f;

        /// <summary>
        /// Returns true only when the crack sound was spawned.
        /// </summary>
        private bool Crack(WhipLashFrames lash, string clip, float t)
        {
            WhipLashFrames.Clip c = lash.Get(clip);
            // True when the clip changed or its time went backwards; that starts a new play and
            // resets the swing start time.
            bool newPlay = clip != _lastKeyedClip || t < _lastKeyedT;
            if (newPlay) _swingStart = Time.time;
            float lastT = newPlay ? -1f : _lastKeyedT;
            _lastKeyedClip = clip;
            _lastKeyedT = t;
            // Fires only when the crack frame lies in (lastT, t]; example: crack 0.4, last 0.35,
            // now 0.42 fires. A negative `CrackTime` means the clip has no crack.
            if (c == null || c.CrackTime < 0f || !(lastT < c.CrackTime) || !(t >= c.CrackTime))
            {
                if (RuleLog.IsOn()) ModLog.Every("WhipMotion.Crack:67", 2.0, $"WhipMotion.Crack: returns false (line 67) - inputs (lash={lash}, clip={clip}, t={t})");
                return false;
            }
            // This swing's hit already played its slap: no crack on top of it.
            float slapped = SlapOncePerSwingPatch.LastSlapTime;
            // Any slap recorded since this play began suppresses the crack.
            if (slapped >= _swingStart)
            {
                ModLog.Verbose("WhipMotion: crack " + clip + " frame " + c.Crack + " skipped - this swing's hit played its slap " +
                               (Time.time - slapped).ToString("0.00") + " s ago");
                return false;
            }

            GameObject slap = WeaponSounds.WhipSlapPrefab;
            float lx, ly, lz;
            // The tip is sampled at the crack time itself, not at the current `t`, on the clip's
            // last node.
            lash.Sample(clip, c.CrackTime, c.Nodes - 1, out lx, out ly, out lz);
            Vector3 tip = transform.TransformPoint(new Vector3(lx, ly, lz));
            if (slap == null)
            {
                ModLog.Verbose("WhipMotion: crack of " + clip + " at frame " + c.Crack + " - no whip slap sound loaded");
                return false;
            }
            // One sound per swing: claim it, saying what claims it.
            if (!SlapOncePerSwingPatch.TryClaim("whip crack " + clip + " frame " + c.Crack +
                                                " (t " + lastT.ToString("0.00") + " -> " + t.ToString("0.00") + ")")) return false;
            // Spawned at the tip only after the claim succeeds, so a swing yields at most one
            // crack.
            UnityEngine.Object.Instantiate(slap, tip, Quaternion.identity);
            ModLog.Verbose("WhipMotion: crack " + clip + " at the tip " + tip.ToString("F2") +
                           " (" + (_holder != null ? _holder.name : "?") + ")");
            return true;
        }
        /// <summary>
        /// Time before which a "no stand" answer from `StandName` is reused.
        /// </summary>
        private float _standNextCheck;
        private string _stand;
        private int _standChecked = -1;     // whether _stand has been worked out yet
        private Vector3 _coilNormal;        // the plane the coiled whip was laid in (zero until first posed on a board)
        private bool _standPosed;

        // coil
        private Vector3[] _coil;
        /// <summary>
        /// Time of the next coil health log.
        /// </summary>
        private float _nextDiag;
        private float _coilRadiusUsed;
        private float _coilLongest;
        /// <summary>
        /// Set after the first radius warning; never reset, so the warning appears once per
        /// component.
        /// </summary>
        private bool _radiusWarned;
        private bool _coilLogged;
        /// <summary>
        /// The last target whose grab was logged, so each new target is logged once.
        /// </summary>
        private Character _grabLogged;
    }
}
