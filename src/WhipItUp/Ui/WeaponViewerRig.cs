/*
 * The viewer's own little studio, parked far from the world: a camera and a light that see only
 * the rig's layer, and the shown model on that layer. Show frames the model from its bounds;
 * Render places the camera on the orbit around the model's centre and renders into the texture.
 */
using System;
using UnityEngine;

namespace WhipItUp.Ui
{
    /// <summary>
    /// Render draws nothing until Show has framed a model and Resize has made a texture, in either
    /// order. Call Dispose when done: the rig owns every object it makes and each model the factory
    /// hands it.
    /// </summary>
    internal sealed class WeaponViewerRig : IWeaponScene
    {
        /// <summary>Where the rig stands, far below the world so no game object is in view.</summary>
        internal static readonly Vector3 Park = new Vector3(0f, -5000f, 0f);

        /// <summary>
        /// Builds the model for a weapon and the coiled flag. The rig reparents what it returns and
        /// destroys it on the next Show.
        /// </summary>
        private readonly Func<WeaponInfo, bool, GameObject> _model;
        private readonly int _layer;
        private readonly ViewerSettings _settings;
        private readonly Action<string> _log;
        private readonly GameObject _root;
        private readonly Camera _camera;
        private GameObject _shown;
        private RenderTexture _texture;
        private Vector3 _centre;
        private float _radius;

        internal WeaponViewerRig(Func<WeaponInfo, bool, GameObject> model, int layer, ViewerSettings settings, Color background, Action<string> log = null)
        {
            _model = model;
            _layer = layer;
            _settings = settings ?? new ViewerSettings();
            _log = log;
            _root = new GameObject("WhipItUp_ViewerRig") { layer = layer };
            _root.transform.position = Park;
            GameObject cam = new GameObject("WhipItUp_ViewerCamera") { layer = layer };
            cam.transform.SetParent(_root.transform, false);
            _camera = cam.AddComponent<Camera>();
            // This is a one-bit mask, so layer must be 0 to 31. The camera sees only objects on
            // the rig's layer, and the light below is masked the same way.
            _camera.cullingMask = 1 << layer;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = background;
            // Disabled so Unity never renders it on its own; only the explicit call in Render
            // draws.
            _camera.enabled = false;
            GameObject light = new GameObject("WhipItUp_ViewerLight") { layer = layer };
            light.transform.SetParent(_root.transform, false);
            light.transform.rotation = Quaternion.Euler(40f, -30f, 0f);
            Light l = light.AddComponent<Light>();
            l.type = LightType.Directional;
            l.cullingMask = 1 << layer;
            Log("WeaponViewerRig: made at " + Park + " on layer " + layer);
        }

        public Texture Texture => _texture;

        public bool Show(WeaponInfo weapon, bool coiled)
        {
            // The old model goes first, so a Show that fails below leaves nothing shown. Render
            // then returns false until a later Show succeeds.
            if (_shown != null) UnityEngine.Object.Destroy(_shown);
            _shown = null;
            if (weapon == null) { Log("WeaponViewerRig: no weapon to show"); return false; }
            GameObject m = _model(weapon, coiled);
            if (m == null) { Log("WeaponViewerRig: no model for " + weapon); return false; }
            m.transform.SetParent(_root.transform, false);
            m.transform.localPosition = Vector3.zero;
            foreach (Transform t in m.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = _layer;
            // The bounds start as a point at the pivot, but the first renderer replaces them. So
            // the pivot only counts when there is no renderer at all, and the radius then falls to
            // its 0.05 floor.
            Bounds b = new Bounds(m.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in m.GetComponentsInChildren<Renderer>(true))
            {
                if (!any) b = r.bounds; else b.Encapsulate(r.bounds);
                any = true;
            }
            _shown = m;
            _centre = b.center;
            // This is half the box diagonal: a 2 by 0.2 by 0.2 m box has extents (1, 0.1, 0.1) and
            // so a radius of about 1.01 m.
            _radius = Math.Max(0.05f, b.extents.magnitude);
            Log("WeaponViewerRig: showing " + weapon + (coiled ? " coiled" : "") + ", bounds " + b.size.ToString("F3") + " m, framed on radius " + _radius.ToString("0.000") + " m");
            return true;
        }

        public bool Resize(int width, int height)
        {
            if (width < 1 || height < 1) return false;
            // At the same size it makes no new texture and returns false. Otherwise the old
            // texture is released and destroyed before its replacement is made.
            if (_texture != null && _texture.width == width && _texture.height == height) return false;
            if (_texture != null) { _texture.Release(); UnityEngine.Object.Destroy(_texture); }
            _texture = new RenderTexture(width, height, 24) { name = "WhipItUp_Viewer" };
            _texture.Create();
            _camera.targetTexture = _texture;
            _camera.aspect = width / (float)height;
            Log("WeaponViewerRig: texture " + width + "x" + height);
            return true;
        }

        public bool Render(float yaw, float pitch, float zoom, float panX, float panY, float panZ)
        {
            if (_shown == null || _texture == null) return false;
            // At zoom 1 the model's bounding sphere, with the margin around it, fills the view height.
            float half = _camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
            float fit = _radius * (1f + _settings.Margin);
            // Example: a 60 degree field of view gives half = 30 degrees and sine 0.5. Radius 1
            // and margin 0.1 give fit 1.1, so distance is 2.2 at zoom 1 and 1.1 at zoom 2. Zoom is
            // floored at 0.01.
            float distance = fit / Mathf.Sin(half) / Math.Max(0.01f, zoom);
            Quaternion q = Quaternion.Euler(pitch, yaw, 0f);
            // Pan is in world axes, in units of twice fit, so a pan of 0.5 on one axis moves the
            // look point by fit.
            Vector3 look = _centre + new Vector3(panX, panY, panZ) * (2f * fit);
            _camera.transform.rotation = q;
            _camera.transform.position = look - q * Vector3.forward * distance;
            // The clip planes reach twice fit either side of the look point, with near at least
            // 0.01. Distance 2.2 and fit 1.1 give near 0.01 and far 4.4.
            _camera.nearClipPlane = Math.Max(0.01f, distance - fit * 2f);
            _camera.farClipPlane = distance + fit * 2f;
            _camera.Render();
            return true;
        }

        public void Dispose()
        {
            if (_texture != null) { _texture.Release(); UnityEngine.Object.Destroy(_texture); }
            _texture = null;
            // Destroying the root takes the camera, the light and any shown model with it, since
            // all are its children.
            UnityEngine.Object.Destroy(_root);
            Log("WeaponViewerRig: disposed");
        }

        private void Log(string s)
        {
            if (_log != null) _log(s);
        }
    }
}
