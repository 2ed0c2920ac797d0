/*
 * Turns a line-based text into named clips of per-frame node positions, and reads a node's
 * position from a clip by blending linearly between two neighbouring frames. Parse walks the lines
 * in order. A clip header opens a clip, an optional crack line sets its crack frame, and each
 * following row of numbers becomes one frame. A local seal step stores the open clip only when its
 * row count matches the header, then resets the shared state. Get looks clips up by exact name,
 * and Sample calls Get and then indexes the stored rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using WhipItUp.Core;

namespace WhipItUp.Weapons
{
    // One weapon's keyed lash. A clip is F frames of [x y z] over N nodes, with an
    // optional crack frame. Sample reads a clip at a point in time.
    internal sealed class WhipLashFrames
    {
        internal sealed class Clip
        {
            internal string Name;
            internal int Frames;
            internal int Nodes;
            /// <summary>
            /// A value of -1 means the clip has no crack frame; Parse only sets values in
            /// 0..Frames-1.
            /// </summary>
            internal int Crack = -1;
            /// <summary>
            /// One row per frame, each holding Nodes*3 floats as x, y, z for node 0, then node 1,
            /// and so on; it is assigned only when the clip is sealed.
            /// </summary>
            internal float[][] Data;

            internal float CrackTime
            {
                // Maps the crack frame to a 0..1 clip time, for example Crack 3 of 7 frames gives
                // 3/6 = 0.5; a one-frame clip gives -1 because there is no span to divide.
                get { return (Crack < 0 || Frames <= 1) ? -1f : (float)Crack / (Frames - 1); }
            }
        }

        internal static WhipLashFrames Parse(string text, Action<string> log)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose(string.Format("Clip.Parse(text={0}, log={1})", text, log));
            var f = new WhipLashFrames();
            if (string.IsNullOrEmpty(text))
            {
                if (log != null) log("WhipLashFrames: no text - no keyed lash");
                if (RuleLog.IsOn()) RuleLog.Verbose(string.Format("Clip.Parse: returns {0} (line 38)", f));
                return f;
            }
            Clip cur = null;
            var rows = new List<float[]>();
            int line = 0, dropped = 0;
            // Closes the open clip, sharing cur and rows with the loop. A clip whose row count
            // differs from its header is discarded whole. A repeated name overwrites the earlier
            // clip through the indexer.
            Action seal = () =>
            {
                if (cur == null)
                {
                    if (RuleLog.IsOn()) RuleLog.Verbose(string.Format("Clip.Parse: returns (line 44) - inputs (text={0}, log={1})", text, log));
                    return;
                }
                if (rows.Count != cur.Frames)
                {
                    if (log != null) log("WhipLashFrames: clip " + cur.Name + " has " + rows.Count
                        + " frame line(s), expected " + cur.Frames + " - dropped");
                }
                else
                {
                    cur.Data = rows.ToArray();
                    f._clips[cur.Name] = cur;
                    if (log != null) log("WhipLashFrames: clip " + cur.Name + ": " + cur.Frames + " frames x "
                        + cur.Nodes + " nodes, crack frame " + cur.Crack);
                }
                // Rows are reset on both branches, so frames of a dropped clip never leak into the
                // next one.
                rows = new List<float[]>();
                cur = null;
            };
            // Trim on each line also strips a trailing '\r', so CRLF text parses the same way;
            // blank lines and lines starting with '#' are ignored without being counted.
            foreach (string raw in text.Split('\n'))
            {
                line++;
                string ln = raw.Trim();
                bool hasContent = (ln.Length != 0 && ln[0] != '#');
                if (hasContent)
                {
                    if (ln.StartsWith("clip ", StringComparison.Ordinal))
                    {
                        // Any header, even a malformed one, closes the previous clip first. After
                        // a bad header cur stays null, so later rows are dropped until the next
                        // valid header.
                        seal();
                        var k = ln.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        int fr = 0, nd = 0;
                        bool isClip = k.Length == 4 &&
                            int.TryParse(k[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out fr) &&
                            int.TryParse(k[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out nd);
                        // A header needs exactly four tokens, at least one frame and at least two
                        // nodes.
                        if (!isClip || fr < 1 || nd < 2)
                        {
                            dropped++;
                            if (log != null) log("WhipLashFrames: line " + line + " is not 'clip <name> <frames> <nodes>': " + ln);
                        }
                        else
                        {
                            cur = new Clip { Name = k[1], Frames = fr, Nodes = nd };
                        }
                    }
                    else if (ln.StartsWith("crack ", StringComparison.Ordinal) && cur != null)
                    {
                        int cr = 0;
                        if (int.TryParse(ln.Substring(6).Trim(), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out cr) && cr >= 0 && cr < cur.Frames)
                        {
                            cur.Crack = cr;
                        }
                        else
                        {
                            dropped++;
                            if (log != null) log("WhipLashFrames: line " + line + " of " + cur.Name
                                + " is not 'crack <frame 0.." + (cur.Frames - 1) + ">': " + ln);
                        }
                    }
                    else if (cur == null)
                    {
                        // Data before the first valid header is counted as skipped but not logged.
                        dropped++;
                    }
                    else
                    {
                        var k = ln.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // A frame row must hold exactly three numbers per node, for example 12
                        // values for 4 nodes.
                        bool isFrame = k.Length == cur.Nodes * 3;
                        if (!isFrame)
                        {
                            dropped++;
                            if (log != null) log("WhipLashFrames: line " + line + " of " + cur.Name
                                + " has " + k.Length + " values, expected " + (cur.Nodes * 3));
                        }
                        else
                        {
                            var vals = new float[k.Length];
                            bool good = true;
                            // Parsing stops at the first value that is not a number, and the whole
                            // row is rejected.
                            for (int i = 0; i < k.Length && good; i++)
                            {
                                good = float.TryParse(k[i], NumberStyles.Float, CultureInfo.InvariantCulture, out vals[i]);
                            }
                            if (!good)
                            {
                                dropped++;
                                if (log != null) log("WhipLashFrames: line " + line + " of " + cur.Name + " has a value that is not a number");
                            }
                            else
                            {
                                rows.Add(vals);
                            }
                        }
                    }
                }
            }
            // Seals the last clip, because no following header closes it.
            seal();
            if (log != null) log("WhipLashFrames: " + f._clips.Count + " clip(s) read, " + dropped + " line(s) skipped");
            if (RuleLog.IsOn()) RuleLog.Verbose(string.Format("Clip.Parse: returns {0} (line 83)", f));
            return f;
        }

        internal int Count { get { return _clips.Count; } }
        internal IEnumerable<string> Names { get { return _clips.Keys; } }

        internal Clip Get(string name)
        {
            if (RuleLog.IsOn()) RuleLog.Every("Clip.Get", 2d, "Clip.Get(name=" + name + ")");
            Clip c;
            // A null name returns null rather than reaching the dictionary.
            Clip result = (name != null && _clips.TryGetValue(name, out c)) ? c : null;
            if (RuleLog.IsOn()) RuleLog.Every("Clip.Get:90", 2d, string.Format("Clip.Get: returns {0} (line 90)", result));
            return result;
        }

        internal bool Sample(string clip, float t, int node, out float x, out float y, out float z)
        {
            if (RuleLog.IsOn()) RuleLog.Every("Clip.Sample", 2d, string.Format("Clip.Sample(clip={0}, t={1}, node={2})", clip, t, node));
            x = y = z = 0f;
            Clip c = Get(clip);
            if (c == null || node < 0 || node >= c.Nodes)
            {
                if (RuleLog.IsOn()) RuleLog.Every("Clip.Sample:99", 2d, string.Format("Clip.Sample: returns false (line 99) - inputs (clip={0}, t={1}, node={2})", clip, t, node));
                return false;
            }
            // NaN would break the clamp and the Floor cast, so it is treated as the clip's start.
            if (float.IsNaN(t)) t = 0f;
            // Clamps t to 0..1 and scales it to a fractional frame index, for example t 0.6 with 5
            // frames gives 2.4, so a is 2, b is 3 and blend is 0.4.
            float fr = Math.Max(0f, Math.Min(1f, t)) * (c.Frames - 1);
            // At t 1, a is the last frame and b is capped to that same frame, so blend is 0 and no
            // row past the end is read; a one-frame clip always reads row 0.
            int a = (int)Math.Floor(fr), b = Math.Min(c.Frames - 1, a + 1);
            float blend = fr - a;
            float[] fa = c.Data[a], fb = c.Data[b];
            int j = node * 3;
            x = fa[j] + (fb[j] - fa[j]) * blend;
            y = fa[j + 1] + (fb[j + 1] - fa[j + 1]) * blend;
            z = fa[j + 2] + (fb[j + 2] - fa[j + 2]) * blend;
            if (RuleLog.IsOn()) RuleLog.Every("Clip.Sample:111", 2d, string.Format("Clip.Sample: returns true (line 111) - inputs (clip={0}, t={1}, node={2})", clip, t, node));
            return true;
        }
        /// <summary>
        /// Names are compared ordinally, so lookups are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, Clip> _clips = new Dictionary<string, Clip>(StringComparer.Ordinal);
    }
}
