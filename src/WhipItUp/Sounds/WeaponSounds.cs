/*
 * Builds the mod's own swing and hit sounds and swaps them into an item's shared effect lists.
 * Load reads the bundle clips into static fields. The first Apply runs Prepare once: it clones a
 * vanilla ZSFX prefab found on that item's effects into up to four sound prefabs, then calls
 * Rebuild to put the processed clips on them. Later Apply calls reuse those prefabs and only
 * replace effect lists, always with new EffectList objects. Rebuild runs again on every volume,
 * gain, trim or sync change. Load must come before the first Apply, because Prepare makes prefabs
 * only for clips already loaded.
 */
using System.Linq;
using HarmonyLib;
using FensaroCore.Common;
using UnityEngine;
using WhipItUp.Core;

namespace WhipItUp.Sounds
{
    /// <summary>
    /// Swing and hit sounds for the whips, the floggers and the paddles: ZSFX
    /// prefabs cloned from a vanilla sound prefab that play the clips from the
    /// bundle, put in place of the vanilla sounds on the items' shared data.
    /// </summary>
    internal static class WeaponSounds
    {
        public const string WhooshAsset = "sfx_whoosh";
        public const string SlapAsset = "sfx_slap";
        public const string FloggerSlapAsset = "sfx_flogger_slap";
        public const string WhipSlapAsset = "sfx_whip_slap";

        /// <summary>
        /// Clips as read from the bundle; a null here makes Prepare skip the matching prefab and
        /// leaves that part of the sound vanilla.
        /// </summary>
        private static AudioClip? _whooshClip;
        private static AudioClip? _slapClip;
        private static AudioClip? _floggerClip;
        private static AudioClip? _whipClip;
        /// <summary>
        /// Set at the start of the first Prepare, before the template lookup, so prefab creation
        /// and the setting subscriptions happen at most once, even when no template is found.
        /// </summary>
        private static bool _prepared;

        // What we last made from the clips, to destroy when they change.
        private static AudioClip? _whooshMade;
        private static AudioClip? _slapMade;

        /// <summary>ZSFX with the whoosh clip (the swing).</summary>
        public static GameObject? WhooshPrefab { get; private set; }
        /// <summary>ZSFX with the slap clip (the hit).</summary>
        public static GameObject? SlapPrefab { get; private set; }
        /// <summary>ZSFX with the flogger's hard slap (replaces the paddle slap on a flogger).</summary>
        public static GameObject? FloggerSlapPrefab { get; private set; }
        /// <summary>ZSFX with the whip's gloved slap (replaces the paddle slap on a whip).</summary>
        public static GameObject? WhipSlapPrefab { get; private set; }

        /// <summary>Whether this prefab is one of the impact sounds (slap, flogger, whip).</summary>
        public static bool IsHitPrefab(GameObject? p)
        {
            // A reference comparison with the prefabs this class made, so it is false for every
            // prefab until Prepare has created them.
            return p != null && (p == SlapPrefab || p == FloggerSlapPrefab || p == WhipSlapPrefab);
        }

        /// <summary>Reads the clips out of the bundle. Null loads nothing.
        /// Returns true when the whoosh and slap clips are in.</summary>
        public static bool Load(AssetBundle? bundle)
        {
            // A null bundle keeps the clips from an earlier Load, so the result reports what those
            // clips still provide.
            if (bundle == null)
            {
                ModLog.Warn($"WeaponSounds: no bundle - weapons keep the vanilla sounds (whoosh {_whooshClip != null}, slap {_slapClip != null})");
                return _whooshClip != null && _slapClip != null;
            }
            // Each asset is looked up by name; a missing one sets its field to null, replacing any
            // clip from an earlier call.
            _whooshClip = bundle.LoadAsset<AudioClip>(WhooshAsset);
            _slapClip = bundle.LoadAsset<AudioClip>(SlapAsset);
            _floggerClip = bundle.LoadAsset<AudioClip>(FloggerSlapAsset);
            _whipClip = bundle.LoadAsset<AudioClip>(WhipSlapAsset);
            if (_whipClip == null)
            {
                ModLog.Warn($"WeaponSounds: '{WhipSlapAsset}' is not in the bundle - the whip uses the paddle slap");
            }
            if (_floggerClip == null)
            {
                ModLog.Warn($"WeaponSounds: '{FloggerSlapAsset}' is not in the bundle - the flogger uses the paddle slap");
            }
            if (_whooshClip == null)
            {
                ModLog.Warn($"WeaponSounds: '{WhooshAsset}' is not in the bundle - the swing keeps the vanilla sound");
            }
            if (_slapClip == null)
            {
                ModLog.Warn($"WeaponSounds: '{SlapAsset}' is not in the bundle - the hit keeps the vanilla sound");
            }
            ModLog.Verbose("WeaponSounds: clips loaded - whoosh " + Describe(_whooshClip) + ", slap " + Describe(_slapClip)
                + ", flogger slap " + Describe(_floggerClip));
            // Only the whoosh and the plain slap decide the result; the flogger and whip clips are
            // optional, because Apply falls back to the plain slap without them.
            return _whooshClip != null && _slapClip != null;
        }

