// Stand-in for UnityEngine's rendering, animation, camera and screen types (Unity is not available here): inert, they only keep the values set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class Shader : Object { }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var kv in source._props) _props[kv.Key] = kv.Value; }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => _props[name] = value;
    }
    public class Sprite : Object { }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, LowerCenter }
    public enum TextAlignment { Left, Center }
    public enum HorizontalWrapMode { Wrap }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Font : Object
    {
        /// <summary>
        /// The stub never raises this event, unlike Unity, which raises it when a font's texture is
        /// rebuilt.
        /// </summary>
        public static event Action<Font> textureRebuilt;
        public Material material;
        public Font() { material = new Material((Shader)null); }
        public Font(string name) : this() { this.name = name; }
        /// <summary>
        /// The size argument is ignored and only the first font name is kept, with no fallback
        /// fonts as Unity has.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "");
    }

    public class Renderer : Component
    {
        bool _enabled = true;
        Material[] _materials = new Material[0];
        public bool enabled { get => _enabled; set => _enabled = value; }
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds()
        {
            var mf = GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) return Collider.BoxToWorld(transform, mf.sharedMesh.bounds.center, mf.sharedMesh.bounds.size);
            return new Bounds(transform.position, Vector3.zero);
        }
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties._props.Clear(); foreach (var kv in _block._props) properties._props[kv.Key] = kv.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { _block._props.Clear(); foreach (var kv in properties._props) _block._props[kv.Key] = kv.Value; }
    }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }
    public class LODGroup : Component
    {
        /// <summary>
        /// No LODs can be set in this stub, so GetLODs always gives an empty array, unlike Unity,
        /// which returns the group's configured levels.
        /// </summary>
        LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public float characterSize = 1f;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public Color color = Color.white;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> _params = new Dictionary<int, object>();
        public static int StringToHash(string name)
        {
            unchecked { int h = 23; foreach (char c in name ?? "") h = h * 31 + c; return h; }
        }
        public void SetBool(string name, bool value) => _params[StringToHash(name)] = value;
        public void SetTrigger(string name) => _params[StringToHash(name)] = true;
        public void ResetTrigger(string name) => _params.Remove(StringToHash(name));
    }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                Camera any = null;
                // If no enabled camera is tagged MainCamera, this falls back to any active,
                // enabled camera, unlike Unity, which returns null.
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    any ??= c;
                }
                return any;
            }
        }
    }

    public static class ScreenCapture
    {
        // Nothing is rendered here, so the shot is a blank 1×1 PNG placeholder.
        public static void CaptureScreenshot(string filename) =>
            System.IO.File.WriteAllBytes(filename, System.Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
    }

    public static class Application
    {
        /// <summary>
        /// OpenURL does nothing here, unlike Unity, which opens the URL.
        /// </summary>
        public static void OpenURL(string url) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
