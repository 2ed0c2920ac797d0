// The viewer's angle, pan and zoom rules, shared by the orbit and the rig.
using System;
using UnityEngine;

namespace WhipItUp.Ui
{
    internal static class ViewerMath
    {
        /// <summary>Yaw into (-180, 180], so 200 reads -160.</summary>
        internal static float WrapYaw(float yaw)
        {
            if (float.IsNaN(yaw) || float.IsInfinity(yaw)) return 0f;
            float y = yaw % 360f;
            if (y > 180f) y -= 360f;
            if (y <= -180f) y += 360f;
            return y;
        }

        /// <summary>Pitch held within plus or minus the limit.</summary>
        internal static float ClampPitch(float pitch, float limit)
        {
            float l = Math.Abs(limit);
            return float.IsNaN(pitch) ? 0f : Mathf.Clamp(pitch, -l, l);
        }

        /// <summary>The camera's right (w) and up (y) axes in world space for the orbit angles.</summary>
        internal static void CameraAxes(float yaw, float pitch, out float wx, out float wy, out float wz, out float yx, out float yy, out float yz)
        {
            Quaternion q = Quaternion.Euler(pitch, yaw, 0f);
            Vector3 right = q * Vector3.right, up = q * Vector3.up;
            wx = right.x; wy = right.y; wz = right.z;
            yx = up.x; yy = up.y; yz = up.z;
        }

        /// <summary>Shortens the vector to the limit. True when it was longer.</summary>
        internal static bool ClampLength(ref float x, ref float y, ref float z, float limit)
        {
            float l = Math.Max(0f, limit);
            float len = (float)Math.Sqrt(x * x + y * y + z * z);
            if (len <= l) return false;
            float k = len > 0f ? l / len : 0f;
            x *= k; y *= k; z *= k;
            return true;
        }

        /// <summary>The zoom after some notches of the step factor, held within min..max.</summary>
        internal static float StepZoom(float zoom, float steps, float step, float min, float max)
        {
            float z = zoom * (float)Math.Pow(Math.Max(1.0001f, step), steps);
            return Mathf.Clamp(z, Math.Min(min, max), Math.Max(min, max));
        }
    }
}
