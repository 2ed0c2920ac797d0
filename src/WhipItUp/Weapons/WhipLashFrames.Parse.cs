/*
 * Parses a line-based text format into a WhipLashFrames table of clips. Each trimmed line is
 * dispatched in turn: a clip header closes the pending clip and opens a new one, a crack line sets
 * the pending clip's crack frame, and any other line is read as one frame row of floats. The flush
 * closure owns the pending clip and its rows; it stores the clip only when the row count equals
 * the declared frame count, then resets both. A later clip with the same name replaces an earlier
 * one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WhipItUp.Weapons
{
    /// <summary>
    /// The parse half of <see cref="WhipLashFrames"/>: turns text into clips.
    /// </summary>
    internal sealed partial class WhipLashFrames
    {
        /// <summary>
        /// Reads the tail's keyed clips - <c>clip</c> declares a name and its frame and node counts, optionally followed by
        /// a <c>crack</c> record, and then one row of <c>3 * nodes</c> numbers per frame; blank lines and <c>#</c> comments
        /// are skipped. A clip whose frame count does not match its rows is dropped with a logged line; a malformed line is
        /// skipped.
        /// </summary>
        internal static WhipLashFrames Parse(string text, Action<string> log)
        {
            // Null or empty text still returns an empty table, not null, so callers can use Count
            // and Get without a null check.
            var f = new WhipLashFrames();
            if (string.IsNullOrEmpty(text))
            {
                log?.Invoke("WhipLashFrames: no text - no keyed lash");
                return f;
            }

            Clip cur = null;
            List<float[]> rows = new List<float[]>();
            var lineNo = 0;
            var skipped = 0;

            var flush = (Action)(() =>
            {
                if (cur == null)
                {
                    return;
                }

                // For example, a header "clip snap 3 2" followed by only two valid rows is
                // dropped, while three rows of six numbers each are stored.
                if (rows.Count != cur.Frames)
                {
                    log?.Invoke($"WhipLashFrames: clip {cur.Name} has {rows.Count} frame line(s), expected {cur.Frames} - dropped");
                }
                else
                {
                    cur.Data = rows.ToArray();
                    f._clips[cur.Name] = cur;
                    log?.Invoke($"WhipLashFrames: clip {cur.Name}: {cur.Frames} frames x {cur.Nodes} nodes, crack frame {cur.Crack}");
                }

                rows = new List<float[]>();
                cur = null;
            });

            foreach (var raw in text.Split('\n'))
            {
                lineNo++;
                // Trim also strips the carriage return of CRLF line endings, so such text parses
                // the same as LF text.
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                if (line.StartsWith("clip ", StringComparison.Ordinal))
                {
                    // The flush runs before the header is validated, so a malformed header still
                    // closes the previous clip and leaves cur null. The rows after it are then
                    // skipped until the next valid header.
                    flush();
                    var tok = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Needs exactly four tokens, at least one frame and at least two nodes, so
                    // "clip snap 0 4" is rejected.
                    if (tok.Length != 4 || !int.TryParse(tok[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int frames) ||
                        !int.TryParse(tok[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int nodes) || frames < 1 || nodes < 2)
                    {
                        skipped++;
                        log?.Invoke($"WhipLashFrames: line {lineNo} is not 'clip <name> <frames> <nodes>': {line}");
                        continue;
                    }

                    cur = new Clip { Name = tok[1], Frames = frames, Nodes = nodes };
                    continue;
                }

                if (line.StartsWith("crack ", StringComparison.Ordinal) && cur != null)
                {
                    string rest = line.Substring(6).Trim();
                    // The crack must name an existing frame from 0 to frames - 1; a second crack
                    // line overwrites the first.
                    if (int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out int at) && at >= 0 && at < cur.Frames)
                    {
                        cur.Crack = at;
                    }
                    else
                    {
                        skipped++;
                        log?.Invoke($"WhipLashFrames: line {lineNo} of {cur.Name} is not 'crack <frame 0..{cur.Frames - 1}>': {line}");
                    }
                    continue;
                }

                // A crack line before any valid clip header also ends up here and is counted as
                // skipped without being logged.
                if (cur == null)
                {
                    skipped++;
                    continue;
                }

                var vals = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Each row holds three numbers per node, so a 4-node clip needs 12 values.
                if (vals.Length != cur.Nodes * 3)
                {
                    skipped++;
                    log?.Invoke($"WhipLashFrames: line {lineNo} of {cur.Name} has {vals.Length} values, expected {cur.Nodes * 3}");
                    continue;
                }

                var row = new float[vals.Length];
                var good = true;
                // The loop stops at the first value that fails to parse, and the partly filled row
                // is discarded below.
                for (var i = 0; i < vals.Length && good; i++)
                {
                    good = float.TryParse(vals[i], NumberStyles.Float, CultureInfo.InvariantCulture, out row[i]);
                }

                if (!good)
                {
                    skipped++;
                    log?.Invoke($"WhipLashFrames: line {lineNo} of {cur.Name} has a value that is not a number");
                    continue;
                }

                rows.Add(row);
            }

            // The last clip has no header after it, so this final flush is what commits it.
            flush();
            log?.Invoke($"WhipLashFrames: {f._clips.Count} clip(s) read, {skipped} line(s) skipped");
            return f;
        }
    }
}
