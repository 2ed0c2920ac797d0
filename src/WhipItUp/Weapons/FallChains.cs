/*
 * Simulates hanging bone chains under a transform as Verlet point chains and turns the bones to
 * follow the simulated points. Awake groups the fall bones into chains and captures their rest
 * rotations. OnEnable clears the primed flag, so the next LateUpdate copies the current pose into
 * the points and measures link lengths instead of simulating. Every other LateUpdate resets the
 * bones to rest, reads targets, lets the driver set knobs, integrates gravity, damping, root
 * motion and pull, enforces link lengths and a ground height, then turns each bone root-first with
 * Turn. Points, previous points and axes persist per chain.
 */
using System;
using System.Collections.Generic;
using FensaroCore.Common;
using UnityEngine;
using WhipItUp.Core;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// The falling chains of a weapon's rig: every group of fall_&lt;group&gt;_&lt;index&gt; bones is one
    /// chain, driven by Verlet integration along fixed link lengths anchored at its root bone, with
    /// a ground clamp. The integrated points are converted back to bone rotations each frame.
    /// An optional driver (IFallDriver) sets the per-frame knobs and may offer a pose to follow.
    /// </summary>
    internal sealed class FallChains : MonoBehaviour
    {
        // The offered pose for point (chain, index). null means no pose is being followed.
        public Func<int, int, Vector3> Override;
        public float Pull = -1f;                                  // per-second stiffness toward the target points; below zero uses the setting
        /// <summary>
        /// Multiplies the FallGravity setting. LateUpdate puts it back to 1 before the driver runs.
        /// </summary>
        public float GravityScale = 1f;
        /// <summary>
        /// Used only while Override is set. At 0.999 or above, the blended points also lose their
        /// velocity.
        /// </summary>
        public float Snap;                                       // blend fraction onto the offered pose this frame
        public bool Grounded;                                    // true when not held; the driver may change it
        /// <summary>
        /// Looked up in Awake, and again on enable if it is still missing. Its Drive runs once per
        /// LateUpdate, after the knobs are reset.
        /// </summary>
        private IFallDriver _driver;
        /// <summary>
        /// Shared by all chains, so every chain primes on the same frame. The flag is set only
        /// after all chains are processed.
        /// </summary>
        private bool _primed;
        /// <summary>
        /// Compared in squared form against the root point's move since the last frame. For
        /// example, a jump of 2.5 m re-primes.
        /// </summary>
        private const float TeleportDistance = 2f;               // handle jumps snap instead of exploring
        /// <summary>
        /// Once a parent Character is found, this stays true. Only OnEnable evaluates it again.
        /// </summary>
        private bool _held;
        /// <summary>
        /// Counts primes over the component's lifetime, for the log report.
        /// </summary>
        private int _primes;
        private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");

        private sealed class Chain
        {
            /// <summary>
            /// Ordered by the ascending index taken from the bone name. Bone 0 is the root that
            /// anchors the chain.
            /// </summary>
            public Transform[] Bones;
            /// <summary>
            /// Restored on every frame before targets are read, so bone positions reflect the
            /// animated pose rather than the previous frame's turns.
            /// </summary>
            public Quaternion[] RestLocal;
            public Vector3 TailLocal;                            // tail tip offset in the last bone's local frame
            public Vector3[] Pos;                                // point i is where bone i's origin goes (point Bones.Length is the tip); persistent
            public Vector3[] Prev;                               // previous frame's Pos, for per-point velocity
            /// <summary>
            /// Zero until the first prime, which measures each link from the pose at that moment.
            /// Every re-prime measures again.
            /// </summary>
            public float[] Length;                               // rest distance from point i-1 to point i
            /// <summary>
            /// Zero vectors until Turn stores a normalized axis, so the first near-antiparallel
            /// turn uses the fallback perpendicular.
            /// </summary>
            public Vector3[] LastAxis;                           // Turn's remembered axis, per link
        }

        private readonly List<Chain> _chains = new List<Chain>();

        public int ChainCount => _chains.Count;

        // Chain accessors for per-bone visuals. Point indices run 0..NodeCount-1;
        // positions are the simulated world-space points.
        public int NodeCount(int chain) => chain < _chains.Count ? _chains[chain].Bones.Length + 1 : 0;
        public Vector3 NodePosition(int chain, int node) => _chains[chain].Pos[node];
        /// <summary>
        /// Node 0 has no incoming link and returns 0. Node 1 returns Length[0], the distance from
        /// the root to the first child.
        /// </summary>
        public float SegmentLength(int chain, int node) => node >= 1 && node <= _chains[chain].Length.Length ? _chains[chain].Length[node - 1] : 0f;   // distance from point node-1

        public float LastMismatch { get; private set; }          // largest distance any bone sat from its simulated point last frame
        public float LastMaxTurn { get; private set; }           // largest angle any bone was turned toward its simulated point last frame

        // The chain's root bone's world position right now.
        public Vector3 RootPosition(int chain) => _chains[chain].Bones[0].position;

        private void Awake()
        {
            // Group fall_<group>_<index> bones by group, each chain ordered by index.
            var groups = new SortedDictionary<string, SortedDictionary<int, Transform>>();
            foreach (var tr in GetComponentsInChildren<Transform>(true))
            {
                string name = tr.name;
                // The nine-character minimum means the group and index together need at least
                // three characters, as in fall_ab_1.
                if (!name.StartsWith("fall_") || name.Length < 9)
                {
                    continue;
                }

                string[] parts = name.Split('_');
                // Exactly three underscore-separated parts are required, so a group name
                // containing an underscore is skipped. A repeated index within a group keeps the
                // later transform.
                if (parts.Length == 3 && int.TryParse(parts[2], out int index))
                {
                    if (!groups.ContainsKey(parts[1]))
                    {
                        groups[parts[1]] = new SortedDictionary<int, Transform>();
                    }

                    groups[parts[1]][index] = tr;
                }
            }

            foreach (var kv in groups)
            {
                // SortedDictionary orders each chain by index and the chains by group name. Gaps
                // in the indices are allowed and simply closed up.
                var bones = new List<Transform>(kv.Value.Values).ToArray();
                if (bones.Length == 0)
                {
                    continue;
                }

                var c = new Chain
                {
                    Bones = bones,
                    RestLocal = new Quaternion[bones.Length],
                    Length = new float[bones.Length],
                };
                for (int i = 0; i < bones.Length; i++)
                {
                    c.RestLocal[i] = bones[i].localRotation;
                }

                // The tip sits past the last bone by that bone's own offset from its parent; a
                // single-bone chain gets a short stub.
                c.TailLocal = bones.Length > 1 ? bones[bones.Length - 1].localPosition : Vector3.up * 0.1f;
                // There is one more point than there are bones, for the tip. LastAxis has one
                // entry per link.
                c.Pos = new Vector3[bones.Length + 1];
                c.Prev = new Vector3[bones.Length + 1];
                c.LastAxis = new Vector3[bones.Length];
                _chains.Add(c);
            }

            _driver = GetComponent<IFallDriver>();
            FensaroCore.Common.ModLog.Verbose("FallChains: " + _chains.Count + " chain(s) on " + name + (_driver != null ? " (driver " + _driver.GetType().Name + ")" : "") + (_chains.Count != 0 ? ", " + _chains[0].Bones.Length + " bone(s) each" : " - no fall_KK_B bones found"));
        }

        // Report of a chain's prime: holder, parent, scale, total length and each bone's length,
        // parent and pose. With debug logging off, only a throttled count of primes.
        private void LogPrime(int ci, Chain c, Vector3[] target, string why)
        {
            _primes++;
            if (!FensaroCore.Common.ModLog.DebugOn)
            {
                FensaroCore.Common.ModLog.Every("FallChains.LogPrime", 5.0, $"FallChains.LogPrime: debug off, primes {_primes}");
                return;
            }

            var holder = GetComponentInParent<Character>();
            float restLength = 0f;
            // The total is summed from the links measured during this prime.
            foreach (float l in c.Length)
            {
                restLength += l;
            }
            FensaroCore.Common.ModLog.Verbose("FallChains: " + name + " chain " + ci + " " + why + " #" + _primes + " - held " + _held + " (holder " + (holder != null ? holder.name : "none") + "), parent " + (transform.parent != null ? transform.parent.name : "none") + ", lossyScale " + transform.lossyScale.ToString("F2") + ", " + c.Bones.Length + " bones, total length " + restLength.ToString("0.000") + " m");
            for (int i = 0; i < c.Bones.Length; i++)
            {
                var bone = c.Bones[i];
                FensaroCore.Common.ModLog.Verbose("FallChains:   " + bone.name + " length " + c.Length[i].ToString("0.0000") + " m, parent " + (bone.parent != null ? bone.parent.name : "none") + ", world " + target[i].ToString("F3") + ", local " + bone.localPosition.ToString("F4") + ", localScale " + bone.localScale.ToString("F2"));
            }
            FensaroCore.Common.ModLog.Verbose("FallChains:   tip world " + target[c.Bones.Length].ToString("F3"));
        }

        // The rotation taking `from` onto `to` and the axis doing it. Where the two are (near)
        // antiparallel the cross product gives no usable axis; the link's last axis, projected off
        // `from`, keeps the choice stable, else a perpendicular of `from` is used.
        private static Quaternion Turn(Chain c, int i, Vector3 from, Vector3 to)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every(key: "Chain.Turn", seconds: 2.0, message: $"Chain.Turn(c={c}, i={i}, from={from}, to={to})");
            }

            Vector3 a = from.normalized;
            Vector3 b = to.normalized;
            // Vector3.Angle returns degrees, which is the unit Quaternion.AngleAxis expects below.
            float angle = Vector3.Angle(a, b);
            // Below a hundredth of a degree no turn is made, and LastAxis is left as it was.
            if (angle < 0.01f)
            {
                var r = Quaternion.identity;
                if (RuleLog.IsOn())
                {
                    ModLog.Every(key: "Chain.Turn:125", seconds: 2.0, message: $"Chain.Turn: returns {r} (line 125)");
                }

                return r;
            }

            Vector3 axis = Vector3.Cross(a, b);
            // Only a cross product too short to use is replaced: any other axis would turn the
            // bone past its link.
            if (axis.sqrMagnitude < 0.0001f)
            {
                Vector3 last = c.LastAxis[i];
                // A stored axis has length 1, so the 0.5 threshold only separates set from unset.
                // Projecting it off a keeps it perpendicular to the bone.
                axis = last.sqrMagnitude > 0.5f ? Vector3.ProjectOnPlane(last, a) : Vector3.Cross(a, Vector3.up);
                // Reached when a points straight up or down, where the cross product with up
                // vanishes.
                if (axis.sqrMagnitude < 0.000001f)
                {
                    axis = Vector3.Cross(a, Vector3.right);
                }
            }

            axis.Normalize();
            // Stored so the next frame's near-antiparallel case reuses this side.
            c.LastAxis[i] = axis;
            var rotation = Quaternion.AngleAxis(angle, axis);
            if (RuleLog.IsOn())
            {
                ModLog.Every(key: "Chain.Turn:135", seconds: 2.0, message: $"Chain.Turn: returns {rotation} (line 135)");
            }

            return rotation;
        }

        private void OnEnable()
        {
            // Every enable re-primes, so the chain snaps onto the current pose instead of flying
            // from a stale one, and re-checks whether a character holds it.
            _primed = false;
            _held = GetComponentInParent<Character>() != null;
            if (_driver == null)
            {
                _driver = GetComponent<IFallDriver>();
            }
        }

        private void LateUpdate()
        {
            if (_chains.Count == 0)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every(key: "Chain.LateUpdate:142", seconds: 2.0, message: $"Chain.LateUpdate: returns (line 142) - when _chains.Count == 0: _chains.Count={_chains.Count}");
                }

                return;
            }

            // Integration clock: our own dt, clamped so an alt-tab spike cannot fire the system.
            float dt = Mathf.Clamp(Time.deltaTime, 0.0001f, 1f / 30f);

            // The driver sets the knobs for this frame, starting from the defaults.
            Override = null; Pull = -1f; GravityScale = 1f; Snap = 0f;
            if (!_held)
            {
                // Looked up each frame only until a holder is found.
                _held = GetComponentInParent<Character>() != null;
            }

            // The knobs revert every frame, so a driver must set them on every Drive call.
            // Grounded defaults to true for a chain that no Character holds.
            Grounded = !_held;
            if (_driver != null)
            {
                _driver.Drive(this, dt);
            }

            // Gravity as this frame's Verlet displacement (acceleration * dt * dt).
            Vector3 gravity = Vector3.down * ModSettings.FallGravity.Value * GravityScale * dt * dt;

            // Attachment stiffness: the fraction of each point's error toward its target removed
            // this frame.
            float pull = Mathf.Clamp01((Pull >= 0f ? Pull : ModSettings.FallStiffness.Value) * dt);

            // Ground: clamp the chain above the surface under it, checked once per frame and
            // used for all chains.
            float ground = float.NegativeInfinity;
            // The ray starts half a metre above the transform and reaches 3 m down. With no hit,
            // or when not grounded, ground stays at negative infinity and no point is clamped. One
            // ray at the transform serves every point of every chain.
            if (Grounded && Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out var hit, 3f, GroundMask))
            {
                ground = hit.point.y + 0.01f;
            }

            // The share of last frame's velocity each point keeps, and the share of the root's
            // move the points do not follow.
            float decay = Mathf.Clamp01(1f - ModSettings.FallDamping.Value);
            // Example: FallDamping 0.05 keeps 95% of each point's velocity, and FallInertia 0.3
            // makes the points carry 70% of the root's move.
            float inertia = Mathf.Clamp01(ModSettings.FallInertia.Value);

            // Worked numbers at 60 fps: FallGravity 9.81 adds about 0.0027 m of fall per frame.
            // FallStiffness 10 gives a pull of about 0.17, removing a sixth of each point's error;
            // Clamp01 keeps a large stiffness from overshooting the target.
            float maxMismatch = 0f;
            float maxTurn = 0f;
            for (int ci = 0; ci < _chains.Count; ci++)
            {
                var c = _chains[ci];

                // Reset to the rest rotations, then read the target points: point i is bone i's
                // origin and the last point is the tip past the last bone.
                for (int i = 0; i < c.Bones.Length; i++)
                {
                    // Child positions depend on parent rotations. Without this reset, the targets
                    // would include the previous frame's turns.
                    c.Bones[i].localRotation = c.RestLocal[i];
                }

                int n = c.Bones.Length;
                var target = new Vector3[n + 1];
                for (int i = 0; i < n; i++)
                {
                    target[i] = c.Bones[i].position;
                }

                // The tip target is the tail offset carried through the last bone's current world
                // transform.
                target[n] = c.Bones[n - 1].TransformPoint(c.TailLocal);

                // (Re-)prime onto the current pose with velocities zeroed: on the first frame, and
                // again whenever the root jumps further than TeleportDistance.
                bool jumpable = _primed && (target[0] - c.Pos[0]).sqrMagnitude > TeleportDistance * TeleportDistance;
                if (!_primed || jumpable)
                {
                    float jumpDistance = _primed ? (target[0] - c.Pos[0]).magnitude : 0f;
                    for (int i = 0; i <= n; i++)
                    {
                        c.Pos[i] = target[i];
                        c.Prev[i] = target[i];
                    }

                    // Lengths come from the current pose, so a change of scale or rig only takes
                    // effect at the next prime.
                    for (int i = 1; i <= n; i++)
                    {
                        c.Length[i - 1] = (target[i] - target[i - 1]).magnitude;
                    }

                    LogPrime(ci, c, target, jumpable ? "re-prime (handle jumped " + jumpDistance.ToString("0.00") + " m)" : "first prime");
                    // On a prime frame no simulation runs, and the bones keep their rest
                    // rotations.
                    continue;
                }

                if (Override != null)
                {
                    // The root target is never overridden; it always follows its bone.
                    for (int i = 1; i <= n; i++)
                    {
                        target[i] = Override(ci, i);
                    }
                }

                // The root follows its bone exactly; the other points carry (1 - inertia) of its move.
                Vector3 rootKick = target[0] - c.Pos[0];
                // Setting Prev[0] equal to Pos[0] keeps the root free of velocity, so it moves
                // only by its bone.
                c.Pos[0] = target[0];
                c.Prev[0] = target[0];

                for (int i = 1; i <= n; i++)
                {
                    // Verlet step: last frame's velocity bleeds off, the root's kick and gravity
                    // move the point, then the attachment pulls it toward its target.
                    Vector3 velocity = (c.Pos[i] - c.Prev[i]) * decay;
                    Vector3 current = c.Pos[i] + rootKick * (1f - inertia);
                    c.Prev[i] = current;
                    current += velocity + gravity;
                    current += (target[i] - current) * pull;

                    // Constraint: put the point back at its rest distance from the previous point,
                    // keeping its direction.
                    Vector3 d = current - c.Pos[i - 1];
                    float dist = d.magnitude;
                    // Points are constrained from root to tip in one pass, each against its
                    // already-moved predecessor, so the root is never pushed. A point landing on
                    // its predecessor falls back to its target.
                    c.Pos[i] = dist > 1e-6f ? c.Pos[i - 1] + d * (c.Length[i - 1] / dist) : target[i];

                    // Because the clamp comes after the constraint, the ground takes precedence
                    // over link length for this frame.
                    if (c.Pos[i].y < ground)
                    {
                        c.Pos[i].y = ground;
                    }
                }

                // Snap blends the points onto the offered pose; a full snap also drops their velocity.
                if (Override != null && Snap > 0f)
                {
                    for (int i = 1; i <= n; i++)
                    {
                        // Example: Snap 0.5 moves each point halfway to its offered target.
                        // Lengths are not enforced again after this blend.
                        c.Pos[i] = Vector3.Lerp(c.Pos[i], target[i], Snap);
                        if (Snap >= 0.999f)
                        {
                            c.Prev[i] = c.Pos[i];
                        }
                    }
                }

                // Orientations from positions: turn each bone, root first, so its direction to the
                // next point matches the simulated link.
                for (int i = 0; i < n; i++)
                {
                    Transform bone = c.Bones[i];
                    // boneDir is read fresh for each bone, because turning a parent has already
                    // moved its children. The last bone aims at its tail point.
                    Vector3 boneDir = (i + 1 < n ? c.Bones[i + 1].position : bone.TransformPoint(c.TailLocal)) - bone.position;
                    Vector3 linkDir = c.Pos[i + 1] - c.Pos[i];
                    if (boneDir.sqrMagnitude > 1e-10f && linkDir.sqrMagnitude > 1e-10f)
                    {
                        maxTurn = Mathf.Max(maxTurn, Vector3.Angle(boneDir, linkDir));
                        // Premultiplying applies the turn in world space, on top of the rest
                        // rotation set at the start of the frame.
                        bone.rotation = Turn(c, i, boneDir, linkDir) * bone.rotation;
                    }

                    // Measured from the bone's position, which was fixed by its parents' turns
                    // before this one.
                    maxMismatch = Mathf.Max(maxMismatch, (bone.position - c.Pos[i]).magnitude);
                }
            }

            LastMismatch = maxMismatch;
            LastMaxTurn = maxTurn;

            if (!_primed)
            {
                _primed = true;
                FensaroCore.Common.ModLog.Verbose("FallChains: " + name + " primed (" + _chains.Count + " chains)");
            }
        }
    }
}
