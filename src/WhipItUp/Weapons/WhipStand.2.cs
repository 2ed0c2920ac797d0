using Fensaro.Common;
using UnityEngine;

namespace WhipItUp.Weapons;

/// <summary>
/// Lays a whip onto an <c>Item_Stand</c> that hangs it: the handle tilted along the board, the whole whip moved once so the grip and the coil sit in front of the board's middle.
/// </summary>
internal static class WhipStand
{
    /// <summary>Extra distance off the board's middle plane beyond half its thinnest size.</summary>
    private const float StandClearance = 0.05f;
    /// <summary>How far the handle is tilted below the board's horizontal, in degrees.</summary>
    private const float StandHandleTiltDeg = 30f;

    /// <summary>Finds the stand's largest mesh as the board, turns the whip so its lash points StandHandleTiltDeg below the board's horizontal and moves it in front of the board's centre. Returns the board's normal, or zero without a board or with no length to lay.</summary>
    internal static Vector3 LayIntoBoard(Transform transform, ItemStand stand, Vector3 start)
    {
        if (stand == null) { return Vector3.zero; }
        MeshFilter board = null; var bigger = 0f;
        foreach (var mf in stand.GetComponentsInChildren<MeshFilter>())
        {
            if (mf.sharedMesh == null || mf.transform.IsChildOf(transform)) { continue; }
            var s = Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale);
            var box = s.x * s.y * s.z;
            if (box > bigger) { bigger = box; board = mf; }
        }
        if (board == null) { ModLog.Verbose("WhipMotion: item stand " + stand.name + " has no board mesh - coil left as is"); return Vector3.zero; }
        // the board is a thin plane in the mesh: normal is the smallest dimension in world space
        var bb = board.sharedMesh.bounds;
        var sz = Vector3.Scale(bb.size, board.transform.lossyScale);
        var axis = sz.x <= sz.y && sz.x <= sz.z ? Vector3.right : sz.y <= sz.z ? Vector3.up : Vector3.forward;
        var normal = board.transform.TransformDirection(axis).normalized;
        var center = board.transform.TransformPoint(bb.center);
        // in front of the board's middle, the side the whip hangs on
        var front = Vector3.Dot(transform.position - center, normal);
        if (front < 0f) { normal = -normal; front = -front; }
        // at least half the board's thinnest size plus the clearance in front of its middle
        var clearance = Mathf.Min(sz.x, Mathf.Min(sz.y, sz.z)) * 0.5f + StandClearance;
        if (front < clearance) { ModLog.Verbose("WhipMotion: " + stand.name + ": " + front.ToString("0.000") + " m in front of the board middle is inside the whip's thickness - lifted to " + clearance.ToString("0.000") + " m"); front = clearance; }
        var lash = start - transform.position; var lashLen = lash.magnitude;
        if (lashLen < 1e-4f) { ModLog.Verbose("WhipMotion: item stand pose skipped - lash start on the grip"); return Vector3.zero; }
        var side = Vector3.ProjectOnPlane(Vector3.down, normal);
        if (side.sqrMagnitude < StandClearance) { side = Vector3.ProjectOnPlane(-lash, normal); }
        side.Normalize();
        // the horizontal in the board's plane, tilted StandHandleTiltDeg downward
        var plane = Vector3.Cross(normal, side).normalized;
        var tilt = StandHandleTiltDeg * Mathf.Deg2Rad;
        var lashDir = (plane * Mathf.Cos(tilt) - side * Mathf.Sin(tilt)).normalized;
        transform.rotation = Quaternion.FromToRotation(lash.normalized, lashDir) * transform.rotation;
        // centre the span between the grip and the first ring's far side on the board's front
        var radius = Mathf.Max(0.03f, ModSettings.WhipCoilRadius.Value);
        var down = WhipMotion.CoilDown(lashDir, normal, transform.right);
        var ring1 = (transform.position + lashDir * lashLen + down * radius + transform.position) * 0.5f;
        var wanted = center + normal * front - ring1;
        transform.position += wanted;
        ModLog.Verbose("WhipMotion: laid into " + stand.name + " board '" + board.name + "' (" + sz.ToString("F2") + " m, normal " + normal.ToString("F2") + ", " + front.ToString("0.000") + " m in front): handle " + StandHandleTiltDeg + " deg below the board's horizontal, moved " + wanted.magnitude.ToString("0.000") + " m to centre coil + grip on the board");
        return normal;
    }
}
