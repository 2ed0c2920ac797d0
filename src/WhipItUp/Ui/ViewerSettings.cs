using System;
using System.Globalization;

namespace WhipItUp.Ui
{
    /// <summary>
    /// Every tunable camera number of the viewer, with its range and its clamp.
    /// </summary>
    /// <remarks>
    /// ONE place for the numbers, same clamp every reader uses. The defaults:
    /// <c>RotateSpeed</c> 0.4 deg per drag pixel, <c>ZoomStep</c> 1.2 per
    /// wheel notch, pitch clamped to 80, yaw starting at 20 and pitch at 12.
    /// </remarks>
    internal sealed class ViewerSettings
    {
        /// <summary>Slowest mouse rotate the viewer allows, degrees per drag pixel.</summary>
        internal const float RotateSpeedMin = 0.05f;

        /// <summary>Fastest mouse rotate the viewer allows, degrees per drag pixel.</summary>
        internal const float RotateSpeedMax = 2f;

        /// <summary>Default mouse rotate-speed, degrees per drag pixel.</summary>
        internal const float RotateSpeedDefault = 0.4f;

        /// <summary>Least zoom factor per wheel step - <c>Zoom *= ZoomStep</c>.</summary>
        internal const float ZoomStepMin = 1.02f;

        /// <summary>Most zoom factor per wheel step.</summary>
        internal const float ZoomStepMax = 2f;

        /// <summary>Default zoom factor per wheel step.</summary>
        internal const float ZoomStepDefault = 1.2f;

        /// <summary>Smallest allowed maximum zoom-in, a magnification of the settled view.</summary>
        internal const float ZoomMaxMin = 1f;

        /// <summary>Largest allowed maximum zoom-in.</summary>
        internal const float ZoomMaxMax = 20f;

        /// <summary>Default maximum zoom-in.</summary>
        internal const float ZoomMaxDefault = 8f;

        /// <summary>Smallest allowed maximum zoom-out, a magnification of the settled view.</summary>
        internal const float ZoomMinMin = 0.2f;

        /// <summary>Largest allowed maximum zoom-out (1 = the settled default view).</summary>
        internal const float ZoomMinMax = 1f;

        /// <summary>Default minimum zoom.</summary>
        internal const float ZoomMinDefault = 0.5f;

        /// <summary>Narrowest allowed pitch limit, degrees from level.</summary>
        internal const float PitchLimitMin = 0f;

        /// <summary>Widest allowed pitch limit, degrees from level.</summary>
        internal const float PitchLimitMax = 89f;

        /// <summary>Default pitch limit.</summary>
        internal const float PitchLimitDefault = 80f;

        /// <summary>Shortest frame height the viewer is tuned for, pixels.</summary>
        internal const float FrameHeightMin = 200f;

        /// <summary>Tallest frame height the viewer is tuned for, pixels.</summary>
        internal const float FrameHeightMax = 800f;

        /// <summary>Default frame height.</summary>
        internal const float FrameHeightDefault = 420f;

        /// <summary>No breathing room at all between the model and the panel edges.</summary>
        internal const float MarginMin = 0f;

        /// <summary>Most breathing room allowed, half of the frame.</summary>
        internal const float MarginMax = 0.5f;

        /// <summary>Default breathing room.</summary>
        internal const float MarginDefault = 0.08f;

        /// <summary>Starting yaw range - half a turn either way.</summary>
        internal const float StartYawMin = -180f;

        /// <summary>Starting yaw range - half a turn either way.</summary>
        internal const float StartYawMax = 180f;

        /// <summary>Default starting yaw, degrees.</summary>
        internal const float StartYawDefault = 20f;

        /// <summary>Least a starting pitch is allowed, degrees.</summary>
        internal const float StartPitchMin = -89f;

        /// <summary>Starting pitch range, degrees.</summary>
        internal const float StartPitchMax = 89f;

        /// <summary>Default starting pitch.</summary>
        internal const float StartPitchDefault = 12f;

        /// <summary>Slowest middle-mouse pan the viewer allows, view heights per frame height of drag.</summary>
        internal const float PanSpeedMin = 0.2f;

        /// <summary>Fastest middle-mouse pan, view heights per frame height of drag.</summary>
        internal const float PanSpeedMax = 3f;

        /// <summary>
        /// Default pan speed: a drag over the whole frame height moves one view height.
        /// </summary>
        internal const float PanSpeedDefault = 1f;

        /// <summary>Least the pan is allowed to stretch, view heights the model may rest from the look point.</summary>
        internal const float PanLimitMin = 0f;

        /// <summary>Most the pan is allowed to stretch, view heights.</summary>
        internal const float PanLimitMax = 3f;

        /// <summary>Default pan limit, in view heights.</summary>
        internal const float PanLimitDefault = 0.8f;

        /// <summary>Starting mouse rotate-speed, degrees per drag pixel.</summary>
        internal float RotateSpeed = RotateSpeedDefault;

