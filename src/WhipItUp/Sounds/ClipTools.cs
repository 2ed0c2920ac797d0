/*
 * Reads a clip's samples into an interleaved float array, then does one of three things: finds
 * where its impact begins, builds a trimmed and normalized copy, or builds an amplified copy that
 * is soft-limited. Read and Make wrap the cached float[] GetData/SetData overloads and are shared
 * by all three public methods. Each public method catches its own failures, logs a warning and
 * falls back to a neutral result: zero seconds, or the unchanged source clip. New samples always
 * go into a freshly created clip, so the source clip's data is only ever read.
 */
using System;
using System.Reflection;
using FensaroCore.Common;
using UnityEngine;
using WhipItUp.Core;

namespace WhipItUp.Sounds
{
    /// <summary>
    /// AudioClip work for the plugin's sounds: where the sound starts, and how loud it is.
    /// </summary>
    internal static class ClipTools
    {
        // Per-sample access through the float[] Get/SetData overloads, resolved once.
        private static readonly MethodInfo GetDataArray =
            typeof(AudioClip).GetMethod("GetData", new Type[] { typeof(float[]), typeof(int) });
        /// <summary>
        /// Either field is null when the running Unity build lacks that overload; CallData checks
        /// for this before invoking.
        /// </summary>
        private static readonly MethodInfo SetDataArray =
            typeof(AudioClip).GetMethod("SetData", new Type[] { typeof(float[]), typeof(int) });

        private const float OnsetFraction = 0.1f;   // "impact" = first sample >= 10 % of the peak
        /// <summary>
        /// Lead-in kept before the impact; at 48000 Hz this is 240 frames.
        /// </summary>
        private const float KeepBeforeSeconds = 0.005f;
        private const float FadeInSeconds = 0.003f; // anti-click ramp at the new start, on the kept clip only
        private const float LimiterKnee = 0.7f;     // the soft limiter starts above this level

        // ------------------------------------------------------------------ shared primitives

        /// <summary>
        /// Invokes a resolved AudioClip float[] Get/SetData overload - a missing overload
        /// is reported instead of called.
        /// </summary>
        private static bool CallData(MethodInfo method, AudioClip clip, float[] data)
        {
            // A null method means the overload was not found when the class loaded, so nothing is
            // invoked and false is returned; Read then treats the clip as unreadable.
            if (method == null)
            {
                ModLog.Warn("ClipTools: AudioClip float[] Get/SetData not found in this Unity version"
                            + " (method found " + (method != null) + ")");
                return method != null;
            }
            // Invoke wraps any exception thrown inside GetData or SetData in a
            // TargetInvocationException, which the public methods catch separately; the unboxed
            // bool is Unity's own success flag.
            var result = (bool)method.Invoke(clip, new object[] { data, 0 });
            ModLog.Verbose("ClipTools.CallData: " + method.Name + " on " + clip.name + " with "
                           + data.Length + " samples returned " + result);
            return result;
        }

