// Stand-in for the Unity engine (UnityEngine): the object model, transforms, the frame loop and
// the plain data types the plugin uses. Nothing is drawn; textures, sprites and fonts only hold data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float this[int i] { get => i == 0 ? x : y; set { if (i == 0) x = value; else y = value; } }
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode();
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static float Distance(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
        public bool Overlaps(Rect o) => o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => r.GetHashCode() ^ a.GetHashCode();
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    // Kept as Euler angles: nothing here rotates a point.
    public struct Quaternion
    {
        public Vector3 eulerAngles;
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1E-45f * 8f);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, PageUp = 280, PageDown,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum FontStyle { Normal, Bold, Italic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Object
    {
        internal bool destroyed;
        string ownName;

        public virtual string name { get => ownName; set => ownName = value; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => base.GetHashCode();

        // Done at the end of the frame, as Unity does.
        public static void Destroy(Object o)
        {
            if (o)
            {
                Engine.pending.Add(o);
            }
        }

        /// <summary>
        /// Empty here, since no scenes load; Unity moves the object to a scene kept across loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// A shallow copy: a copied GameObject shares its transform and component list and is not
        /// added to the frame loop, while Unity clones the whole hierarchy with new components and
        /// wakes them.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();

        protected virtual Object Copy() => (Object)MemberwiseClone();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            Engine.objects.Add(this);
            foreach (Type t in types.Where(t => t != typeof(RectTransform) && t != typeof(Transform)))
            {
                AddComponent(t);
            }
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        // Awake runs as the component is added.
        public Component AddComponent(Type t)
        {
            // OnEnable and Start are never called in this stub, here or when an object or
            // behaviour is turned back on; Unity calls OnEnable right after Awake and Start before
            // the first Update.
            Component c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();

        // The live components that take part: behaviours only while enabled.
        internal IEnumerable<Component> Enabled => components.Where(c => c && (!(c is Behaviour b) || b.enabled));
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            void Walk(GameObject g)
            {
                if (includeInactive || g.activeInHierarchy)
                {
                    found.AddRange(g.components.Where(c => c).OfType<T>());
                    foreach (Transform child in g.transform.children)
                    {
                        Walk(child.gameObject);
                    }
                }
            }
            Walk(this);
            return found.ToArray();
        }

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            active = value;
            // Only deactivation sends messages here. Activating calls neither OnEnable nor a
            // pending Awake, both of which Unity sends.
            if (was && !value)
            {
                Engine.Disable(this);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on && !value && gameObject.activeInHierarchy)
                {
                    (this as MonoBehaviour)?.Call("OnDisable");
                }
                on = value;
            }
        }

        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Unity's messages are found by name, private ones included.
        internal void Call(string message)
        {
            Type t = GetType();
            if (!methods.TryGetValue((t, message), out MethodInfo m))
            {
                for (Type s = t; s != null && m == null; s = s.BaseType)
                {
                    m = s.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                methods[(t, message)] = m;
            }
            m?.Invoke(this, null);
        }
    }

    public class Transform : Component, IEnumerable
    {
        Transform up;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
        public Quaternion localRotation { get; set; }
        public Transform parent { get => up; set => SetParent(value); }

        /// <summary>
        /// worldPositionStays is ignored, and positions are stored per transform, so moving a
        /// parent never moves its children, unlike Unity.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            up?.children.Remove(this);
            up = p;
            p?.children.Add(this);
        }

        /// <summary>
        /// Only direct children are searched, and a name containing slashes is not split into a
        /// path as Unity's Find does.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
        public void SetAsFirstSibling() => Move(0);
        public void SetAsLastSibling() => Move(up == null ? 0 : up.children.Count - 1);

        void Move(int index)
        {
            if (up != null)
            {
                up.children.Remove(this);
                up.children.Insert(index, this);
            }
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f), anchoredPosition;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        RectTransform Up => parent as RectTransform;

        // A root takes the screen, over its canvas's scale factor.
        public Rect rect
        {
            get
            {
                Vector2 size = Up == null ? new Vector2(Screen.width, Screen.height) / Scale : Vector2.Scale(anchorMax - anchorMin, Up.rect.size) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        internal float Scale
        {
            get
            {
                RectTransform root = this;
                while (root.Up != null)
                {
                    root = root.Up;
                }
                UI.CanvasScaler scaler = root.GetComponent<UI.CanvasScaler>();
                return scaler ? scaler.scaleFactor : 1f;
            }
        }

        // A point of this rect (from its pivot) in screen pixels; a root is centred on the screen.
        internal Vector2 ToScreen(Vector2 local)
        {
            // Rotation and scale of transforms are not applied, only the canvas scale factor;
            // Unity's corners include both.
            if (Up == null)
            {
                return new Vector2(Screen.width / 2f, Screen.height / 2f) + local * Scale;
            }
            Rect p = Up.rect;
            Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return Up.ToScreen(new Vector2(p.x, p.y) + Vector2.Scale(anchor, p.size) + anchoredPosition + local);
        }

        // Screen pixels: bottom left, top left, top right, bottom right.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            for (int i = 0; i < 4; i++)
            {
                Vector2 p = ToScreen(new Vector2(i == 2 || i == 3 ? r.xMax : r.xMin, i == 1 || i == 2 ? r.yMax : r.yMin));
                corners[i] = new Vector3(p.x, p.y, 0f);
            }
        }

        internal void SetSize(int axis, float size)
        {
            Vector2 parentSize = Up == null ? rect.size : Up.rect.size;
            sizeDelta[axis] = size - parentSize[axis] * (anchorMax[axis] - anchorMin[axis]);
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = (screenPoint - rect.ToScreen(Vector2.zero)) / rect.Scale;
            return true;
        }
    }

    public class Camera : Behaviour { }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;

        public static void ForceUpdateCanvases()
        {
            foreach (Canvas c in Object.FindObjectsOfType<Canvas>().Where(c => c.transform.parent == null))
            {
                UI.LayoutRebuilder.Run((RectTransform)c.transform);
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true, interactable = true;
    }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        public readonly int width, height;
        Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        /// <summary>
        /// The array is taken whatever its length; Unity throws when it does not match the
        /// texture's pixel count.
        /// </summary>
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new Sprite { texture = texture, rect = rect, border = border };
    }

    // Shader values are kept, nothing is drawn.
    public sealed class Material : Object
    {
        Dictionary<string, Vector4> values = new Dictionary<string, Vector4>();

        public void SetFloat(string key, float v) => values[key] = new Vector4(v, 0f, 0f, 0f);
        public void SetVector(string key, Vector4 v) => values[key] = v;

        protected override Object Copy()
        {
            Material m = (Material)base.Copy();
            m.values = new Dictionary<string, Vector4>(values);
            return m;
        }
    }

    public sealed class Font : Object
    {
        public Font(string name) => this.name = name;
    }

    public static class Resources
    {
        /// <summary>
        /// A new Font named after the path on each call, and a T other than Font fails the cast,
        /// whereas Unity returns its one shared built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)(Object)new Font(path);
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static void SetResolution(int w, int h, bool fullscreen)
        {
            // The size changes at once and fullscreen is ignored; in Unity the switch takes effect
            // when the current frame ends.
            width = w;
            height = h;
        }
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
    }

    // Characters typed this frame, read by the focused input field.
    public static class Input
    {
        /// <summary>
        /// Settable so the host can type; Unity's is read-only and filled from the keyboard each
        /// frame.
        /// </summary>
        public static string inputString { get; set; } = "";
    }

    // One frame: queued events, Update, LateUpdate, layout, then the destroys; the clock moves by Step.
    public static class Engine
    {
        public const float Step = 0.0625f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pending = new List<Object>();
        static readonly Queue<Action> events = new Queue<Action>();

        public static void Post(Action a) => events.Enqueue(a);

        public static void Frame()
        {
            Time.unscaledDeltaTime = Step;
            while (events.Count > 0)
            {
                events.Dequeue()();
            }
            Each("Update");
            Each("LateUpdate");
            Canvas.ForceUpdateCanvases();
            Flush();
        }

        // The game's exit: every object goes.
        public static void Quit()
        {
            foreach (GameObject g in objects.Where(g => g.transform.parent == null).ToList())
            {
                Object.Destroy(g);
            }
            Flush();
        }

        static void Each(string message)
        {
            List<MonoBehaviour> all = new List<MonoBehaviour>();
            foreach (GameObject g in objects.Where(g => g.transform.parent == null).ToList())
            {
                all.AddRange(g.GetComponentsInChildren<MonoBehaviour>(false));
            }
            foreach (MonoBehaviour b in all)
            {
                if (b && b.isActiveAndEnabled)
                {
                    b.Call(message);
                }
            }
        }

        internal static void Disable(GameObject g)
        {
            foreach (MonoBehaviour b in g.GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.enabled && Within(b.gameObject, g)))
            {
                b.Call("OnDisable");
            }
        }

        // Active up to top, whatever top's own state.
        static bool Within(GameObject g, GameObject top) => g == top || g.activeSelf && Within(g.transform.parent.gameObject, top);

        static void Flush()
        {
            while (pending.Count > 0)
            {
                List<Object> now = pending.ToList();
                pending.Clear();
                foreach (Object o in now)
                {
                    Kill(o);
                }
            }
        }

        static void Kill(Object o)
        {
            if (!o)
            {
                return;
            }
            if (o is GameObject g)
            {
                if (g.activeInHierarchy)
                {
                    Disable(g);
                }
                foreach (Transform t in Enumerable.Reverse(g.GetComponentsInChildren<Transform>(true)))
                {
                    foreach (Component c in t.gameObject.components)
                    {
                        (c as MonoBehaviour)?.Call("OnDestroy");
                        c.destroyed = true;
                    }
                    t.gameObject.destroyed = true;
                    objects.Remove(t.gameObject);
                }
                g.transform.SetParent(null);
                return;
            }
            if (o is Component comp)
            {
                if (comp is Behaviour b && b.isActiveAndEnabled)
                {
                    (b as MonoBehaviour)?.Call("OnDisable");
                }
                (comp as MonoBehaviour)?.Call("OnDestroy");
                comp.gameObject.components.Remove(comp);
            }
            o.destroyed = true;
        }
    }
}
