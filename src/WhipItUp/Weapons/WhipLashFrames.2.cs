using System;
using System.Collections.Generic;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// A precomputed per-frame lash table for the whip's clips: one row per frame, a bone-local <c>x,y,z</c> per node,
    /// sampled by time fraction with linear interpolation between frames.
    /// </summary>
    internal sealed partial class WhipLashFrames
    {
        private readonly Dictionary<string, Clip> _clips = new Dictionary<string, Clip>(StringComparer.Ordinal);

        /// <summary>The loaded clip names.</summary>
        internal System.Collections.Generic.IEnumerable<string> Names => _clips.Keys;

        internal int Count => _clips.Count;

        /// <summary>The clip's rows, or null for an unknown name.</summary>
        internal Clip Get(string name) => (name != null && _clips.TryGetValue(name, out Clip c)) ? c : null;

        /// <summary>
        /// The bone-local position of <paramref name="node"/> at time fraction <paramref name="t"/> (0-1), linearly
        /// interpolated between the two bracketing frames. False for an unknown clip or an out-of-range node.
        /// </summary>
        internal bool Sample(string clip, float t, int node, out float x, out float y, out float z)
        {
            x = y = z = 0f;
            Clip c = Get(clip);
            if (c == null || node < 0 || node >= c.Nodes)
            {
                return false;
            }

            if (float.IsNaN(t))
            {
                t = 0f;
            }

            float span = c.Frames - 1;
            float at = Math.Max(0f, Math.Min(1f, t)) * span;
            var f0 = (int)Math.Floor(at);
            var f1 = Math.Min(c.Frames - 1, f0 + 1);
            float rem = at - f0;
            float[] a = c.Data[f0];
            float[] b = c.Data[f1];
            var o = node * 3;
            x = a[o] + ((b[o] - a[o]) * rem);
            y = a[o + 1] + ((b[o + 1] - a[o + 1]) * rem);
            z = a[o + 2] + ((b[o + 2] - a[o + 2]) * rem);
            return true;
        }

        /// <summary>One keyed clip: its frame rows and the frame at which the lash cracks (-1 when none).</summary>
        internal sealed class Clip
        {
            internal string Name;
            internal int Frames;
            internal int Nodes;
            internal float[][] Data;
            internal int Crack = -1;

            /// <summary>The crack frame as a time fraction, or -1 when there is none.</summary>
            internal float CrackTime
            {
                get
                {
                    if (Crack < 0 || Frames <= 1)
                    {
                        return -1f;
                    }

                    return (float)Crack / (Frames - 1);
                }
            }
        }
    }
}
