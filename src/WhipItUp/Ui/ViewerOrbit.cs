using System;
using System.Globalization;

namespace WhipItUp.Ui
{
    /// <summary>
    /// The viewer camera, kept as numbers: spinning it, zooming it, panning it and putting it back.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is the Armory viewer's camera keeping (<c>Viewer.Yaw</c>, <c>Viewer.Pitch</c>,
    /// <c>Viewer.Zoom</c>, <c>Viewer.PanX</c>, <c>Viewer.PanY</c>, <c>Viewer.PanZ</c> and
    /// <c>Viewer.ApplyTransform</c>) served instead of embedded: the
    /// arithmetic here is pure maths and is unit-tested without Unity.
    /// </para>
    /// <para>
    /// The names keep the Armory words: <c>Zoom</c> is a magnification that divides the camera
    /// DISTANCE, so above <c>1</c> the camera is CLOSER. <see cref="ViewerSettings.ZoomMin"/> and
    /// <see cref="ViewerSettings.ZoomMax"/> bound it, so the high end of the used range is the
    /// tight view. <c>PanX</c>, <c>PanY</c> and <c>PanZ</c> are the pan offsets in view heights
    /// (see <see cref="Pan"/>).
    /// </para>
    /// </remarks>
    internal sealed class ViewerOrbit
    {
        private readonly ViewerSettings _settings;
        private const float Tiny = 1e-06f;
        private readonly Action<string> _log;

        /// <summary>The settled values. Yaw in degrees, full turn.</summary>
        internal float Yaw { get; private set; }

        internal float Pitch { get; private set; }

        internal float Zoom { get; private set; }

        /// <summary>The pan offsets, in view heights.</summary>
        internal float PanX { get; private set; }

        internal float PanY { get; private set; }

        internal float PanZ { get; private set; }

        internal ViewerOrbit(ViewerSettings settings, Action<string> log = null)
        {
            _settings = settings ?? new ViewerSettings();
            _log = log;
            Reset();
        }

        /// <summary>Back to the settled view. Returns true when something was actually moved.</summary>
        internal bool Reset()
        {
            float yaw = ViewerMath.WrapYaw(_settings.StartYaw);
            float pitch = ViewerMath.ClampPitch(_settings.StartPitch, _settings.PitchLimit);
            bool panned = PanX != 0f || PanY != 0f || PanZ != 0f;
            bool changed = yaw != Yaw || pitch != Pitch || Zoom != 1f || panned;

            Yaw = yaw;
            Pitch = pitch;
            Zoom = 1f;
            PanX = 0f;
            PanY = 0f;
            PanZ = 0f;
            Log("ViewerOrbit: reset to " + this + (changed ? "" : " (already there)"));
            return changed;
        }

        /// <summary>
        /// Slides the camera sideways by a screen-space drag. Returns true when the pan changed.
        /// </summary>
        /// <remarks>
        /// Nothing is rotated: the drag moves the look point along the camera's axes
        /// (<see cref="ViewerMath.CameraAxes"/>), scaled by the frame height and the zoom,
        /// clipped to <see cref="ViewerSettings.PanLimit"/> so the weapon cannot be thrown away, and
        /// reset by <see cref="Reset"/>.
        /// </remarks>
        internal bool Pan(float dx, float dy, float frameHeightPx)
        {
            if (float.IsNaN(dx) || float.IsNaN(dy))
            {
                Log("ViewerOrbit: pan with NaN ignored");
                return false;
            }

            if (!(frameHeightPx >= 1f) || float.IsInfinity(frameHeightPx))
            {
                Log(
                    "ViewerOrbit: pan ignored, frame height "
                    + F(frameHeightPx)
                    + " px is not usable");
                return false;
            }

            float scale = _settings.PanSpeed / (frameHeightPx * Math.Max(0.01f, Zoom));
            float wx, wy, wz, yx, yy, yz;
            ViewerMath.CameraAxes(Yaw, Pitch, out wx, out wy, out wz, out yx, out yy, out yz);
            float x = PanX + (-wx * dx + yx * dy) * scale;
            float y = PanY + (-wy * dx + yy * dy) * scale;
            float z = PanZ + (-wz * dx + yz * dy) * scale;
            bool clipped = ViewerMath.ClampLength(ref x, ref y, ref z, _settings.PanLimit);

            // Was it a real change: the clipped pan held where it was is still a no-op.
            bool changed = Math.Abs(x - PanX) > Tiny || Math.Abs(y - PanY) > Tiny
                || Math.Abs(z - PanZ) > Tiny;
            if (changed)
            {
                PanX = x;
                PanY = y;
                PanZ = z;
                return changed;
            }

            if (clipped)
            {
                Log(
                    "ViewerOrbit: pan at the limit ("
                    + F(_settings.PanLimit)
                    + " view heights), view "
                    + this);
            }

            return changed;
        }

        /// <summary>
        /// Spins the camera by a screen-space drag. Returns true when the view changed.
        /// </summary>
        /// <remarks>Yaw wraps over the turn, pitch stops at the limit - no gimbal jump.</remarks>
        internal bool Drag(float dx, float dy)
        {
            if (float.IsNaN(dx) || float.IsNaN(dy))
            {
                Log("ViewerOrbit: drag with NaN ignored");
                return false;
            }

            float yaw = ViewerMath.WrapYaw(Yaw - dx * _settings.RotateSpeed);
            float pitch = ViewerMath.ClampPitch(Pitch + dy * _settings.RotateSpeed, _settings.PitchLimit);
            bool changed = yaw != Yaw || pitch != Pitch;

            Yaw = yaw;
            Pitch = pitch;
            return changed;
        }

        /// <summary>
        /// One zoom notch per step; + steps IN, - steps OUT. Returns true when the zoom changed.
        /// </summary>
        internal bool StepZoom(float steps)
        {
            float zoom = ViewerMath.StepZoom(Zoom, steps, _settings.ZoomStep, _settings.ZoomMin, _settings.ZoomMax);
            bool changed = zoom != Zoom;

            Log(
                "ViewerOrbit: zoom "
                + F(Zoom)
                + " -> "
                + F(zoom)
                + " ("
                + F(steps)
                + " step(s), range "
                + F(_settings.ZoomMin)
                + ".."
                + F(_settings.ZoomMax)
                + ")"
                + (changed ? "" : " - at the limit"));
            Zoom = zoom;
            return changed;
        }

        /// <summary>
        /// A raw mouse-wheel delta: positive per click DOWN, negative per click UP.
        /// Returns true when the zoom changed.
        /// </summary>
        /// <remarks>
        /// The zoom-IN step is taken when the delta is negative (a scroll UP). Zero or a NaN is
        /// no input and changes nothing.
        /// </remarks>
        internal bool Wheel(float deltaY)
        {
            // Zero (or nothing) is no input - no log line, the caller fires this once per event.
            if (deltaY == 0f || float.IsNaN(deltaY))
            {
                return false;
            }

            return StepZoom(deltaY > 0f ? -1f : 1f);
        }

        // --- small helpers ---

        /// <summary>Two decimals is enough for degrees and multipliers, and reads the same everywhere.</summary>
        private static string F(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return "yaw " + F(Yaw) + " deg, pitch " + F(Pitch) + " deg, zoom x" + F(Zoom)
                + ", pan (" + F(PanX) + ", " + F(PanY) + ", " + F(PanZ) + ") view heights";
        }

        private void Log(string s)
        {
            if (_log != null)
            {
                _log(s);
            }
        }
    }
}
