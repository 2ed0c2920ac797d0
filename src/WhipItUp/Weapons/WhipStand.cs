/*
 * Lays a frozen whip flat on an item stand's mounting board. It finds the board as the biggest
 * mesh of the stand, turns the grip-to-lash-start line into the board plane, and moves the whip so
 * it sits centred a set depth in front of the board. The returned normal is zero whenever the pose
 * could not be set up.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using FensaroCore.Common;
using UnityEngine;

namespace WhipItUp.Weapons {
    /// <summary>
    /// Helpers the whip item-stand display pose leans on: LayIntoBoard lays the coiled whip flat ON
    ///  its board - measured off the stand's own mesh - with the handle tilted off the board plane
    ///  and the coil and grip centred in front of the board.
    /// </summary>
    internal static class WhipStand {
        // headroom (m) the laid-flat coil keeps clear of the board's mesh
        private const float StandClearance = 0.05f;

        // Degrees the handle is tilted off the board plane when the whip is laid on the board.
        private const float StandHandleTiltDeg = 30f;

        /// <summary>
        /// Lays a frozen whip flat ON the stand's mounting board: the board is the stand's largest mesh
        /// outside the whip and its thinnest axis the surface normal; the handle is tilted
        /// StandHandleTiltDeg off the board plane and the middle of grip and coil is moved in front of
        /// the board's centre. Returns the board normal, or zero when there is no stand, no board mesh,
        /// or 'start' coincides with the grip.
        /// </summary>
        internal static Vector3 LayIntoBoard(Transform transform, ItemStand stand, Vector3 start) {
            if (stand == null) return Vector3.zero;
            MeshFilter board = null;
            float boardVolume = 0f;
            // Scaled bounding-box volume picks the board; meshes under the whip's own transform
            // are skipped so the whip never measures itself, and on equal volumes the first mesh
            // found wins.
            foreach (MeshFilter mf in stand.GetComponentsInChildren<MeshFilter>()) {
                if (mf.sharedMesh == null || mf.transform.IsChildOf(transform)) continue;
                Vector3 s = Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale);
                float v = s.x * s.y * s.z;
                if (v > boardVolume) {
                    boardVolume = v;
                    board = mf;
                }
            }
            if (board == null) {
                ModLog.Verbose("WhipMotion: item stand " + stand.name + " has no board mesh - coil left as is");
                return Vector3.zero;
            }

            Bounds boardBounds = board.sharedMesh.bounds;
            Vector3 size = Vector3.Scale(boardBounds.size, board.transform.lossyScale);
            // Thinnest axis wins, ties going x before y before z; e.g. a scaled size of (1.2,
            // 0.04, 0.8) gives Vector3.up.
            Vector3 axis = size.x <= size.y && size.x <= size.z ? Vector3.right
                : size.y <= size.z ? Vector3.up : Vector3.forward;
            Vector3 normal = board.transform.TransformDirection(axis).normalized;
            Vector3 boardCenter = board.transform.TransformPoint(boardBounds.center);
            float depth = Vector3.Dot(transform.position - boardCenter, normal);
            // Flipping makes the normal point toward the whip's side, so depth is always a
            // distance in front.
            if (depth < 0f) { normal = -normal; depth = -depth; }
            // E.g. a board 0.04 m thick gives a floor of 0.02 + 0.05 = 0.07 m, so the coil never
            // sinks into the board.
            float floor = Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * 0.5f + StandClearance;
            if (depth < floor) {
                ModLog.Verbose("WhipMotion: " + stand.name + ": " + depth.ToString("0.000")
                                + " m in front of the board middle is inside the whip's thickness - lifted to " + floor.ToString("0.000") + " m");
                depth = floor;
            }

            Vector3 h = start - transform.position;
            float hLen = h.magnitude;
            // A zero grip-to-start vector cannot be normalized or rotated onto a direction, so the
            // pose is abandoned.
            if (hLen < 0.0001f) {
                ModLog.Verbose($"WhipMotion: item stand pose skipped - lash start on the grip (h {hLen})");
                return Vector3.zero;
            }
            // World down projected onto the board plane; on a level board it is nearly zero, and
            // the same 0.05 constant then acts as a squared-length limit (about 0.22 m) for
            // falling back to the reversed grip-to-start direction.
            Vector3 mountFwd = Vector3.ProjectOnPlane(Vector3.down, normal);
            if (mountFwd.sqrMagnitude < StandClearance) mountFwd = Vector3.ProjectOnPlane(-h, normal);
            mountFwd.Normalize();

            Vector3 flatCoilForward = Vector3.Cross(normal, mountFwd).normalized;
            float tilt = Mathf.Deg2Rad * StandHandleTiltDeg;
            // Both vectors lie in the board plane, so the handle is turned 30 degrees within it
            // from the across-the-board direction toward -mountFwd: cos 30 = 0.866 across, sin 30
            // = 0.5 away from down.
            Vector3 wall = flatCoilForward * Mathf.Cos(tilt) - mountFwd * Mathf.Sin(tilt);
            Vector3 newForward = wall.normalized;
            // Rotating h onto newForward swings the lash start into that board direction while
            // keeping the grip where it is.
            transform.rotation = Quaternion.FromToRotation(h.normalized, newForward) * transform.rotation;
            float coilRadius = Mathf.Max(0.03f, ModSettings.WhipCoilRadius.Value);
            Vector3 coilDir = WhipMotion.CoilDown(newForward, normal, transform.right);
            // Midpoint between the grip and the coil centre, which is the lash start pushed
            // coilRadius along CoilDown's direction (the radius is floored at 0.03 m).
            Vector3 middle = (transform.position + newForward * hLen + coilDir * coilRadius + transform.position) * 0.5f;
            // Shift that puts the grip-coil midpoint exactly depth in front of the board centre
            // along the normal.
            Vector3 delta = boardCenter + normal * depth - middle;

            transform.position += delta;

            ModLog.Verbose("WhipMotion: laid into " + stand.name + " board '" + board.name + "' (" + size.ToString("F2")
                            + " m, normal " + normal.ToString("F2") + ", " + depth.ToString("0.000")
                            + " m in front): handle " + StandHandleTiltDeg + " deg below the board's horizontal"
                            + ", moved " + delta.magnitude.ToString("0.000") + " m to centre coil + grip on the board");
            return normal;
        }
    }
}