        /// <summary>
        /// Returns true with data holding every interleaved sample. Otherwise it returns false and
        /// data stays null, when the clip is null or empty or its samples cannot be fetched.
        /// </summary>
        private static bool Read(AudioClip clip, out float[] data, string label)
        {
            data = null;
            if (clip == null)
            {
                ModLog.Warn("ClipTools: " + label + ": no clip");
                return false;
            }
            // Asks Unity to load the clip's audio data before GetData reads from it.
            clip.LoadAudioData();
            // One value per channel per frame: a stereo clip of 1000 samples gives 2000 values,
            // ordered L0, R0, L1, R1 and so on.
            data = new float[clip.samples * clip.channels];
            // Short-circuiting skips GetData for an empty clip, and the zero-length array is then
            // discarded.
            if (clip.samples == 0 || !CallData(GetDataArray, clip, data))
            {
                ModLog.Warn("ClipTools: " + label + ": the samples of '" + clip.name
                            + "' cannot be read (is it 'Decompress On Load' in Unity?) - used unchanged");
                data = null;
            }
            var read = data != null;
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClipTools.Read:45", 2d,
                    string.Format("ClipTools.Read: returns {0} (line 45)", read));
            }
            return read;
        }

        /// <summary>
        /// Builds a non-streamed clip from interleaved samples. The count passed to Create is per
        /// channel, so 2000 stereo values make a 1000-sample clip.
        /// </summary>
        private static AudioClip Make(string name, float[] data, int channels, int frequency)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClipTools.Make", 2d,
                    string.Format("ClipTools.Make(name={0}, data={1}, channels={2}, frequency={3})",
                        name, data, channels, frequency));
            }
            var clip = AudioClip.Create(name, data.Length / channels, channels, frequency, false);
            CallData(SetDataArray, clip, data);
            // Stops Resources.UnloadUnusedAssets from freeing the generated clip.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClipTools.Make:54", 2d,
                    string.Format("ClipTools.Make: returns {0} (line 54)", clip));
            }
            return clip;
        }

        /// <summary>
        /// Seconds from the start of the clip to its impact: the first sample whose
        /// level reaches 10 % of the clip's peak, minus a few milliseconds so the
        /// attack is not clipped.
        /// </summary>
        public static float OnsetSeconds(AudioClip clip, string label)
        {
            try
            {
                if (!Read(clip, out var data, label))
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ClipTools.OnsetSeconds:63", 2d,
                            string.Format("ClipTools.OnsetSeconds: returns 0f (line 63) - inputs (clip={0}, label={1})",
                                clip, label));
                    }
                    return 0f;
                }
                // The first pass finds the absolute peak over all channels, which the threshold in
                // the second pass needs.
                var peak = 0f;
                for (var i = 0; i < data.Length; i++)
                {
                    peak = Mathf.Max(peak, Mathf.Abs(data[i]));
                }
                var frame = 0;
                for (var i = 0; i < data.Length; i++)
                {
                    // The threshold is relative to the peak, so a quiet clip and a loud clip of
                    // the same shape give the same onset. In a silent clip the peak is 0, so the
                    // first sample passes and the onset is frame 0.
                    if (Mathf.Abs(data[i]) >= OnsetFraction * peak)
                    {
                        // Converts an interleaved index to a frame: index 9601 of a stereo clip is
                        // frame 4800, whichever channel crossed first.
                        frame = i / clip.channels;
                        break;
                    }
                }
                // Frame 4800 at 48000 Hz gives 0.1 - 0.005 = 0.095 s, and an onset within the
                // first 5 ms clamps to 0.
                var start = Mathf.Max(0f, frame / (float) clip.frequency - KeepBeforeSeconds);
                ModLog.Verbose("ClipTools: " + label + ": impact of '" + clip.name + "' at "
                               + start.ToString("0.000") + " s (peak " + peak.ToString("0.000") + ")");
                return start;
            }
            catch (TargetInvocationException tie)
            {
                // Reached when the reflected Get/SetData call itself throws; the inner exception
                // carries Unity's message.
                ModLog.Warn("ClipTools: " + label + ": Get/SetData failed ("
                            + (tie.InnerException ?? tie).Message + ") - plays from 0");
                return 0f;
            }
            catch (Exception e)
            {
                ModLog.Warn("ClipTools: " + label + ": onset search failed (" + e.Message + ") - plays from 0");
                return 0f;
            }
        }

        /// <summary>
        /// Returns a copy of the clip cut a few milliseconds before its impact, with a
        /// short fade-in so the new start does not click, normalized up towards full scale.
        /// </summary>
        public static AudioClip TrimLeadIn(AudioClip source, string label)
        {
            try
            {
                if (!Read(source, out var data, label))
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ClipTools.TrimLeadIn:81", 2d,
                            string.Format("ClipTools.TrimLeadIn: returns {0} (line 81)", source));
                    }
                    return source;
                }
                var channels = source.channels;
                var peak = 0f;
                for (var i = 0; i < data.Length; i++)
                {
                    peak = Mathf.Max(peak, Mathf.Abs(data[i]));
                }
                // A near-silent clip is returned as is. Dividing 0.98 by a peak this small would
                // give a gain above 9800.
                if (peak < 0.0001f)
                {
                    ModLog.Warn("ClipTools: " + label + ": '" + source.name + "' is silent - used unchanged");
                    return source;
                }
                var onset = 0;
                for (var i = 0; i < data.Length; i++)
                {
                    if (Mathf.Abs(data[i]) >= OnsetFraction * peak)
                    {
                        onset = i / channels;
                        break;
                    }
                }
                // Uses the same onset rule as OnsetSeconds, but counted in frames. At 48000 Hz an
                // onset at frame 4800 cuts 4560 frames, which is logged as 95 ms removed.
                var cut = Mathf.Max(0, onset - (int) (source.frequency * KeepBeforeSeconds));
                // At 48000 Hz the fade covers 144 frames. At very low sample rates it is still at
                // least one frame, so the ramp never divides by zero.
                var fadeFrames = Mathf.Max(1, (int) (source.frequency * FadeInSeconds));
                // Lifts the peak to 0.98 but never lowers it: a peak of 0.49 gives x2, and a peak
                // of 1.2 stays at x1.
                var gain = Mathf.Max(1f, 0.98f / peak);
                // data.Length / channels is the clip's frame count, so this is the number of
                // frames left after the cut.
                var frames = data.Length / channels - cut;
                var shifted = new float[frames * channels];
                for (var f = 0; f < frames; f++)
                {
                    // Linear ramp from 0 at the first kept frame up to 1 at fadeFrames, with the
                    // same factor for every channel of a frame.
                    var ramp = f < fadeFrames ? f / (float) fadeFrames : 1f;
                    for (var c = 0; c < channels; c++)
                    {
                        // When gain is above 1 the peak lands at 0.98. The clamp matters when gain
                        // is 1 and source samples exceed ±1.
                        shifted[f * channels + c] = Mathf.Clamp(data[(cut + f) * channels + c] * gain * ramp, -1f, 1f);
                    }
                }
                // The copy keeps the source's channel count and sample rate.
                var clip = Make(source.name + "_trimmed", shifted, channels, source.frequency);
                ModLog.Verbose("ClipTools: " + label + ": '" + source.name + "' peak " + peak.ToString("0.000")
                               + ", x" + gain.ToString("0.00") + ", " + (cut * 1000f / source.frequency).ToString("0")
                               + " ms lead-in removed (" + source.length.ToString("0.000") + " s -> "
                               + clip.length.ToString("0.000") + " s)");
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ClipTools.TrimLeadIn:101", 2d,
                        string.Format("ClipTools.TrimLeadIn: returns {0} (line 101)", clip));
                }
                return clip;
            }
            catch (TargetInvocationException tie)
            {
                ModLog.Warn("ClipTools: " + label + ": Get/SetData failed ("
                            + (tie.InnerException ?? tie).Message + ") - used unchanged");
                return source;
            }
            catch (UnityEngine.UnityException ue)
            {
                // Covers Unity errors raised outside the reflected call, such as those from
                // AudioClip.Create in Make.
                ModLog.Warn("ClipTools: " + label + ": Unity refused the clip data (" + ue.Message
                            + ") - used unchanged");
                return source;
            }
            catch (Exception e)
            {
                ModLog.Warn("ClipTools: " + label + ": trim failed (" + e.Message + ") - used unchanged");
                return source;
            }
        }

        /// <summary>
        /// Returns a copy of the clip amplified by the given gain, with a soft limiter
        /// above the knee so loud samples do not clip.
        /// </summary>
        public static AudioClip Boost(AudioClip source, float gain, string label)
        {
            // A null source, or a gain within 0.001 of 1, is returned without reading any samples.
            if (source == null || Mathf.Abs(gain - 1f) < 0.001f)
            {
                ModLog.Verbose("ClipTools: " + label + ": gain x" + gain.ToString("0.##") + " - nothing to do");
                return source;
            }
            try
            {
                if (!Read(source, out var data, label))
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ClipTools.Boost:114", 2d,
                            string.Format("ClipTools.Boost: returns {0} (line 114)", source));
                    }
                    return source;
                }
                // Single pass: each sample is scaled by its magnitude and gets its sign back
                // afterwards, so the limiter acts the same on both halves of the wave.
                var peak = 0f;
                var limited = 0;
                var after = 0f;
                for (var i = 0; i < data.Length; i++)
                {
                    var magnitude = Mathf.Abs(data[i]);
                    peak = Mathf.Max(peak, magnitude);
                    var amplified = magnitude * gain;
                    // Above the knee, tanh squeezes the excess so the output approaches 0.7 + 0.3
                    // = 1.0 but never reaches it. For example, magnitude 0.5 at x2 gives 1.0, and
                    // since tanh(1) is about 0.762 the output is about 0.929.
                    if (amplified > LimiterKnee)
                    {
                        limited++;
                        const float range = 0.3f;
                        amplified = LimiterKnee + range * (float) Math.Tanh((amplified - LimiterKnee) / range);
                    }
                    // after tracks the largest output magnitude, which is logged next to the input
                    // peak.
                    after = Mathf.Max(after, amplified);
                    // Writes back into the buffer from Read, which is a separate array, so the
                    // source clip keeps its samples.
                    data[i] = data[i] < 0f ? -amplified : amplified;
                }
                var clip = Make(source.name + "_gain", data, source.channels, source.frequency);
                ModLog.Verbose("ClipTools: " + label + ": x" + gain.ToString("0.##") + " on '" + source.name
                               + "', peak " + peak.ToString("0.000") + " -> " + after.ToString("0.000")
                               + (limited > 0 ? ", soft limiter on " + limited + " of " + data.Length + " samples" : ", no limiting"));
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ClipTools.Boost:134", 2d,
                        string.Format("ClipTools.Boost: returns {0} (line 134)", clip));
                }
                return clip;
            }
            catch (TargetInvocationException tie)
            {
                ModLog.Warn("ClipTools: " + label + ": Get/SetData failed ("
                            + (tie.InnerException ?? tie).Message + ") - used unchanged");
                return source;
            }
            catch (UnityEngine.UnityException ue)
            {
                ModLog.Warn("ClipTools: " + label + ": Unity refused the clip data (" + ue.Message
                            + ") - used unchanged");
                return source;
            }
            catch (Exception e)
            {
                ModLog.Warn("ClipTools: " + label + ": gain failed (" + e.Message + ") - used unchanged");
                return source;
            }
        }
    }
}
