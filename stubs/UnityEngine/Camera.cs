// Stand-in for Unity's cameras, lights and render textures, not the real engine; it holds only
// what this project calls. Nothing is rendered: Render counts the frames it was asked for.
namespace UnityEngine
{
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }

    public sealed class RenderTexture : Texture
    {
        public int depth;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Camera : Behaviour
    {
        public int cullingMask = -1;
        public float farClipPlane = 1000f;
        public float nearClipPlane = 0.3f;
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = Color.black;
        public RenderTexture targetTexture;
        public RenderingPath actualRenderingPath = RenderingPath.Forward;
        public int Renders { get; private set; }

        /// <summary>The first live camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsOfType<Camera>()) if (c.isActiveAndEnabled && c.tag == "MainCamera") return c;
                return null;
            }
        }

        public void Render() => Renders++;
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Directional;
        public float intensity = 1f;
        public Color color = Color.white;
        public int cullingMask = -1;
    }
}
