using Fensaro.Common;
using System;
using System.Reflection;
using UnityEngine;

namespace WhipItUp.Sounds
{
    /// <summary>
    /// Reads a whole AudioClip into memory and writes new clips back, through
    /// the float[] GetData/SetData methods found by reflection; every method
    /// keeps the original clip if the samples cannot be read.
    /// </summary>
    internal static class ClipTools
    {
        /// <summary>Sample amplitude that counts as the start of the sound, as a fraction of the peak.</summary>
        private const float OnsetFraction = 0.10f;

        /// <summary>How long before the onset to keep, so the start of the sound is not clipped.</summary>
        private const float KeepBeforeSeconds = 0.005f;

        /// <summary>Fade-in added after trimming, instead of the click of a cut at a high-amplitude sample (3 ms).</summary>
        private const float FadeInSeconds = 0.003f;

        /// <summary>Amplitude above which Boost's soft limiter compresses the samples.</summary>
        private const float LimiterKnee = 0.7f;

        private static readonly MethodInfo GetDataArray = typeof(AudioClip).GetMethod("GetData", new[] { typeof(float[]), typeof(int) });
        private static readonly MethodInfo SetDataArray = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });

        private static bool CallData(MethodInfo m, AudioClip clip, float[] data)
        {
            if (m == null) { ModLog.Warn("ClipTools: AudioClip float[] Get/SetData not found in this Unity version"); return false; }
            return (bool)m.Invoke(clip, new object[] { data, 0 });
        }

        private static bool Read(AudioClip clip, out float[] data, string label)
        {
            data = null;
            if (clip == null) { ModLog.Warn("ClipTools: " + label + ": no clip"); return false; }
            clip.LoadAudioData();
            data = new float[clip.samples * clip.channels];
            if (clip.samples == 0 || !CallData(GetDataArray, clip, data))
            {
                ModLog.Warn("ClipTools: " + label + ": the samples of '" + clip.name
                    + "' cannot be read (is it 'Decompress On Load' in Unity?) - used unchanged");
                data = null;
            }
            return data != null;
        }

        private static AudioClip Make(string name, float[] data, int channels, int frequency)
        {
            var clip = AudioClip.Create(name, data.Length / channels, channels, frequency, false);
            CallData(SetDataArray, clip, data);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        /// <summary>
        /// How many seconds into the clip the sound starts, a few milliseconds
        /// before its onset (KeepBeforeSeconds): the first sample at 10% of
        /// the clip's peak.
        /// </summary>
        /// <returns>The start in seconds, or 0 if the samples cannot be read.</returns>
        public static float OnsetSeconds(AudioClip clip, string label)
        {
            try
            {
                float[] data;
                if (!Read(clip, out data, label)) return 0f;
                float peak = 0f;
                for (int i = 0; i < data.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
                int onset = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    if (Mathf.Abs(data[i]) >= OnsetFraction * peak) { onset = i / clip.channels; break; }
                }
                float seconds = Mathf.Max(0f, (float)onset / clip.frequency - KeepBeforeSeconds);
                ModLog.Verbose("ClipTools: " + label + ": impact of '" + clip.name + "' at " + seconds.ToString("0.000")
                    + " s (peak " + peak.ToString("0.000") + ")");
                return seconds;
            }
            catch (TargetInvocationException tie)
            {
                ModLog.Warn("ClipTools: " + label + ": Get/SetData failed (" + (tie.InnerException ?? tie).Message + ") - plays from 0");
                return 0f;
            }
            catch (Exception ex) { ModLog.Warn("ClipTools: " + label + ": onset search failed (" + ex.Message + ") - plays from 0"); return 0f; }
        }

        /// <summary>
        /// Removes the silence before the sound. The cut point is the first
        /// sample at 10% of the clip's peak, 5 ms are kept before it, and the
        /// start is faded in linearly, so the sound cannot pop. A clip whose
        /// peak is below 0.98 is also scaled up so its peak is 0.98.
        /// </summary>
        /// <returns>The trimmed clip, or the original if nothing is to be done (silent clip, unreadable samples).</returns>
        public static AudioClip TrimLeadIn(AudioClip source, string label)
        {
            try
            {
                float[] data;
                if (!Read(source, out data, label)) return source;
                int channels = source.channels;
                float peak = 0f;
                for (int i = 0; i < data.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
                if (peak < 0.0001f) { ModLog.Warn("ClipTools: " + label + ": '" + source.name + "' is silent - used unchanged"); return source; }

                int onset = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    if (Mathf.Abs(data[i]) >= OnsetFraction * peak) { onset = i / channels; break; }
                }
                int keep = Mathf.Max(0, onset - (int)(source.frequency * KeepBeforeSeconds));
                int fadeFrames = Mathf.Max(1, (int)(source.frequency * FadeInSeconds));
                float scale = Mathf.Max(1f, 0.98f / peak);

                int frames = data.Length / channels - keep;
                var trimmed = new float[frames * channels];
                for (int i = 0; i < frames; i++)
                {
                    float fade = i < fadeFrames ? (float)i / fadeFrames : 1f;
                    for (int c = 0; c < channels; c++)
                        trimmed[i * channels + c] = Mathf.Clamp(data[(keep + i) * channels + c] * scale * fade, -1f, 1f);
                }
                var clip = Make(source.name + "_trimmed", trimmed, channels, source.frequency);
                ModLog.Verbose("ClipTools: " + label + ": '" + source.name + "' peak " + peak.ToString("0.000")
                    + ", x" + scale.ToString("0.00") + ", " + (keep * 1000f / source.frequency).ToString("0")
                    + " ms lead-in removed (" + source.length.ToString("0.000") + " s -> " + clip.length.ToString("0.000") + " s)");
                return clip;
            }
            catch (TargetInvocationException tie)
            {
                ModLog.Warn("ClipTools: " + label + ": Get/SetData failed (" + (tie.InnerException ?? tie).Message + ") - used unchanged");
                return source;
            }
            catch (UnityException ue) { ModLog.Warn("ClipTools: " + label + ": Unity refused the clip data (" + ue.Message + ") - used unchanged"); return source; }
            catch (Exception ex) { ModLog.Warn("ClipTools: " + label + ": trim failed (" + ex.Message + ") - used unchanged"); return source; }
        }


        /// <summary>
        /// Returns a copy of the clip with every sample multiplied by gain
        /// (a gain of 1 returns the clip unchanged). Amplitudes above
        /// LimiterKnee are compressed by a tanh soft limiter instead of a hard
        /// clamp. If the samples cannot be read, the original clip is returned.
        /// </summary>
        public static AudioClip Boost(AudioClip source, float gain, string label)
        {
            if (source == null || Mathf.Abs(gain - 1f) < 0.001f)
            {
                ModLog.Verbose("ClipTools: " + label + ": gain x" + gain.ToString("0.##") + " - nothing to do");
                return source;
            }
            try
            {
                float[] data;
                if (!Read(source, out data, label)) return source;
                float peak = 0f, peakAfter = 0f;
                int limited = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    float a = Mathf.Abs(data[i]);
                    peak = Mathf.Max(peak, a);
                    float b = a * gain;
                    if (b > LimiterKnee) { limited++; const float softness = 0.3f; b = LimiterKnee + softness * (float)Math.Tanh((b - LimiterKnee) / softness); }
                    peakAfter = Mathf.Max(peakAfter, b);
                    data[i] = data[i] < 0f ? -b : b;
                }
                var clip = Make(source.name + "_gain", data, source.channels, source.frequency);
                ModLog.Verbose("ClipTools: " + label + ": x" + gain.ToString("0.##") + " on '" + source.name + "', peak " + peak.ToString("0.000")
                    + " -> " + peakAfter.ToString("0.000") + (limited > 0 ? ", soft limiter on " + limited.ToString() + " of " + data.Length.ToString() + " samples" : ", no limiting"));
                return clip;
            }
            catch (TargetInvocationException tie)
            {
                ModLog.Warn("ClipTools: " + label + ": Get/SetData failed (" + (tie.InnerException ?? tie).Message + ") - used unchanged");
                return source;
            }
            catch (UnityException ue) { ModLog.Warn("ClipTools: " + label + ": Unity refused the clip data (" + ue.Message + ") - used unchanged"); return source; }
            catch (Exception ex) { ModLog.Warn("ClipTools: " + label + ": gain failed (" + ex.Message + ") - used unchanged"); return source; }
        }

    }
}