        private static string Describe(AudioClip? c)
        {
            return c == null
                ? "none"
                : $"'{c.name}' {c.length:0.00} s, {c.frequency} Hz, {c.channels} ch, {c.loadType}";
        }

        /// <summary>
        /// Puts the weapon's sounds on the shared data. Null prefab = the part
        /// that keeps the vanilla sound. Returns true when both were set.
        /// </summary>
        public static bool Apply(ItemDrop.ItemData.SharedData shared, string itemName, HitSound hit)
        {
            Prepare(shared);
            // A FloggerSlap item gets FloggerSlapPrefab and a WhipSlap item gets WhipSlapPrefab
            // when that prefab exists, otherwise the plain SlapPrefab; if that is also null, the
            // hit lists below stay untouched.
            var prefab = hit == HitSound.FloggerSlap && FloggerSlapPrefab != null
                ? FloggerSlapPrefab
                : hit == HitSound.WhipSlap && WhipSlapPrefab != null ? WhipSlapPrefab : SlapPrefab;
            if (WhooshPrefab != null)
            {
                // New lists with the vanilla sounds taken out, so the vanilla
                // lists themselves are not changed.
                bool hadWhoosh = HasSound(shared.m_startEffect);
                // Both flags are read before the lists are replaced, because WithoutSounds removes
                // the very sounds they look for.
                bool hadSlap = HasSound(shared.m_triggerEffect);
                shared.m_startEffect = WithoutSounds(shared.m_startEffect);
                shared.m_triggerEffect = WithoutSounds(shared.m_triggerEffect);
                // Example: if vanilla start and trigger both carry a sound, the whoosh goes on
                // both; if only start carries one, it goes only on start; if neither does, it goes
                // only on trigger.
                if (hadWhoosh)
                {
                    shared.m_startEffect = With(shared.m_startEffect, WhooshPrefab);
                }
                // Without a sound on the start effect the whoosh goes on the
                // trigger, so the swing is never silent.
                if (hadSlap || !hadWhoosh)
                {
                    shared.m_triggerEffect = With(shared.m_triggerEffect, WhooshPrefab);
                }
            }
            // The hit sound goes on both hits, the one on a target and the one
            // on terrain.
            if (prefab != null)
            {
                // Every non-sound effect on the hit lists survives in its order, and the hit
                // prefab is appended last.
                shared.m_hitEffect = With(WithoutSounds(shared.m_hitEffect), prefab);
                shared.m_hitTerrainEffect = With(WithoutSounds(shared.m_hitTerrainEffect), prefab);
            }
            // Checked by reference: the whoosh, when made, must be in the start or trigger list,
            // and the hit prefab, when there is one, in the target hit list.
            bool ok = (WhooshPrefab == null || Contains(shared.m_startEffect, WhooshPrefab)
                  || Contains(shared.m_triggerEffect, WhooshPrefab))
                && (prefab == null || Contains(shared.m_hitEffect, prefab));
            ModLog.Verbose($"WeaponSounds: {itemName} sounds set (whoosh {WhooshPrefab != null}, hit {(prefab == null ? "vanilla" : prefab.name)}, ok {ok})");
            return ok;
        }

