/*
 * Picks a render layer for the weapon viewer and creates the viewer rig on it. Make chooses the
 * layer, then logs whether the main camera draws that layer and how far the camera is from the
 * rig's park point. It returns a rig that builds models through WeaponFamily and takes the chosen
 * layer as a plain number.
 */
using FensaroCore.Common;
using FensaroCore.Ui;
using WhipItUp.Core;
using WhipItUp.Weapons;

namespace WhipItUp.Ui
{
    /// <summary>The one place the viewer learns the game's layer facts: which layer is free and
    /// whether the main camera will draw it. The rig takes the layer as a number and the model as
    /// a closure; the page hands it this.</summary>
    internal static class WeaponViewerScene
    {
        /// <summary>
        /// The search runs downward from 31 to 24, the top eight of Unity's 32 layers.
        /// </summary>
        private const int FirstLayer = 31;
        private const int LastLayer = 24;

        internal static IWeaponScene Make(ViewerSettings settings)
        {
            int layer = PickLayer();
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            // The camera sees the layer when its culling mask has that layer's bit set, e.g. 1 <<
            // 31 for layer 31; with no main camera the answer is false.
            bool seen = cam != null && (cam.cullingMask & (1 << layer)) != 0;
            ModLog.Verbose("WeaponViewerScene: layer " + layer + " ('" + UnityEngine.LayerMask.LayerToName(layer) + "'), main camera " +
                (cam != null ? "'" + cam.name + "' far clip " + cam.farClipPlane.ToString("0") + " m, sees the layer " + seen
                    + ", rendering path " + cam.actualRenderingPath + " (deferred ignores light masks above 4 layers)" : "none") +
                " (the rig stands " + UnityEngine.Vector3.Distance(cam != null ? cam.transform.position : UnityEngine.Vector3.zero, WeaponViewerRig.Park).ToString("0") + " m away)");
            // The model factory builds from the weapon entry's family and rank and passes the
            // coiled flag through.
            return new WeaponViewerRig((w, coiled) => WeaponFamily.CreateViewerModel(w.Family, w.Rank, coiled), layer, settings, UiKit.Track, s => ModLog.Verbose(s));
        }

        /// <summary>
        /// A layer nothing in the game has named, searched from the top down, so the rig can render
        /// on it alone; when every layer in the range is named, the top one is used anyway.
        /// </summary>
        private static int PickLayer()
        {
            // A layer counts as taken as soon as LayerToName returns any name for it.
            for (int l = FirstLayer; l >= LastLayer; l--)
            {
                if (string.IsNullOrEmpty(UnityEngine.LayerMask.LayerToName(l)))
                {
                    if (RuleLog.IsOn()) ModLog.Every("WeaponViewerScene.PickLayer:31", 2, $"WeaponViewerScene.PickLayer: returns {l} (line 31)");
                    return l;
                }
            }
            ModLog.Warn("WeaponViewerScene: layers " + LastLayer + ".." + FirstLayer + " all have names in the game - using " + FirstLayer + " ('" + UnityEngine.LayerMask.LayerToName(FirstLayer) + "'); the view may show other objects");
            // When all eight layers are named, the top one is shared with whatever the game puts
            // on it.
            return FirstLayer;
        }
    }
}
