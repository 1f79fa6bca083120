// Stand-in for the Unity engine (UnityEngine): objects, components and the scene, the maths
// types, time, input, cursor, textures, and Engine, the host's per-frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        private string _name;
        internal bool destroyed;
        public HideFlags hideFlags;

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() { return _id; }

        internal Object CloneObject() { var o = (Object)MemberwiseClone(); o._id = ++_nextId; return o; }

        /// <summary>
        /// Destroys at once, children and components included, and calls OnDestroy right away.
        /// Unity's Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.parent = null;
                foreach (var c in go.components.ToArray()) Destroy(c);
                GameObject.All.Remove(go);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour) Engine.Call(c, "OnDestroy");
            }
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.All)
                if (go.InScene && (includeInactive || go.activeInHierarchy))
                    foreach (var c in go.components) if (c is T t) found.Add(t);
            return found.ToArray();
        }

        // a destroyed object compares equal to null, as in Unity
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o && this == o; }
        public override int GetHashCode() { return _id; }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = go.GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine) { Engine.StartCoroutine(this, routine); }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new();
        /// <summary>
        /// A plain world-space field: setting parent or moving the parent never changes it, unlike
        /// Unity, where children follow their parent.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation;
        /// <summary>
        /// Fixed here, not derived from rotation as in Unity.
        /// </summary>
        public Vector3 forward = new Vector3(0f, 0f, 1f);

        public Transform parent
        {
            get => _parent;
            set { _parent?.children.Remove(this); _parent = value; value?.children.Add(this); }
        }
    }

    public class Renderer : Component
    {
        public Bounds bounds;
    }

    public sealed class GameObject : Object
    {
        // every object the host created and did not destroy; item prefabs are assets, not scene objects
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        internal bool asset;
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            All.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool InScene => transform.parent == null ? !asset : transform.parent.gameObject.InScene;

        /// <summary>
        /// Only sets the flag, while Unity also calls OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            // Only Awake is called. Unity also calls OnEnable and, before the first Update, Start,
            // which nothing here ever calls.
            if (c is MonoBehaviour) Engine.Call(c, "Awake");
            return c;
        }

        // a copy of the component and its field values, on this object
        internal Component AddCopy(Component source)
        {
            var c = (Component)source.CloneObject();
            c.go = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (var c in g.components) if (c is T t) found.Add(t);
            foreach (var child in g.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized { get { float m = MathF.Sqrt(sqrMagnitude); return m > 1e-5f ? this * (1f / m) : zero; } }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public struct Quaternion { }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static Color operator *(Color c, float d) { return new Color(c.r * d, c.g * d, c.b * d, c.a * d); }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        internal bool Contains(Vector2 p) { return p.x >= x && p.x < x + width && p.y >= y && p.y < y + height; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;
        public void Encapsulate(Bounds b)
        {
            Vector3 lo = min, hi = max, blo = b.min, bhi = b.max;
            lo = new Vector3(MathF.Min(lo.x, blo.x), MathF.Min(lo.y, blo.y), MathF.Min(lo.z, blo.z));
            hi = new Vector3(MathF.Max(hi.x, bhi.x), MathF.Max(hi.y, bhi.y), MathF.Max(hi.z, bhi.z));
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }
        public bool Contains(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z;
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }
        public static float Sqrt(float f) { return MathF.Sqrt(f); }
        public static float Pow(float f, float p) { return MathF.Pow(f, p); }
        public static float Abs(float f) { return MathF.Abs(f); }
        public static float Round(float f) { return MathF.Round(f); }
        public static int RoundToInt(float f) { return (int)MathF.Round(f); }
    }

    public static class Random
    {
        private static readonly System.Random Rng = new();
        /// <summary>
        /// NextDouble stays below 1, so max itself is never returned. Unity's float Range can
        /// return max.
        /// </summary>
        public static float Range(float min, float max) { return min + (float)Rng.NextDouble() * (max - min); }
        public static Vector3 onUnitSphere
        {
            get
            {
                var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized;
                return v.sqrMagnitude > 0f ? v : new Vector3(0f, 1f, 0f);
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Advanced only by Engine.Frame's seconds argument, not by the wall clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public enum KeyCode { None, E, R, W, F6 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new(), Down = new();
        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }
    }

    public static class Application
    {
        /// <summary>
        /// Always true here, while Unity reports whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum HideFlags { None, HideAndDontSave }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default }
    public enum FontStyle { Normal, Bold, Italic }
    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { ScaleToFit }

    public class Texture : Object
    {
        internal Color[] pixels;
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        internal Texture(int width, int height) { this.width = width; this.height = height; pixels = new Color[Math.Max(0, width * height)]; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }

        private static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get { if (_white is null) { _white = new Texture2D(1, 1); _white.SetPixel(0, 0, Color.white); } return _white; }
        }

        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        public void SetPixels(Color[] colors) { Array.Copy(colors, pixels, pixels.Length); }
        public Color[] GetPixels() { return (Color[])pixels.Clone(); }
        /// <summary>
        /// Does nothing, because the pixels live only in this array. Unity's Apply uploads the
        /// changes to the GPU.
        /// </summary>
        public void Apply() { }

        // copies from the active render texture
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, src.pixels[((int)source.y + y) * src.width + (int)source.x + x]);
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Always a new texture, with no pool and no depth or format. ReleaseTemporary destroys
            // it instead of returning it to a pool.
            return new RenderTexture(width, height);
        }
        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public static class Graphics
    {
        // nearest-pixel copy of the source into the target
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A nearest-pixel copy that leaves RenderTexture.active as it was. Unity's Blit makes
            // dest the active render target.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) { return new Font { name = fontname }; }
    }

    /// <summary>
    /// The host's side of the engine: one Frame call per rendered frame steps the coroutines, then
    /// calls every live MonoBehaviour's Update and then its OnGUI. Press and Click queue the input
    /// that the next frame sees.
    /// </summary>
    public static class Engine
    {
        private sealed class Routine { internal MonoBehaviour Owner; internal IEnumerator Body; internal float ResumeAt; }
        private static readonly List<Routine> Routines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        public static void Press(KeyCode key) { Input.Pressed.Add(key); }

        /// <summary>A click at a screen point; a text field under it takes the typed text.</summary>
        public static void Click(float x, float y, string typed = null) { GUI.PendingClick = new Vector2(x, y); GUI.PendingText = typed; }

        public static void Frame(float seconds = 1f / 60f)
        {
            Time.frameCount++;
            Time.realtimeSinceStartup += seconds;
            Input.Down.Clear();
            Input.Down.UnionWith(Input.Pressed);
            Input.Pressed.Clear();

            // Coroutines are stepped before Update here, while Unity resumes them after Update.
            // They also keep running while their owner is inactive, whereas Unity stops them when
            // the object is deactivated.
            foreach (var r in Routines.ToArray())
                if (Time.realtimeSinceStartup >= r.ResumeAt) Step(r);

            var live = new List<MonoBehaviour>();
            foreach (var go in GameObject.All.ToArray())
                if (go.InScene && go.activeInHierarchy)
                    foreach (var c in go.components) if (c is MonoBehaviour mb) live.Add(mb);
            foreach (var mb in live) if (!mb.destroyed) Call(mb, "Update");

            GUI.BeginFrame();
            // OnGUI is called once per frame here. Unity may call it several times a frame, once
            // per GUI event.
            foreach (var mb in live) if (!mb.destroyed) Call(mb, "OnGUI");
            GUI.PendingClick = null;
            GUI.PendingText = null;
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            var r = new Routine { Owner = owner, Body = body };
            Routines.Add(r);
            Step(r);
        }

        private static void Step(Routine r)
        {
            if (r.Owner == null || !r.Body.MoveNext()) { Routines.Remove(r); return; }
            r.ResumeAt = Time.realtimeSinceStartup + (r.Body.Current is WaitForSeconds w ? w.seconds : 0f);
        }

        /// <summary>Calls a message method (Awake, Update, OnGUI, OnDestroy) by name, as Unity does.</summary>
        internal static void Call(Component c, string method)
        {
            var type = c.GetType();
            if (!Methods.TryGetValue((type, method), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = m;
            }
            m?.Invoke(c, null);
        }
    }
}