        private static void Prepare(ItemDrop.ItemData.SharedData shared)
        {
            // After the first call this only logs and returns, so the template and the prefab
            // settings always come from the first item passed to Apply.
            if (_prepared)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("WeaponSounds.Prepare:79", 2d, $"WeaponSounds.Prepare: returns (line 79) - inputs (shared={shared})");
                }
                return;
            }
            _prepared = true;
            // The vanilla lists are logged before any are replaced, recording what the first item
            // carried.
            Log("start", shared.m_startEffect);
            Log("trigger", shared.m_triggerEffect);
            Log("hit", shared.m_hitEffect);
            Log("hitTerrain", shared.m_hitTerrainEffect);

            GameObject? template = FindTemplate(shared);
            // With no template no prefab is made, and since _prepared is already set, none is
            // tried again; every Apply then keeps the vanilla sounds.
            if (template == null)
            {
                ModLog.Warn($"WeaponSounds: no vanilla sound prefab to copy - weapons keep the vanilla sounds (shared {shared.m_name})");
                return;
            }
            ModLog.Verbose($"WeaponSounds: template sound prefab '{template.name}'");

            if (_whooshClip != null)
            {
                // The whoosh is not critical, so it keeps the template's concurrency limit, delay
                // and fade; the three hit sounds are made critical.
                WhooshPrefab = Create("sfx_whipitup_whoosh", template, critical: false);
            }
            if (_slapClip != null)
            {
                SlapPrefab = Create("sfx_whipitup_slap", template, critical: true);
            }
            if (_floggerClip != null)
            {
                FloggerSlapPrefab = Create("sfx_whipitup_flogger_slap", template, critical: true);
                if (FloggerSlapPrefab != null)
                {
                    // The flogger and whip prefabs get a SoundStartOffset so that Rebuild can move
                    // their start point; the plain slap has none because its lead-in is trimmed
                    // out of the clip instead.
                    FloggerSlapPrefab.AddComponent<SoundStartOffset>();
                }
            }
            if (_whipClip != null)
            {
                WhipSlapPrefab = Create("sfx_whipitup_whip_slap", template, critical: true);
                if (WhipSlapPrefab != null)
                {
                    WhipSlapPrefab.AddComponent<SoundStartOffset>();
                }
            }
            // Rebuild must follow creation, because the clones still carry the template's clip
            // until SetClip replaces it.
            Rebuild();

