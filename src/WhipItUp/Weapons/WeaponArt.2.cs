/*
 * Loads one weapon family's art from an AssetBundle and grafts it onto item prefabs. Load must run
 * first: it takes the model's mesh, notes whether the model is skinned, and collects one albedo
 * per rank plus shared normal and metal/gloss maps. Apply then builds a material per rank and puts
 * a new visual under each MeshFilter of a prefab, either the static mesh or a full copy of the
 * skinned model. It removes the original mesh components and records each visual so ApplyAlignment
 * can move them later. CreateIconSource builds a standalone mesh object for icons, optionally from
 * a mesh baked in a pose set by PoseForIcon.
 */
using System;
using System.Collections.Generic;
using Fensaro.Common;
using UnityEngine;

namespace WhipItUp.Weapons
{
    // A weapon family's mesh and seven paints, read from its AssetBundle
    internal sealed class WeaponArt
    {
        /// <summary>
        /// Every visual made here carries this name, which is how CreateIconSource finds their
        /// renderers again.
        /// </summary>
        public const string VisualName = "WhipItUpVisual";

        public readonly string Family;
        public Mesh Mesh { get; private set; }
        /// <summary>
        /// True when the model holds any SkinnedMeshRenderer, even if a MeshFilter supplied Mesh;
        /// Apply then takes the skinned path.
        /// </summary>
        public bool Skinned { get; private set; }
        private GameObject _model;
        /// <summary>
        /// Keyed by rank 1 to 7; a rank with no entry cannot be applied.
        /// </summary>
        private readonly Dictionary<int, Texture2D> _albedo = new Dictionary<int, Texture2D>();
        private Texture2D _normal;
        private Texture2D _metalGloss;
        /// <summary>
        /// Entries turn null once their objects are destroyed, and ApplyAlignment prunes them.
        /// </summary>
        private readonly List<Transform> _visuals = new List<Transform>();
        /// <summary>
        /// Icon-pose meshes keyed by the name passed to CreateIconSource.
        /// </summary>
        private readonly Dictionary<string, Mesh> _baked = new Dictionary<string, Mesh>();

        /// <summary>
        /// Optional hook run on each skinned visual after its Animator is removed and before
        /// FallChains is added.
        /// </summary>
        public System.Action<GameObject> DecorateVisual;

        /// <summary>
        /// Receives the posing copy's root and its fall_ bones in BoneKey order, and must set the
        /// pose that BakeMesh then captures.
        /// </summary>
        public System.Action<Transform, Transform[]> PoseForIcon;

        public WeaponArt(string family)
        {
            Family = family;
        }

        // fall_A_B sorts by A, then B; any other name sorts last
        private static long BoneKey(string n)
        {
            // fall_2_10 gives 2 × 1000 + 10 = 2010, after every fall_1_ bone; order within one
            // axis holds only while depth stays under 1000.
            string[] parts = n.Split('_');
            int axis, depth;
            if (parts.Length != 3 || !int.TryParse(parts[1], out axis) || !int.TryParse(parts[2], out depth)) return long.MaxValue;
            return axis * 1000L + depth;
        }

        // One icon-pose bake per name, kept for reuse
        private Mesh BakedFor(string name)
        {
            Mesh baked;
            // A cached mesh that has since been destroyed compares equal to null and is baked
            // again.
            if (_baked.TryGetValue(name, out baked) && baked != null)
            {
                ModLog.Verbose("WeaponArt: " + name + " icon-pose mesh reused (" + baked.vertexCount + " verts, " + _baked.Count + " cached)");
                return baked;
            }
            baked = BakePosed(name);
            // A failed bake is not cached, so the next request tries again.
            if (baked != null) _baked[name] = baked;
            return baked;
        }

