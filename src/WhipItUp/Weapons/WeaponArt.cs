/*
 * Loads one weapon family's art from an asset bundle and rebuilds item prefabs so they show it at
 * a chosen rank. Load must run first, because it fills the model, the rest mesh, the per-rank
 * albedo and icon maps and the shared normal and metal-gloss maps that everything else reads.
 * Apply clones a material for the rank, then replaces each mesh filter either with a static child
 * visual or with a skinned model instance driven by FallChains, recording every new visual.
 * ApplyAlignment later pushes new rotation, grip and scale onto all recorded visuals. For icons,
 * CreateIconSource builds a detached mesh-only object, optionally using a posed mesh that is baked
 * once per name and cached.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using FensaroCore.Common;
using UnityEngine;
using WhipItUp.Core;

namespace WhipItUp.Weapons
{
    // Source art for one Ladder family, loaded from WhipItUp's asset bundle: the visual mesh
    // (static or skinned), its V1..V7 albedo, normal and metal-gloss textures, and per-rank
    // inventory icons. Bindings are resolved by name only (the family name and '<family>_..._V<rank>').
    internal sealed class WeaponArt
    {
        /// <summary>
        /// Bundle name of the model; its lowercase form prefixes the texture names, while icon
        /// names use it as written.
        /// </summary>
        public readonly string Family;
        public Mesh Mesh { get; private set; }
        public bool Skinned { get; private set; }
        /// <summary>
        /// Set only by Load; Apply, ApplySkinned and BakePosed all instantiate it, so Load has to
        /// come first.
        /// </summary>
        private GameObject _model;
        /// <summary>
        /// Keyed by rank 1..7; a rank is present only if its albedo loaded, and that gates HasRank
        /// and Apply.
        /// </summary>
        private readonly Dictionary<int, Texture2D> _albedo = new Dictionary<int, Texture2D>();
        private readonly Dictionary<int, Sprite> _icons = new Dictionary<int, Sprite>();
        private Texture2D _normal;
        private Texture2D _metalGloss;
        /// <summary>
        /// Collects visuals from every Apply call on every prefab, so one alignment change reaches
        /// all of them; entries read as null once Unity destroys their object.
        /// </summary>
        private readonly List<Transform> _visuals = new List<Transform>();
        // Icon-pose baked meshes for the inventory icon, keyed by prefab name, baked lazily and cached.
        private readonly Dictionary<string, Mesh> _baked = new Dictionary<string, Mesh>();
        /// <summary>
        /// Both the static and the skinned visual carry this name, and CreateIconSource uses it to
        /// find the material to borrow.
        /// </summary>
        public const string VisualName = "WhipItUpVisual";

        // Called on every skinned visual right after instantiation. Family-specific attachments
        // hook in here; they live under the visual and leave with it.
        public Action<GameObject> DecorateVisual;

        // Applies an icon pose to a fresh instance of the skinned model before its mesh is baked.
        // Receives the instance's root and its 'fall_' bones, sorted by BoneKey.
        public Action<Transform, Transform[]> PoseForIcon;

        public WeaponArt(string family) { Family = family; }

        // Sort key for a fall chain bone from its 'fall_<r>_<n>' name; unparseable names sort last.
        private static long BoneKey(string n)
        {
            if (RuleLog.IsOn()) ModLog.Every("WeaponArt.BoneKey", 2.0, $"WeaponArt.BoneKey(n={n})");

            // Example: "fall_2_15" splits into three parts and gives 2*1000+15 = 2015, so bones
            // order by chain, then by index, while indices stay under 1000; "fall_2" or "fall_a_1"
            // gets long.MaxValue.
            var p = n.Split('_');
            long key = p.Length == 3 && int.TryParse(p[1], out int r) && int.TryParse(p[2], out int i)
                ? r * 1000L + i : long.MaxValue;
            if (RuleLog.IsOn()) ModLog.Every("WeaponArt.BoneKey:41", 2.0, $"WeaponArt.BoneKey: returns {key} (line 41)");
            return key;
        }

        private Mesh BakedFor(string name)
        {
            // A destroyed Unity Mesh compares equal to null, so such an entry is baked again and
            // overwritten.
            if (_baked.TryGetValue(name, out Mesh m) && m != null)
            {
                ModLog.Verbose($"WeaponArt: {name} icon-pose mesh reused ({m.vertexCount} verts, {_baked.Count} cached)");
                return m;
            }
            m = BakePosed(name);
            // Failed bakes are not cached, so a later call tries again.
            if (m != null) _baked[name] = m;
            if (RuleLog.IsOn()) ModLog.Every("WeaponArt.BakedFor:59", 2.0, $"WeaponArt.BakedFor: returns {m} (line 59)");
            return m;
        }

        // Instantiates the skinned model, strips its Animator, poses it, bakes the icon mesh, and
        // throws the instance away. Returns null on any failure, so the caller uses the rest-pose mesh.
        private Mesh BakePosed(string name)
        {
            GameObject pose = null;
            try
            {
                // Posing works on a fresh copy, leaving the bundle prefab _model untouched.
                pose = UnityEngine.Object.Instantiate(_model);
                var anim = pose.GetComponent<Animator>();
                // Removed at once, before the pose is set and the mesh baked within this one call.
                if (anim != null) UnityEngine.Object.DestroyImmediate(anim);
                var smr = pose.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (smr == null)
                {
                    if (RuleLog.IsOn()) ModLog.Every("WeaponArt.BakePosed:72", 2.0, $"WeaponArt.BakePosed: returns null (line 72) - inputs (name={name})");
                    return null;
                }
                var bones = new List<Transform>();
                foreach (var t in pose.GetComponentsInChildren<Transform>(true))
                    if (t.name.StartsWith("fall_")) bones.Add(t);
                // Sorting by BoneKey gives PoseForIcon the chain bones in a stable order,
                // independent of hierarchy order.
                bones.Sort((a, b) => BoneKey(a.name).CompareTo(BoneKey(b.name)));
                // CreateIconSource only gets here with PoseForIcon set; any exception from the
                // hook lands in the catch and yields null.
                PoseForIcon(pose.transform, bones.ToArray());

                var mesh = new Mesh { name = name + "_IconMesh" };
                // BakeMesh copies the renderer's current deformed vertices into the new mesh, so
                // the pose survives after the instance is destroyed.
                smr.BakeMesh(mesh);
                ModLog.Verbose($"WeaponArt: {name} icon mesh baked in its icon pose ({bones.Count} bones posed, {mesh.vertexCount} verts)");
                return mesh;
            }
            catch (Exception e)
            {
                ModLog.Warn($"WeaponArt: icon pose for {name} failed ({e.Message}) - rest pose used");
                return null;
            }
            finally
            {
                // Runs on every path, including the early null return and the catch, so no posed
                // instance outlives the call; the baked mesh is a separate object and stays.
                if (pose != null) UnityEngine.Object.DestroyImmediate(pose);
            }
        }

        // Returns true when the mesh and all 7 albedos loaded. Missing icons and optional maps
        // are only reported: the weapon must still render rather than throw at the player.
        public bool Load(AssetBundle bundle)
        {
            if (bundle == null)
            {
                ModLog.Error($"WeaponArt: no asset bundle - {Family} cannot be added (rebuild the bundle in Unity: Valheim > Build AssetBundles)");
                // The result then reflects what an earlier Load left, if any.
                return Mesh != null && _albedo.Count == Ladder.Ranks;
            }
            _model = bundle.LoadAsset<GameObject>(Family);
            // A mesh authored straight on the prefab stays a MeshFilter;
            // a skinned one (the whip's articulated fall chains) is a SkinnedMeshRenderer.
            var staticFilter = _model?.GetComponentInChildren<MeshFilter>(true);
            // Both searches include inactive children. If the model has a MeshFilter and a
            // SkinnedMeshRenderer, Skinned is true while Mesh comes from the MeshFilter.
            var skinnedRenderer = _model?.GetComponentInChildren<SkinnedMeshRenderer>(true);
            Skinned = skinnedRenderer != null;
            Mesh = staticFilter != null ? staticFilter.sharedMesh
                : skinnedRenderer != null ? skinnedRenderer.sharedMesh
                : null;
            if (Mesh == null) ModLog.Error($"WeaponArt: mesh '{Family}' is not in the bundle");
            else ModLog.Verbose($"WeaponArt: mesh '{Mesh.name}' {Mesh.vertexCount} verts, bounds {Mesh.bounds.size.ToString("F3")}");

            string lower = Family.ToLowerInvariant();
            for (int r = 1; r <= Ladder.Ranks; r++)
            {
                // A missing albedo skips the whole rank, including its icon lookup, so that rank
                // never appears in either map.
                var tex = bundle.LoadAsset<Texture2D>($"{lower}_Albedo_V{r}");
                if (tex == null)
                {
                    ModLog.Error($"WeaponArt: texture '{lower}_Albedo_V{r}' is not in the bundle - {Ladder.PrefabName(Family, r)} will be skipped");
                    continue;
                }
                _albedo[r] = tex;
                var icon = bundle.LoadAsset<Sprite>($"{Family}_Icon_V{r}");
                if (icon != null) _icons[r] = icon;
                else ModLog.Error($"WeaponArt: icon '{Family}_Icon_V{r}' is not in the bundle (Unity: Valheim > Export WhipItUp icons, then Build AssetBundles) - {Ladder.PrefabName(Family, r)} will keep the {Family}'s vanilla icon");
            }
            // These two maps are shared by all ranks and may stay null; SetTexture then clears
            // their slots.
            _normal = bundle.LoadAsset<Texture2D>($"{lower}_Normal");
            _metalGloss = bundle.LoadAsset<Texture2D>($"{lower}_MetalGloss");
            if (_normal == null) ModLog.Warn($"WeaponArt: '{lower}_Normal' missing - {Family} will look flat");
            if (_metalGloss == null) ModLog.Warn($"WeaponArt: '{lower}_MetalGloss' missing - {Family} will have no metal shine");

            ModLog.Verbose($"WeaponArt: {Family} loaded, {_albedo.Count} of {Ladder.Ranks} albedo(s), normal {_normal != null}, metal/gloss {_metalGloss != null}");
            // Example: mesh found but only 6 albedos gives false, though those 6 ranks still pass
            // HasRank and can be applied.
            return Mesh != null && _albedo.Count == Ladder.Ranks;
        }

        public bool HasRank(int rank) => _albedo.ContainsKey(rank);

        // The rank's inventory icon, or null when the bundle lacks it.
        public Sprite IconFor(int rank)
        {
            _icons.TryGetValue(rank, out Sprite s);
            ModLog.Verbose($"WeaponArt.IconFor: {Family} rank {rank} -> {(s != null ? $"{s.name} {s.rect.width}x{s.rect.height}" : "none")}");
            return s;
        }

        // A parentless, mesh-only source for an icon render: the bound mesh with a material borrowed
        // from the item, and no collider. With iconPose set, a skinned family with a PoseForIcon
        // uses its baked icon-pose mesh instead of the rest mesh.
        public GameObject CreateIconSource(GameObject itemPrefab, string name, bool iconPose = true)
        {
            if (RuleLog.IsOn()) ModLog.Every("WeaponArt.CreateIconSource", 2.0, $"WeaponArt.CreateIconSource(itemPrefab={itemPrefab}, name={name}, iconPose={iconPose})");

            Material mat = null;
            // The first matching renderer in hierarchy order wins: the static visual, a renderer
            // whose parent is the visual, or any skinned renderer at any depth.
            foreach (var r in itemPrefab.GetComponentsInChildren<Renderer>(true))
            {
                // Borrow the material of this family's own visual or of a skinned renderer.
                if (r.transform.name == VisualName || (r.transform.parent != null && r.transform.parent.name == VisualName)
                    || r is SkinnedMeshRenderer)
                {
                    mat = r.sharedMaterial;
                    break;
                }
            }
            // An item whose renderers are neither named for the visual nor skinned yields no
            // material and so no icon source.
            if (mat == null || Mesh == null) { if (RuleLog.IsOn()) ModLog.Every("WeaponArt.CreateIconSource:196", 2.0, $"WeaponArt.CreateIconSource: returns null (line 196) - inputs (itemPrefab={itemPrefab}, name={name}, iconPose={iconPose})"); return null; }
            var source = new GameObject($"{name}_IconSource");
            // The rest mesh is the fallback when the icon-pose bake fails.
            var mesh = iconPose && Skinned && PoseForIcon != null ? BakedFor(name) : Mesh;
            source.AddComponent<MeshFilter>().sharedMesh = mesh ?? Mesh;
            // The material is shared with the item through sharedMaterial, not copied.
            source.AddComponent<MeshRenderer>().sharedMaterial = mat; // no collider - never a live weapon
            if (RuleLog.IsOn()) ModLog.Every("WeaponArt.CreateIconSource:201", 2.0, $"WeaponArt.CreateIconSource: returns {source} (line 201)");
            return source;
        }

        public bool Apply(GameObject prefab, int rank, Func<Vector3> rotation, Func<float> grip, Func<float> scale)
        {
            // Both searches include inactive children; the skinned path only needs the filters.
            var filters = prefab.GetComponentsInChildren<MeshFilter>(true);
            var renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
            if (filters.Length == 0 || renderers.Length == 0)
            {
                ModLog.Error($"WeaponArt: '{prefab.name}' has no MeshFilter/MeshRenderer to replace");
                return filters.Length != 0 && renderers.Length != 0;
            }
            // Ranks whose albedo failed in Load stop here before any material is made or any
            // component removed.
            if (!_albedo.TryGetValue(rank, out Texture2D albedo)) { ModLog.Error($"WeaponArt: no albedo for rank {rank} of {Family}"); return albedo != null; }

            // The vanilla material supplies shader, tags and queue; this rank's albedo replaces its
            // main texture, and the normal and metal/gloss maps go in where the shader has the slots.
            var mat = new Material(renderers[0].sharedMaterial)
            {
                name = Ladder.PrefabName(Family, rank) + "_mat",
                mainTexture = albedo,
                color = Color.white, // clear any legacy tint baked by an older shader
            };
            SetTexture(mat, "_BumpMap", _normal, "_NORMALMAP");
            SetTexture(mat, "_MetallicGlossMap", _metalGloss, "_METALLICGLOSSMAP");
            int swapped = 0;
            if (Skinned)
            {
                // Skinned families leave here, so the static loop below never runs for them.
                var applied = ApplySkinned(prefab, filters, mat, rotation, grip, scale);
                if (RuleLog.IsOn()) ModLog.Every("WeaponArt.Apply:132", 2.0, $"WeaponArt.Apply: returns {applied} (line 132)");
                return applied;
            }
            foreach (var f in filters)
            {
                var r = f.GetComponent<MeshRenderer>();
                // Parented with worldPositionStays false so its transform is local to the filter
                // it replaces; the copied layer keeps the same camera and culling behaviour.
                var go = new GameObject(VisualName);
                go.layer = f.gameObject.layer;
                go.transform.SetParent(f.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = Mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = new[] { mat };
                if (r != null)
                {
                    mr.shadowCastingMode = r.shadowCastingMode;
                    mr.receiveShadows = r.receiveShadows;
                    // Shadow settings are copied before the renderer goes; DestroyImmediate
                    // removes it at once, and the filters array was captured earlier, so the loop
                    // is not disturbed.
                    UnityEngine.Object.DestroyImmediate(r);
                }
                UnityEngine.Object.DestroyImmediate(f);
                _visuals.Add(go.transform);
                // The delegates are read per visual, so each one gets the settings current at that
                // moment.
                Align(go.transform, rotation(), grip(), scale());
                swapped++;
            }
            ModLog.Verbose($"WeaponArt: {prefab.name}: {swapped} mesh(es) replaced, albedo {albedo.name}, shader {mat.shader.name}");
            return swapped > 0;
        }

        // Skinned path: instantiate the family's skinned model (bones, bind poses, fall chains)
        // under each mesh filter in place of the static visual, driven by FallChains.
        private bool ApplySkinned(GameObject prefab, MeshFilter[] filters, Material material, Func<Vector3> rotation, Func<float> grip, Func<float> scale)
        {
            int swapped = 0;
            foreach (var f in filters)
            {
                var oldMr = f.GetComponent<MeshRenderer>();
                // Instantiated with worldPositionStays false, so the model's own local pose is
                // kept relative to the filter.
                var visual = UnityEngine.Object.Instantiate(_model, f.transform, false);
                visual.name = VisualName;
                // Instantiate keeps the model's own layers, so every descendant is moved to the
                // filter's layer.
                foreach (var t in visual.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = f.gameObject.layer;
                foreach (var smr in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    smr.sharedMaterials = new[] { material };
                    // Bounds are then recomputed every frame from the moving bones, so a chain
                    // swinging past the rest bounds is not culled.
                    smr.updateWhenOffscreen = true;
                    if (oldMr != null)
                    {
                        smr.shadowCastingMode = oldMr.shadowCastingMode;
                        smr.receiveShadows = oldMr.receiveShadows;
                    }
                }
                // The chains are driven by FallChains, not by the model's Animator.
                var anim = visual.GetComponent<Animator>();
                if (anim != null) UnityEngine.Object.DestroyImmediate(anim);
                // Runs after the Animator is gone and before FallChains is added; attachments
                // placed under the visual are destroyed with it.
                DecorateVisual?.Invoke(visual);
                visual.AddComponent<FallChains>();
                if (oldMr != null) UnityEngine.Object.DestroyImmediate(oldMr);
                UnityEngine.Object.DestroyImmediate(f);
                _visuals.Add(visual.transform);
                // Alignment goes on the instance root, so all bones and attachments move with it.
                Align(visual.transform, rotation(), grip(), scale());
                swapped++;
            }
            ModLog.Verbose($"WeaponArt: {prefab.name}: {swapped} skinned visual(s) with FallChains, material {material.name}, shader {material.shader.name}");
            return swapped > 0;
        }

        // Pushes the current alignment onto every visual Apply has built; destroyed ones are dropped.
        public bool ApplyAlignment(Vector3 rotation, float grip, float scale)
        {
            int n = 0, dead = 0;
            // Destroyed visuals are skipped here and counted as dropped.
            foreach (var t in _visuals)
            {
                if (t == null) { dead++; continue; }
                Align(t, rotation, grip, scale);
                n++;
            }
            // Pruning keeps the list from growing with visuals of destroyed prefabs.
            _visuals.RemoveAll(t => t == null);
            ModLog.Verbose($"WeaponArt: {Family} alignment rot {rotation} grip {grip:0.###} scale {scale:0.###} -> {n} visual(s), {dead} destroyed one(s) dropped");
            return _visuals.Count == n;
        }

        // Grip is the distance the item origin sits down the visual: origin + R * (0, -grip*scale, 0),
        // with the scale applied uniformly.
        private static void Align(Transform t, Vector3 rotation, float grip, float scale)
        {
            if (RuleLog.IsOn()) ModLog.Every("WeaponArt.Align", 2.0, $"WeaponArt.Align(t={t}, rotation={rotation}, grip={grip}, scale={scale})");
            // Example: rotation (0,0,90), grip 0.4, scale 2 gives localScale (2,2,2) and an offset
            // of (0,-0.8,0) turned by 90 degrees about z, so localPosition is (0.8,0,0); grip is
            // multiplied by scale, so it is measured in unscaled model units.
            var rot = Quaternion.Euler(rotation);
            t.localRotation = rot;
            t.localScale = Vector3.one * scale;
            t.localPosition = rot * new Vector3(0f, -grip * scale, 0f);
        }

        private static void SetTexture(Material m, string property, Texture2D tex, string keyword)
        {
            // A shader without the slot is left alone.
            if (!m.HasProperty(property))
            {
                ModLog.Verbose($"WeaponArt: shader '{m.shader.name}' has no {property} slot");
                return;
            }
            // A null texture clears the slot and turns the keyword off, so the keyword always
            // matches whether a map is bound.
            m.SetTexture(property, tex);
            if (tex != null) m.EnableKeyword(keyword);
            else m.DisableKeyword(keyword);
        }
    }
}
