// Stand-in for UnityEngine's rendering, animation, camera and screen types (Unity is not available here): inert, they only keep the values set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
        public Vector2 size { get => new Vector2(width, height); set { width = value.x; height = value.y; } }
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);
        public float xMin => MathF.Min(x, x + width);
        public float xMax => MathF.Max(x, x + width);
        public float yMin => MathF.Min(y, y + height);
        public float yMax => MathF.Max(y, y + height);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public bool Equals(Rect o) => x == o.x && y == o.y && width == o.width && height == o.height;
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        public Bounds bounds;
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = value ?? new Vector3[0]; RecalculateBounds(); } }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var kv in source._props) _props[kv.Key] = kv.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        T Get<T>(string n, T d) => _props.TryGetValue(n, out var v) && v is T t ? t : d;
        public bool HasProperty(string name) => _props.ContainsKey(name) || name == "_Color";
        public void SetColor(string name, Color value) => _props[name] = value;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetFloat(string name, float value) => _props[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => _props[name] = value;
    }

    public class Texture : Object { }
    public class Sprite : Object { }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Font : Object
    {
        public static event Action<Font> textureRebuilt;
        public Material material;
        public Font() { material = new Material((Shader)null); }
        public Font(string name) : this() { this.name = name; }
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
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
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
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Bounds WorldBounds() => sharedMesh != null ? Collider.BoxToWorld(transform, sharedMesh.bounds.center, sharedMesh.bounds.size) : base.WorldBounds();
    }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }
    public class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = lods != null ? (LOD[])lods.Clone() : new LOD[0];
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
        public FontStyle fontStyle;
        public Color color = Color.white;
        public bool richText = true;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> _params = new Dictionary<int, object>();
        public float speed = 1f;
        public static int StringToHash(string name)
        {
            unchecked { int h = 23; foreach (char c in name ?? "") h = h * 31 + c; return h; }
        }
        T Get<T>(int id, T d) => _params.TryGetValue(id, out var v) && v is T t ? t : d;
        public void SetBool(string name, bool value) => _params[StringToHash(name)] = value;
        public bool GetBool(string name) => Get(StringToHash(name), false);
        public void SetFloat(string name, float value) => _params[StringToHash(name)] = value;
        public float GetFloat(string name) => Get(StringToHash(name), 0f);
        public void SetInteger(string name, int value) => _params[StringToHash(name)] = value;
        public int GetInteger(string name) => Get(StringToHash(name), 0);
        public void SetTrigger(string name) => _params[StringToHash(name)] = true;
        public void ResetTrigger(string name) => _params.Remove(StringToHash(name));
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public static Camera main
        {
            get
            {
                Camera any = null;
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    any ??= c;
                }
                return any;
            }
        }
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        float Focal => pixelHeight * 0.5f / MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float z = MathF.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3(pixelWidth * 0.5f + l.x / z * Focal, pixelHeight * 0.5f + l.y / z * Focal, l.z);
        }
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var dir = new Vector3((pos.x - pixelWidth * 0.5f) / Focal, (pos.y - pixelHeight * 0.5f) / Focal, 1f);
            return new Ray(transform.position, transform.rotation * dir);
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class ScreenCapture
    {
        // Nothing is rendered here, so the shot is a blank 1×1 PNG placeholder.
        public static void CaptureScreenshot(string filename) =>
            System.IO.File.WriteAllBytes(filename, System.Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
    }

    public static class Application
    {
        public static void OpenURL(string url) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