        private Mesh BakePosed(string name)
        {
            GameObject probe = null;
            try
            {
                // The pose is set on a throwaway copy so the loaded model is not altered; finally
                // destroys the copy on every path, early return included.
                probe = UnityEngine.Object.Instantiate(_model);
                Animator animator = probe.GetComponent<Animator>();
                // Removed at once so that only PoseForIcon decides the bone transforms.
                if (animator != null) UnityEngine.Object.DestroyImmediate(animator);
                SkinnedMeshRenderer skinned = probe.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (skinned == null) return null;
                List<Transform> bones = new List<Transform>();
                foreach (Transform t in probe.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name.StartsWith("fall_")) bones.Add(t);
                }
                bones.Sort(delegate(Transform a, Transform b)
                {
                    return BoneKey(a.name).CompareTo(BoneKey(b.name));
                });
                // Any exception here, including one from a null PoseForIcon, is caught below, and
                // the caller falls back to the rest-pose mesh.
                PoseForIcon(probe.transform, bones.ToArray());
                Mesh baked = new Mesh();
                baked.name = name + "_IconMesh";
                // BakeMesh captures the renderer's current deformed shape, so it has to come after
                // posing.
                skinned.BakeMesh(baked);
                ModLog.Verbose("WeaponArt: " + name + " icon mesh baked in its icon pose (" + bones.Count + " bones posed, " + baked.vertexCount + " verts)");
                return baked;
            }
            catch (Exception exc)
            {
                ModLog.Warn("WeaponArt: icon pose for " + name + " failed (" + exc.Message + ") - rest pose used");
                return null;
            }
            finally
            {
                if (probe != null) UnityEngine.Object.DestroyImmediate(probe);
            }
        }

        // Returns false unless the mesh and all seven paints are there
        public bool Load(AssetBundle bundle)
        {
            if (bundle == null)
            {
                ModLog.Error("WeaponArt: no asset bundle - " + Family + " cannot be added (rebuild the bundle in Unity: Valheim > Build AssetBundles)");
                // Keeps the earlier load's state: true only if that load left a mesh and all seven
                // albedos.
                return Mesh != null && _albedo.Count == Ladder.Ranks;   // a mesh from an earlier load is the last thing that worked, and is worth keeping
            }
            _model = bundle.LoadAsset<GameObject>(Family);
            MeshFilter filter = _model != null ? _model.GetComponentInChildren<MeshFilter>(true) : null;
            SkinnedMeshRenderer skinned = _model != null ? _model.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            Skinned = skinned != null;
            // A MeshFilter's mesh is preferred; the skinned renderer's mesh is used only when
            // there is no MeshFilter.
            Mesh = filter != null ? filter.sharedMesh : (skinned != null ? skinned.sharedMesh : null);
            if (Mesh == null) ModLog.Error("WeaponArt: mesh '" + Family + "' is not in the bundle");
            else ModLog.Verbose("WeaponArt: mesh '" + Mesh.name + "' " + Mesh.vertexCount + " verts, bounds " + Mesh.bounds.size.ToString("F3"));

            string lower = Family.ToLowerInvariant();
            // Entries from an earlier load are not cleared, so a texture missing now leaves that
            // rank's previous texture in place.
            for (int rank = 1; rank <= Ladder.Ranks; rank++)
            {
                // Names use the lower-cased family, so Paddle at rank 3 looks for
                // paddle_Albedo_V3.
                Texture2D tex = bundle.LoadAsset<Texture2D>(lower + "_Albedo_V" + rank);
                if (tex == null) ModLog.Error("WeaponArt: texture '" + lower + "_Albedo_V" + rank + "' is not in the bundle - " + Ladder.PrefabName(Family, rank) + " will be skipped");
                else _albedo[rank] = tex;
            }
            _normal = bundle.LoadAsset<Texture2D>(lower + "_Normal");
            _metalGloss = bundle.LoadAsset<Texture2D>(lower + "_MetalGloss");
            if (_normal == null) ModLog.Warn("WeaponArt: '" + lower + "_Normal' missing - " + Family + " will look flat");
            if (_metalGloss == null) ModLog.Warn("WeaponArt: '" + lower + "_MetalGloss' missing - " + Family + " will have no metal shine");

            ModLog.Verbose("WeaponArt: " + Family + " loaded, " + _albedo.Count + " of " + Ladder.Ranks + " albedo(s), normal " + (_normal != null) + ", metal/gloss " + (_metalGloss != null));

            // Ranks 1 to 7 are the only keys, so a count of Ranks means every rank has an albedo.
            return Mesh != null && _albedo.Count == Ladder.Ranks;
        }