        /// <summary>Mouse zoom factor per wheel step, must be &gt; 1.</summary>
        internal float ZoomStep = ZoomStepDefault;

        /// <summary>Maximum zoom-in as a magnification of the settled view.</summary>
        internal float ZoomMax = ZoomMaxDefault;

        /// <summary>Maximum zoom-out limit, 1 = the settled default, below it farther.</summary>
        internal float ZoomMin = ZoomMinDefault;

        /// <summary>Up/down tilt limit in degrees from level.</summary>
        internal float PitchLimit = PitchLimitDefault;

        /// <summary>Frame height the settled distance and clamps are tuned for, pixels.</summary>
        internal float FrameHeight = FrameHeightDefault;

        /// <summary>Breathing room as a fraction of the frame.</summary>
        internal float Margin = MarginDefault;

        /// <summary>Starting horizontal angle, degrees.</summary>
        internal float StartYaw = StartYawDefault;

        /// <summary>Starting up/down angle, degrees.</summary>
        internal float StartPitch = StartPitchDefault;

        /// <summary>Middle-mouse drag multiplier - 1 = a view height per frame height of drag.</summary>
        internal float PanSpeed = PanSpeedDefault;

        /// <summary>
        /// How far the middle-mouse pan may take the model away from the look point, as a multiple
        /// of the view height - so the model can never be slid out of the stage.
        /// </summary>
        internal float PanLimit = PanLimitDefault;

        /// <summary>Snaps every value into its allowed range, returns how many were clamped.</summary>
        /// <remarks>
        /// A value that is NaN or infinite goes back to its default.
        /// </remarks>
        internal int Clamp(Action<string> log = null)
        {
            int changed = 0;

            RotateSpeed = Fix("RotateSpeed", RotateSpeed, RotateSpeedMin, RotateSpeedMax, RotateSpeedDefault, ref changed, log);
            ZoomStep = Fix("ZoomStep", ZoomStep, ZoomStepMin, ZoomStepMax, ZoomStepDefault, ref changed, log);
            ZoomMax = Fix("ZoomMax", ZoomMax, ZoomMaxMin, ZoomMaxMax, ZoomMaxDefault, ref changed, log);
            ZoomMin = Fix("ZoomMin", ZoomMin, ZoomMinMin, ZoomMinMax, ZoomMinDefault, ref changed, log);
            PitchLimit = Fix("PitchLimit", PitchLimit, PitchLimitMin, PitchLimitMax, PitchLimitDefault, ref changed, log);
            FrameHeight = Fix("FrameHeight", FrameHeight, FrameHeightMin, FrameHeightMax, FrameHeightDefault, ref changed, log);
            Margin = Fix("Margin", Margin, MarginMin, MarginMax, MarginDefault, ref changed, log);
            StartYaw = Fix("StartYaw", StartYaw, StartYawMin, StartYawMax, StartYawDefault, ref changed, log);
            StartPitch = Fix("StartPitch", StartPitch, StartPitchMin, StartPitchMax, StartPitchDefault, ref changed, log);
            PanSpeed = Fix("PanSpeed", PanSpeed, PanSpeedMin, PanSpeedMax, PanSpeedDefault, ref changed, log);
            PanLimit = Fix("PanLimit", PanLimit, PanLimitMin, PanLimitMax, PanLimitDefault, ref changed, log);

            // A starting pitch outside the pitch limit is reported, not hidden.
            if (StartPitch > PitchLimit || StartPitch < -PitchLimit)
            {
                float was = StartPitch;
                StartPitch = Math.Max(-PitchLimit, Math.Min(PitchLimit, StartPitch));
                changed++;
                if (log != null)
                {
                    log(
                        "ViewerSettings: StartPitch "
                        + F(was)
                        + " is outside PitchLimit "
                        + F(PitchLimit)
                        + ", using "
                        + F(StartPitch));
                }
            }

            if (log != null)
            {
                log("ViewerSettings: " + this + " (" + changed + " value(s) put into range)");
            }

            return changed;
        }

        private static float Fix(string name, float v, float min, float max, float def, ref int changed, Action<string> log)
        {
            float clamped = float.IsNaN(v) || float.IsInfinity(v) ? def : Math.Max(min, Math.Min(max, v));
            if (clamped != v)
            {
                changed++;
                if (log != null)
                {
                    log("ViewerSettings: " + name + " " + F(v) + " is outside " + F(min) + ".." + F(max) + ", using " + F(clamped));
                }
            }

            return clamped;
        }

        private static string F(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return "rotate " + F(RotateSpeed) + " deg/px, zoom step x" + F(ZoomStep)
                + ", zoom " + F(ZoomMin) + ".." + F(ZoomMax) + ", pitch limit " + F(PitchLimit) + " deg"
                + ", frame " + F(FrameHeight) + " px, margin " + F(Margin)
                + ", start yaw " + F(StartYaw) + " / pitch " + F(StartPitch) + " deg"
                + ", pan speed x" + F(PanSpeed) + ", pan limit " + F(PanLimit) + " view heights";
        }
    }
}
