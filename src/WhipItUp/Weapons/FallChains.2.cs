using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Extensions;
using Fensaro.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// Verlet physics for the fall chains of a weapon - bones named
    /// fall_[chain]_[index] anywhere below this object.
    ///
    /// Every chain's root bone follows the animated pose; every node below it is
    /// a physics point with position and previous position, damping, gravity and
    /// inertia, held at its rest distance from the node above. Each node is pulled
    /// toward its posed position by the stiffness (or a driver's Pull), so the
    /// settled state is the pose exactly. A driver on the same object may override
    /// the targets, pull, gravity and snap every frame. When nothing holds the
    /// weapon, the nodes rest on the ground below it.
    /// </summary>
    internal sealed class FallChains : MonoBehaviour
    {
        public Func<int, int, Vector3> Override;
        public float Pull = -1f;
        public float GravityScale = 1f;
        public float Snap;
        public bool Grounded;

        private readonly List<Chain> _chains = new List<Chain>();
        private IFallDriver _driver;
        private bool _primed;

        public int ChainCount { get { return _chains.Count; } }
        public int NodeCount(int chain) { return chain < _chains.Count ? _chains[chain].Bones.Length + 1 : 0; }
        public Vector3 NodePosition(int chain, int node) { return _chains[chain].Pos[node]; }
        public float SegmentLength(int chain, int node)
        {
            Chain c = _chains[chain];
            return node < 1 || node > c.Length.Length ? 0f : c.Length[node - 1];
        }
        public float LastMismatch { get; private set; }
        public float LastMaxTurn { get; private set; }
        public Vector3 RootPosition(int chain) { return _chains[chain].Bones[0].position; }


        private static readonly int GroundMask = LayerMask.GetMask(
            "Default", "static_solid", "terrain", "piece", "Default_small");

        /// <summary>A root that moves further than this in one frame has teleported - start over.</summary>
        private const float TeleportDistance = 2f;

        /// <summary>One chain: the bone transforms root-first, the pose and a verlet point per
        /// node with the segment lengths between them, and the axis the last turn broke along.</summary>
        private sealed class Chain
        {
            public Transform[] Bones;
            public Quaternion[] RestLocal;
            public Vector3 TailLocal;
            public Vector3[] Pos, Prev;
            public float[] Length;
            public Vector3[] LastAxis;
        }

        /// <summary>Finds every root-first fall chain by bone name, and looks for a driver.</summary>
        private void Awake()
        {
            var byChain = new SortedDictionary<string, SortedDictionary<int, Transform>>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                string name = t.name;
                if (!name.StartsWith("fall_") || name.Length < 9) continue;
                var parts = name.Split('_');
                // fall_[chain]_[index]
                if (parts.Length != 3) continue;
                if (!int.TryParse(parts[2], out int index)) continue;
                if (!byChain.ContainsKey(parts[1])) byChain[parts[1]] = new SortedDictionary<int, Transform>();
                byChain[parts[1]][index] = t;
            }
            foreach (var entry in byChain)
            {
                Transform[] bones = new List<Transform>(entry.Value.Values).ToArray();
                if (bones.Length == 0) continue;
                var c = new Chain { Bones = bones, RestLocal = new Quaternion[bones.Length], Length = new float[bones.Length] };
                for (int i = 0; i < bones.Length; i++) c.RestLocal[i] = bones[i].localRotation;
                c.TailLocal = bones.Length > 1 ? bones[bones.Length - 1].localPosition : Vector3.up * 0.1f;
                c.Pos = new Vector3[bones.Length + 1];
                c.Prev = new Vector3[bones.Length + 1];
                c.LastAxis = new Vector3[bones.Length];
                _chains.Add(c);
            }
            _driver = GetComponent<IFallDriver>();
            ModLog.Verbose("FallChains: " + _chains.Count + " chain(s) on " + name
                + (_driver != null ? " (driver " + _driver.GetType().Name + ")" : "")
                + (_chains.Count > 0 ? ", " + _chains[0].Bones.Length + " bone(s) each" : " - no fall_KK_B bones found"));
        }

        private int _primes;
        private void LogPrime(int ci, Chain c, Vector3[] target, string why)
        {
            _primes++;
            if (!ModLog.DebugOn) return;
            Character holder = GetComponentInParent<Character>();
            float total = 0f;
            foreach (float l in c.Length) total += l;
            ModLog.Verbose("FallChains: " + name + " chain " + ci + " " + why + " #" + _primes
                + " - held " + _held + " (holder " + (holder != null ? holder.name : "none") + "), parent "
                + (transform.parent != null ? transform.parent.name : "none") + ", lossyScale " + transform.lossyScale.ToString("F2")
                + ", " + c.Bones.Length + " bones, total length " + total.ToString("0.000") + " m");
            for (int i = 0; i < c.Bones.Length; i++)
            {
                Transform b = c.Bones[i];
                ModLog.Verbose("FallChains:   " + b.name + " length " + c.Length[i].ToString("0.0000")
                    + " m, parent " + (b.parent != null ? b.parent.name : "none")
                    + ", world " + target[i].ToString("F3") + ", local " + b.localPosition.ToString("F4")
                    + ", localScale " + b.localScale.ToString("F2"));
            }
            ModLog.Verbose("FallChains:   tip world " + target[c.Bones.Length].ToString("F3"));
        }

        /// <summary>
        /// The rotation taking one bone's rest direction onto its simulated segment.
        /// Near antiparallel the cross product gives no usable axis, so the axis of the
        /// bone's last turn is reused (projected off the direction), else one across
        /// world up or world right - continuous through a 180 degree swing.
        /// </summary>
        private static Quaternion Turn(Chain c, int i, Vector3 from, Vector3 to)
        {
            Vector3 f = from.normalized, t = to.normalized;
            float angle = Vector3.Angle(f, t);
            if (angle < 0.01f) return Quaternion.identity;
            Vector3 axis = Vector3.Cross(f, t);
            if (axis.sqrMagnitude < 1e-4f)
            {
                Vector3 last = c.LastAxis[i];
                axis = last.sqrMagnitude > 0.5f ? Vector3.ProjectOnPlane(last, f) : Vector3.Cross(f, Vector3.up);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(f, Vector3.right);
            }
            axis.Normalize();
            c.LastAxis[i] = axis;
            return Quaternion.AngleAxis(angle, axis);
        }

        private void OnEnable() { _primed = false; _held = GetComponentInParent<Character>() != null; if (_driver == null) _driver = GetComponent<IFallDriver>(); }

        private bool _held;

        /// <summary>
        /// Each frame the verlet points step on from their previous positions (Prev),
        /// pulled toward the posed positions, with the root's motion carried into the
        /// nodes so they are not left behind.
        ///
        /// After each chain is simulated, every bone is turned from the root down so
        /// its rest direction lies along its simulated segment.
        /// </summary>
        private void LateUpdate()
        {
            if (_chains.Count == 0) return;

            float dt = Mathf.Clamp(Time.deltaTime, 0.0001f, 1f / 30f);
            Override = null;
            Pull = -1f;
            GravityScale = 1f;
            Snap = 0f;
            if (!_held) _held = GetComponentInParent<Character>() != null;
            Grounded = !_held;
            if (_driver != null) _driver.Drive(this, dt);

            Vector3 gravity = Vector3.down * ModSettings.FallGravity.Value * GravityScale * dt * dt;
            float stiffness = Mathf.Clamp01((Pull >= 0f ? Pull : ModSettings.FallStiffness.Value) * dt);
            float floor = float.NegativeInfinity;
            // a weapon nobody holds keeps its nodes above the ground below it
            RaycastHit hit;
            if (Grounded && Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down,
                out hit, 3f, GroundMask))
                floor = hit.point.y + 0.01f;
            float keep = Mathf.Clamp01(1f - ModSettings.FallDamping.Value);
            float carryBetween = Mathf.Clamp01(ModSettings.FallInertia.Value);

            float worst = 0f, worstTurn = 0f;
            for (int ci = 0; ci < _chains.Count; ci++)
            {
                Chain c = _chains[ci];

                // the solver's own starting point is the modelled pose, computed from scratch
                // each frame, the chain moves exactly as it sits within the skeleton.
                for (int i = 0; i < c.Bones.Length; i++) c.Bones[i].localRotation = c.RestLocal[i];

                int n = c.Bones.Length;
                Vector3[] target = new Vector3[n + 1];
                for (int i = 0; i < n; i++) target[i] = c.Bones[i].position;
                target[n] = c.Bones[n - 1].TransformPoint(c.TailLocal);

                // distance check is done to reset physics and prime proper position of verlet points
                bool teleported = _primed && (target[0] - c.Pos[0]).sqrMagnitude > TeleportDistance * TeleportDistance;
                if (!_primed || teleported)
                {
                    float gap = _primed ? (target[0] - c.Pos[0]).magnitude : 0f;
                    for (int i = 0; i <= n; i++) { c.Pos[i] = target[i]; c.Prev[i] = target[i]; }
                    for (int i = 1; i <= n; i++) c.Length[i - 1] = (target[i] - target[i - 1]).magnitude;
                    LogPrime(ci, c, target, teleported ? "re-prime (handle jumped " + gap.ToString("0.00") + " m)" : "first prime");
                    continue;
                }

                if (Override != null)
                    for (int i = 1; i <= n; i++) target[i] = Override(ci, i);

                Vector3 carry = target[0] - c.Pos[0];
                c.Pos[0] = target[0];
                c.Prev[0] = target[0];

                // verlet step for every node below the root
                for (int i = 1; i <= n; i++)
                {
                    Vector3 velocity = (c.Pos[i] - c.Prev[i]) * keep;
                    Vector3 carried = c.Pos[i] + carry * (1f - carryBetween);
                    c.Prev[i] = carried;
                    carried += velocity + gravity;
                    carried += (target[i] - carried) * stiffness;

                    Vector3 d = carried - c.Pos[i - 1];
                    float dist = d.magnitude;
                    c.Pos[i] = dist > 0.000001f ? c.Pos[i - 1] + d * (c.Length[i - 1] / dist) : target[i];
                    if (c.Pos[i].y < floor) c.Pos[i].y = floor;
                }
                // a driver's snap pulls the nodes onto its targets
                if (Override != null && Snap > 0f)
                for (int i = 1; i <= n; i++)
                {
                    c.Pos[i] = Vector3.Lerp(c.Pos[i], target[i], Snap);
                    if (Snap >= 0.999f) c.Prev[i] = c.Pos[i];
                }

                // one turn per bone: bring the bone's rest direction onto the
                // verlet segment it is built along and move on.
                for (int i = 0; i < n; i++)
                {
                    Transform bone = c.Bones[i];
                    Vector3 restDir = (i + 1 < n ? c.Bones[i + 1].position : bone.TransformPoint(c.TailLocal)) - bone.position;
                    Vector3 simDir = c.Pos[i + 1] - c.Pos[i];
                    if (restDir.sqrMagnitude > 1e-10f && simDir.sqrMagnitude > 1e-10f)
                    {
                        worstTurn = Mathf.Max(worstTurn, Vector3.Angle(restDir, simDir));
                        bone.rotation = Turn(c, i, restDir, simDir) * bone.rotation;
                    }
                    worst = Mathf.Max(worst, (bone.position - c.Pos[i]).magnitude);
                }
            }
            LastMismatch = worst;
            LastMaxTurn = worstTurn;
            // primed frame end
            if (!_primed) { _primed = true; ModLog.Verbose("FallChains: " + name + " primed (" + _chains.Count + " chains)"); }
        }

    }
}
