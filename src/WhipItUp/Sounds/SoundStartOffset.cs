/*
 * Moves each playing AudioSource under this object forward to StartSeconds during the first frames
 * after the component is enabled. OnEnable caches the sources, including those on inactive
 * children, and resets the frame count. Update then turns the component off after a jump, after
 * ten frames, or at once when there is no offset.
 */
using FensaroCore.Common;
using UnityEngine;
using WhipItUp.Core;

namespace WhipItUp.Sounds
{
    /// <summary>
    /// Jumps the sound to its impact the moment it starts playing.
    ///
    /// Stays enabled for up to ten frames, as the sources may not be playing yet
    /// when it is enabled.
    /// </summary>
    internal sealed class SoundStartOffset : MonoBehaviour
    {
        /// <summary>
        /// Set this before enabling the component; a value of zero or less disables it on the first
        /// Update without touching any source.
        /// </summary>
        public float StartSeconds;

        private AudioSource[] _sources;
        private int _frames;

        private void OnEnable()
        {
            _sources = GetComponentsInChildren<AudioSource>(true);
            _frames = 0;
        }

        private void Update()
        {
            // Short-circuiting means _frames advances only when there is an offset and a source
            // list. It counts 1 to 10 on working frames, and the eleventh call disables the
            // component.
            if (StartSeconds <= 0f || _sources == null || ++_frames > 10)
            {
                enabled = false;
                if (RuleLog.IsOn())
                {
                    ModLog.Every("SoundStartOffset.Update:22", 2d,
                        string.Format("SoundStartOffset.Update: returns (line 22) - when StartSeconds <= 0f || _sources == null || ++_frames > 10: StartSeconds={0}, _sources={1}, _frames={2}",
                            StartSeconds, _sources, _frames));
                }
                return;
            }
            foreach (var source in _sources)
            {
                if (source == null || source.clip == null || !source.isPlaying)
                {
                    continue;
                }
                if (source.time >= StartSeconds)
                {
                    continue;
                }
                // Stays 10 ms short of the clip's end, so time never lands on or beyond the clip
                // length.
                source.time = Mathf.Min(StartSeconds, source.clip.length - 0.01f);
                ModLog.Verbose("Sound: '" + source.clip.name + "' jumped to " + source.time.ToString("0.000")
                               + " s (frame " + _frames + ")");
                // Disabling does not stop the loop, so other sources still behind StartSeconds in
                // the same pass are also moved.
                enabled = false;
            }
        }
    }
}