        public bool HasRank(int rank)
        {
            return _albedo.ContainsKey(rank);
        }

        // Replaces a prefab's mesh with this family's visual, parented under the original, then removes the original's mesh
        public bool Apply(GameObject prefab, int rank, Func<Vector3> rotation, Func<float> grip, Func<float> scale)
        {
            MeshFilter[] filters = prefab.GetComponentsInChildren<MeshFilter>(true);
            MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
            if (filters.Length == 0 || renderers.Length == 0)
            {
                ModLog.Error("WeaponArt: '" + prefab.name + "' has no MeshFilter/MeshRenderer to replace");
                return false;
            }

            Texture2D tex;
            if (!_albedo.TryGetValue(rank, out tex))
            {
                ModLog.Error("WeaponArt: no albedo for rank " + rank + " of " + Family);
                return false;
            }
            // Copies the first renderer's material so shader and settings carry over; one material
            // is shared by every visual made in this call.
            Material material = new Material(renderers[0].sharedMaterial);
            material.name = Ladder.PrefabName(Family, rank) + "_mat";
            material.mainTexture = tex;
            // White so the albedo shows without a tint.
            material.color = Color.white;
            SetTexture(material, "_BumpMap", _normal, "_NORMALMAP");
            SetTexture(material, "_MetallicGlossMap", _metalGloss, "_METALLICGLOSSMAP");

            int visuals = 0;
            if (Skinned)
            {
                return ApplySkinned(prefab, filters, material, rotation, grip, scale);
            }
            for (int i = 0; i < filters.Length; i++)
            {
                MeshRenderer source = filters[i].GetComponent<MeshRenderer>();
                GameObject child = new GameObject(VisualName);
                child.layer = filters[i].gameObject.layer;
                // Local values are kept, so Align's settings are relative to the original mesh's
                // transform.
                child.transform.SetParent(filters[i].transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = Mesh;
                MeshRenderer visual = child.AddComponent<MeshRenderer>();
                visual.sharedMaterials = new Material[] { material };
                if (source != null)
                {
                    visual.shadowCastingMode = source.shadowCastingMode;
                    visual.receiveShadows = source.receiveShadows;
                    // The original renderer and filter are removed so only the new visual draws;
                    // the filters array was gathered first, so the loop still reaches each one.
                    UnityEngine.Object.DestroyImmediate(source);
                }
                UnityEngine.Object.DestroyImmediate(filters[i]);
                _visuals.Add(child.transform);
                // The callbacks are read per visual, so current setting values are used.
                Align(child.transform, rotation(), grip(), scale());
                visuals++;
            }
            ModLog.Verbose("WeaponArt: " + prefab.name + ": " + visuals + " mesh(es) replaced, albedo " + tex.name + ", shader " + material.shader.name);
            return visuals > 0;
        }

        // The skinned model instantiated under each original mesh, with FallChains on it
        private bool ApplySkinned(GameObject prefab, MeshFilter[] filters, Material material, Func<Vector3> rotation, Func<float> grip, Func<float> scale)
        {
            int visuals = 0;
            for (int i = 0; i < filters.Length; i++)
            {
                MeshRenderer source = filters[i].GetComponent<MeshRenderer>();
                // A full copy of the model, bones included, placed under the original mesh's
                // transform.
                GameObject child = UnityEngine.Object.Instantiate(_model, filters[i].transform, false);
                child.name = VisualName;
                // Every part of the copy takes the replaced mesh's layer.
                foreach (Transform t in child.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.layer = filters[i].gameObject.layer;
                }
                foreach (SkinnedMeshRenderer renderer in child.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    renderer.sharedMaterials = new Material[] { material };
                    // Bounds are recomputed each frame as bones move, instead of staying at their
                    // bind-pose size.
                    renderer.updateWhenOffscreen = true;
                    if (source != null)
                    {
                        renderer.shadowCastingMode = source.shadowCastingMode;
                        renderer.receiveShadows = source.receiveShadows;
                    }
                }
                Animator animator = child.GetComponent<Animator>();
                if (animator != null) UnityEngine.Object.DestroyImmediate(animator);
                if (DecorateVisual != null) DecorateVisual(child);
                child.AddComponent<FallChains>();
                if (source != null) UnityEngine.Object.DestroyImmediate(source);
                UnityEngine.Object.DestroyImmediate(filters[i]);
                _visuals.Add(child.transform);
                Align(child.transform, rotation(), grip(), scale());
                visuals++;
            }
            ModLog.Verbose("WeaponArt: " + prefab.name + ": " + visuals + " skinned visual(s) with FallChains, material " + material.name + ", shader " + material.shader.name);
            return visuals > 0;
        }

        public GameObject CreateIconSource(GameObject itemPrefab, string name, bool iconPose = true)
        {
            Material tableMaterial = null;
            foreach (Renderer r in itemPrefab.GetComponentsInChildren<Renderer>(true))
            {
                // Takes the material from the first renderer that is a visual, a direct child of
                // one, or any skinned renderer, so Apply must already have run on this prefab.
                if (r.transform.name == VisualName || (r.transform.parent != null && r.transform.parent.name == VisualName) || r is SkinnedMeshRenderer)
                {
                    tableMaterial = r.sharedMaterial;
                    break;
                }
            }
            if (tableMaterial == null || Mesh == null) return null;
            // The baked pose is used only when requested, the model is skinned and a pose callback
            // exists; a failed bake falls back to the rest mesh.
            Mesh shown = iconPose && Skinned && PoseForIcon != null ? BakedFor(name) : Mesh;
            // A new scene object that is not tracked here; the caller is responsible for it.
            GameObject source = new GameObject(name + "_IconSource");
            source.AddComponent<MeshFilter>().sharedMesh = shown != null ? shown : Mesh;
            source.AddComponent<MeshRenderer>().sharedMaterial = tableMaterial;
            return source;
        }

        // Repositions the current visuals in place; destroyed ones are dropped
        public bool ApplyAlignment(Vector3 rotation, float grip, float scale)
        {
            int updated = 0;
            int dropped = 0;
            foreach (Transform t in _visuals)
            {
                if (t == null)
                {
                    dropped++;
                    continue;
                }
                Align(t, rotation, grip, scale);
                updated++;
            }
            // Pruned after the loop because a List cannot change while it is being enumerated.
            _visuals.RemoveAll(t => t == null);
            ModLog.Verbose("WeaponArt: " + Family + " alignment rot " + rotation + " grip " + grip.ToString("0.###") + " scale " + scale.ToString("0.###") + " -> " + updated + " visual(s), " + dropped + " destroyed one(s) dropped");
            return _visuals.Count == updated;
        }

        private static void Align(Transform t, Vector3 rotation, float grip, float scale)
        {
            Quaternion turn = Quaternion.Euler(rotation);
            t.localRotation = turn;
            t.localScale = Vector3.one * scale;
            // The offset runs along the rotated Y axis, so the model point at height grip lands on
            // the parent origin: grip 0.5, scale 2 and no rotation give (0, -1, 0), and rotation
            // (0, 0, 90) turns it into (1, 0, 0).
            t.localPosition = turn * new Vector3(0f, -grip * scale, 0f);
        }

        private static void SetTexture(Material material, string property, Texture2D tex, string keyword)
        {
            // A shader without this slot is left alone, keywords included.
            if (!material.HasProperty(property))
            {
                ModLog.Verbose("WeaponArt: shader '" + material.shader.name + "' has no " + property + " slot");
                return;
            }
            material.SetTexture(property, tex);
            // The keyword follows whether a texture was given, so a missing map also switches its
            // shader feature off.
            if (tex != null) material.EnableKeyword(keyword);
            else material.DisableKeyword(keyword);
        }
    }
}