            // Every setting that shapes the clips rebuilds them when it changes.
            foreach (Tunable<float> tunable in new[]
            {
                ModSettings.WhooshVolume,
                ModSettings.SlapVolume,
                ModSettings.WhooshGain,
                ModSettings.SlapGain,
                ModSettings.FloggerSlapVolume,
                ModSettings.WhipSlapVolume,
            })
            {
                // Subscribed only once, under the _prepared guard, so each setting change triggers
                // a single Rebuild.
                tunable.SettingChanged += (_, _) => Rebuild();
            }
            ModSettings.SlapTrim.SettingChanged += (_, _) => Rebuild();
            ModSettings.FloggerSlapSync.SettingChanged += (_, _) => Rebuild();
            ModSettings.WhipSlapSync.SettingChanged += (_, _) => Rebuild();
        }

        /// <summary>Recalculates the clips from the bundle and the settings - on
        /// the first Apply, and whenever a setting that shapes them changes.
        /// Returns true when every clip was set.</summary>
        public static bool Rebuild()
        {
            // ok starts true and is ANDed with each step, so one failed clip makes the result
            // false while the other clips are still set.
            bool ok = true;
            if (WhooshPrefab != null)
            {
                // When the boosted clip is the bundle clip itself, Replace records nothing, so
                // that clip is never destroyed.
                AudioClip? built = ClipTools.Boost(_whooshClip!, ModSettings.WhooshGain.Value, "whoosh");
                ok &= SetClip(WhooshPrefab, built, ModSettings.WhooshVolume.Value);
                Replace(ref _whooshMade, built, _whooshClip);
            }
            if (SlapPrefab != null)
            {
                // With trim off, trimmed is the bundle clip itself and goes straight into Boost.
                AudioClip? trimmed = ModSettings.SlapTrim.Value
                    ? ClipTools.TrimLeadIn(_slapClip!, "slap")
                    : _slapClip;
                AudioClip? built = ClipTools.Boost(trimmed!, ModSettings.SlapGain.Value, "slap");
                // The trim is a step on the way to the clip that is played.
                if (trimmed != _slapClip && built != trimmed)
                {
                    // Example: with trim on and a gain that changes the clip, the chain is bundle
                    // → trimmed → built, and trimmed is destroyed here; if Boost returns trimmed
                    // itself, that is the clip that plays, so it is kept and recorded by Replace.
                    Object.Destroy(trimmed!);
                }
                ok &= SetClip(SlapPrefab, built, ModSettings.SlapVolume.Value);
                // Destroys the slap clip built by the previous Rebuild, so repeated setting
                // changes do not pile up clips.
                Replace(ref _slapMade, built, _slapClip);
            }
            if (FloggerSlapPrefab != null)
            {
                // The flogger clip is used unprocessed; only its volume and start point follow the
                // settings.
                ok &= SetClip(FloggerSlapPrefab, _floggerClip, ModSettings.FloggerSlapVolume.Value);
                // Without sync the clip plays from its start. The clip itself is
                // not trimmed; the offset only moves where it starts playing.
                float seconds = ModSettings.FloggerSlapSync.Value
                    ? ClipTools.OnsetSeconds(_floggerClip!, "flogger slap")
                    : 0f;
                // Every SoundStartOffset in the prefab, inactive ones included, gets the same
                // start time.
                foreach (SoundStartOffset offset in FloggerSlapPrefab.GetComponentsInChildren<SoundStartOffset>(true))
                {
                    offset.StartSeconds = seconds;
                }
                ModLog.Verbose($"WeaponSounds: flogger slap plays from {seconds:0.000} s (sync {ModSettings.FloggerSlapSync.Value})");
            }
            // The whip slap goes through AsIs, which does what the flogger block above does and
            // also handles a missing prefab.
            ok &= AsIs(WhipSlapPrefab, _whipClip, ModSettings.WhipSlapVolume.Value,
                ModSettings.WhipSlapSync.Value, "whip slap");
            ModLog.Verbose($"WeaponSounds: clips (re)built - whoosh gain {ModSettings.WhooshGain.Value} vol {ModSettings.WhooshVolume.Value}"
                + $", slap trim {ModSettings.SlapTrim.Value} gain {ModSettings.SlapGain.Value} vol {ModSettings.SlapVolume.Value}, ok {ok}");
            if (RuleLog.IsOn())
            {
                ModLog.Every("WeaponSounds.Rebuild:138", 2d, $"WeaponSounds.Rebuild: returns {ok} (line 138)");
            }
            return ok;
        }

        /// <summary>Sets a clip that plays as it is - not boosted, not trimmed.
        /// Without a prefab, true only when there is no clip either.</summary>
        private static bool AsIs(GameObject? prefab, AudioClip? clip, float volume, bool sync, string label)
        {
            // A whip clip that loaded but has no prefab counts as a failure; an absent clip with
            // no prefab does not.
            if (prefab == null)
            {
                bool none = clip == null;
                if (RuleLog.IsOn())
                {
                    ModLog.Every("WeaponSounds.AsIs:144", 2d, $"WeaponSounds.AsIs: returns {none} (line 144)");
                }
                return none;
            }
            bool ok = SetClip(prefab, clip, volume);
            // With sync off the offset is 0, so the clip plays from its start.
            float seconds = sync ? ClipTools.OnsetSeconds(clip!, label) : 0f;
            foreach (SoundStartOffset offset in prefab.GetComponentsInChildren<SoundStartOffset>(true))
            {
                offset.StartSeconds = seconds;
            }
            ModLog.Verbose($"WeaponSounds: {label} plays from {seconds:0.000} s (sync {sync})");
            return ok;
        }

        /// <summary>
        /// Owns the clips this class built: made is destroyed once a different clip takes its
        /// place, unless it is the bundle clip.
        /// </summary>
        private static void Replace(ref AudioClip? made, AudioClip? next, AudioClip? original)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("WeaponSounds.Replace", 2d, $"WeaponSounds.Replace(made={made}, next={next}, original={original})");
            }
            // Example: the first Rebuild stores built clip A. A gain change yields B, so A is
            // destroyed and B is stored. A change that yields the bundle clip destroys B and
            // stores null.
            if (made != null && made != next && made != original)
            {
                Object.Destroy(made);
            }
            // Bundle clips are never stored here, so no later call can destroy them.
            made = next != original ? next : null;
        }

        private static bool SetClip(GameObject prefab, AudioClip? clip, float volume)
        {
            // n counts the ZSFX components, inactive ones included, that took the clip.
            int n = 0;
            foreach (ZSFX z in prefab.GetComponentsInChildren<ZSFX>(true))
            {
                // Volume is fixed: the gain is in the clip, and no per-use
                // volume may change the level.
                z.m_audioClips = new[] { clip! };
                z.m_minVol = volume;
                z.m_maxVol = volume;
                n++;
            }
            // The AudioSources get the clip too, so none keeps the template's clip.
            foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                source.clip = clip;
            }
            ModLog.Verbose($"WeaponSounds: {prefab.name} <- '{(clip != null ? clip.name : "none")}' volume {volume:0.##} ({n} ZSFX)");
            // False when the prefab has no ZSFX or the clip is null, even though the fields were
            // still written.
            return n > 0 && clip != null;
        }

        /// <summary>
        /// A ZSFX prefab for our clip, cloned from the vanilla one, which brings its
        /// audio settings along. Critical sounds (the impacts) get no concurrency
        /// limit, no random delay, no fade, top priority and 2D playback.
        /// </summary>
        private static GameObject? Create(string name, GameObject template, bool critical)
        {
            // A failed clone stops here, before anything is handed to KyPrefabs.Add.
            GameObject? prefab = KyPrefabs.Clone(name, template);
            if (prefab == null)
            {
                ModLog.Warn($"WeaponSounds: could not clone '{template.name}' as {name}");
                return null;
            }
            foreach (ZSFX z in prefab.GetComponentsInChildren<ZSFX>(true))
            {
                // A hash of its own, so the clone is not taken for the vanilla sound.
                z.m_hash = name.GetStableHashCode();
                if (critical)
                {
                    // These clear the template's concurrency limit, random delay and fades, so
                    // every impact plays its clip when triggered.
                    z.m_maxConcurrentSources = 0;
                    z.m_minDelay = 0f;
                    z.m_maxDelay = 0f;
                    z.m_fadeInDuration = 0f;
                    z.m_fadeOutOnAwake = false;
                }
            }
            foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                if (critical)
                {
                    source.priority = 0;
                    // In Unity, a spatialBlend of 0 makes the source fully 2D, so the hit's level
                    // does not depend on the listener's distance.
                    source.spatialBlend = 0f;
                    source.loop = false;
                }
            }
            // Added only after every field is set, so the added prefab already carries its own
            // hash and the critical settings.
            KyPrefabs.Add(prefab);
            ModLog.Verbose($"WeaponSounds: prefab {name} made from '{template.name}' (critical {critical})");
            return prefab;
        }

        /// <summary>The vanilla prefab to copy: the first sfx_ sound on the shared
        /// data, else a named vanilla sound, else any sound found.</summary>
        private static GameObject? FindTemplate(ItemDrop.ItemData.SharedData shared)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("WeaponSounds.FindTemplate", 2d, $"WeaponSounds.FindTemplate(shared={shared})");
            }
            // Candidates are gathered in the order trigger, start, hit, hit-terrain, keeping only
            // entries whose prefab has a ZSFX on its root object.
            var prefabs = new System.Collections.Generic.List<GameObject>();
            foreach (var list in new[] { shared.m_triggerEffect, shared.m_startEffect,
                                         shared.m_hitEffect, shared.m_hitTerrainEffect })
            {
                if (list != null && list.m_effectPrefabs != null)
                {
                    prefabs.AddRange(list.m_effectPrefabs.Where(e => e != null && IsSound(e.m_prefab))
                        .Select(e => e.m_prefab));
                }
            }
            // Example: a trigger sound without the sfx_ prefix followed by a start sound named
            // SFX_x picks SFX_x, since the prefix check ignores case.
            GameObject? found = prefabs.FirstOrDefault(p => p.name.StartsWith("sfx_", System.StringComparison.OrdinalIgnoreCase));
            if (found != null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("WeaponSounds.FindTemplate:199", 2d, $"WeaponSounds.FindTemplate: returns {found} (line 199)");
                }
                return found;
            }
            // Named fallbacks when no sound on the shared data starts with sfx_.
            foreach (string name in new[] { "sfx_club_hit", "sfx_sword_hit", "sfx_club_swing" })
            {
                // A looked-up prefab without a ZSFX, null included, is passed over.
                GameObject p = KyPrefabs.Get(name);
                if (IsSound(p))
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("WeaponSounds.FindTemplate:203", 2d, $"WeaponSounds.FindTemplate: returns {p} (line 203)");
                    }
                    return p;
                }
            }
            // Last resort: the first sound of any name from the item's lists, or null when the
            // item had none.
            GameObject? first = prefabs.FirstOrDefault();
            if (RuleLog.IsOn())
            {
                ModLog.Every("WeaponSounds.FindTemplate:205", 2d, $"WeaponSounds.FindTemplate: returns {first} (line 205)");
            }
            return first;
        }

        /// <summary>
        /// Checks only the root object, while SetClip and Create search the children too.
        /// </summary>
        private static bool IsSound(GameObject? p) => p != null && p.GetComponent<ZSFX>() != null;

        private static bool HasSound(EffectList? l) =>
            l != null && l.m_effectPrefabs != null && l.m_effectPrefabs.Any(e => e != null && IsSound(e.m_prefab));

        private static bool Contains(EffectList? l, GameObject p) =>
            l != null && l.m_effectPrefabs != null && l.m_effectPrefabs.Any(e => e != null && e.m_prefab == p);

        /// <summary>
        /// A new EffectList with the sound prefabs left out, so the original list
        /// is not changed.
        /// </summary>
        private static EffectList WithoutSounds(EffectList? l)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("WeaponSounds.WithoutSounds", 2d, $"WeaponSounds.WithoutSounds(l={l})");
            }
            // Null entries are dropped along with sounds, and a null list gives an empty list,
            // never null.
            var items = l == null || l.m_effectPrefabs == null
                ? new System.Collections.Generic.List<EffectList.EffectData>()
                : l.m_effectPrefabs.Where(e => e != null && !IsSound(e.m_prefab)).ToList();
            var result = new EffectList { m_effectPrefabs = items.ToArray() };
            if (RuleLog.IsOn())
            {
                ModLog.Every("WeaponSounds.WithoutSounds:216", 2d, $"WeaponSounds.WithoutSounds: returns {result} (line 216)");
            }
            return result;
        }

        private static EffectList With(EffectList? l, GameObject p)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("WeaponSounds.With", 2d, $"WeaponSounds.With(l={l}, p={p})");
            }
            var items = l == null || l.m_effectPrefabs == null
                ? new System.Collections.Generic.List<EffectList.EffectData>()
                : l.m_effectPrefabs.Where(x => x != null).ToList();
            // The new entry is enabled with variant -1 and goes last; the existing non-null
            // entries keep their order.
            items.Add(new EffectList.EffectData { m_prefab = p, m_enabled = true, m_variant = -1 });
            var result = new EffectList { m_effectPrefabs = items.ToArray() };
            if (RuleLog.IsOn())
            {
                ModLog.Every("WeaponSounds.With:224", 2d, $"WeaponSounds.With: returns {result} (line 224)");
            }
            return result;
        }

        private static void Log(string label, EffectList? l)
        {
            // For the log only: each prefab's name, with "[sound]" on those that carry a ZSFX.
            string s = l == null || l.m_effectPrefabs == null
                ? "(none)"
                : string.Join(", ", l.m_effectPrefabs.Where(e => e != null)
                    .Select(e => (e.m_prefab != null ? e.m_prefab.name : "null") + (IsSound(e.m_prefab) ? "[sound]" : "")));
            ModLog.Verbose($"WeaponSounds: vanilla {label} effects: {s}");
        }
    }
}
