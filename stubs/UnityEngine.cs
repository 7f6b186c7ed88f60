// Stand-in for the Unity engine core (UnityEngine): objects and components on plain state, the
// hierarchy, the MonoBehaviour messages, a frame loop, values and assets. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Objects live in plain lists and take effect at once: Scene.Step advances Time by one fixed
    /// 1/30 s frame and sends Update, and the MonoBehaviour messages are found and called by
    /// reflection.
    /// </summary>
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public class Object
    {
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }
        internal bool destroyed;

        // Unity's rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => Instantiate(original, parent, false);
        /// <summary>Copies the original's whole hierarchy with its components under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            // worldPositionStays is ignored and the copy is always parented with false; Unity
            // honours it.
            var copy = Copy(source, parent);
            copy.name = source.name + "(Clone)";
            // Every copied script gets Awake, even on an inactive object, and none gets OnEnable;
            // Unity calls Awake only on active objects and follows it with OnEnable on enabled
            // ones.
            foreach (var behaviour in copy.Behaviours()) behaviour.Send("Awake");
            if (original is GameObject) return (T)(Object)copy;
            return (T)(Object)copy.components[source.components.IndexOf((Component)(Object)original)];
        }

        private static GameObject Copy(GameObject source, Transform parent)
        {
            var copy = new GameObject(source.name, source.activeSelf);
            // MemberwiseClone copies fields as they are, so a field that points at an object
            // inside the original still points there; Unity's Instantiate redirects such
            // references to the matching copies.
            foreach (var component in source.components) copy.components.Add(component.CopyTo(copy));
            foreach (var child in source.transform.children) Copy(child.gameObject, copy.transform);
            copy.transform.SetParent(parent, false);
            return copy;
        }

        public static void Destroy(Object target)
        {
            if (target is null || target.destroyed) return;
            if (target is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in gameObject.components.ToArray()) component.Remove();
                gameObject.transform.SetParent(null, false);
                Scene.objects.Remove(gameObject);
            }
            else if (target is Component component)
            {
                component.gameObject.components.Remove(component);
                component.Remove();
            }
            // The object compares equal to null from this point on; Unity delays the destruction
            // until the end of the frame.
            target.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active;

        public GameObject(string name, params Type[] types) : this(name, true)
        {
            components.Add(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            components[0].gameObject = this;
            foreach (var type in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }
        internal GameObject(string name, bool active)
        {
            this.name = name;
            this.active = active;
            Scene.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Behaviours().Where(b => b.isActiveAndEnabled).ToList();
            active = value;
            foreach (var b in before.Where(b => !b.isActiveAndEnabled)) b.Send("OnDisable");
            foreach (var b in Behaviours().Where(b => b.isActiveAndEnabled && !before.Contains(b))) b.Send("OnEnable");
        }
        internal List<MonoBehaviour> Behaviours()
            => transform.Subtree().SelectMany(t => t.gameObject.components).OfType<MonoBehaviour>().ToList();

        public T GetComponent<T>()
        {
            foreach (var component in components) if (component is T found) return found;
            return default;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                // Awake is sent even when the GameObject is inactive; Unity delays Awake until the
                // object is first activated.
                behaviour.Send("Awake");
                if (behaviour.isActiveAndEnabled) behaviour.Send("OnEnable");
            }
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal virtual Component CopyTo(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
        internal virtual void Remove()
        {
            if (this is MonoBehaviour behaviour)
            {
                if (behaviour.isActiveAndEnabled) behaviour.Send("OnDisable");
                behaviour.Send("OnDestroy");
            }
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                bool was = isActiveAndEnabled;
                on = value;
                if (was != isActiveAndEnabled && this is MonoBehaviour b) b.Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a Unity message (Awake, OnEnable, Update, ...) if the script has one.</summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.Log($"Exception in {GetType().Name}.{message}: {e.InnerException}"); }
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        private Transform up;
        public Transform parent => up;
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// Always the world x axis whatever the rotation; Unity rotates this axis with the
        /// transform.
        /// </summary>
        public Vector3 right => Vector3.right;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            up?.children.Remove(this);
            up = parent;
            parent?.children.Add(this);
        }
        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split('/'))
                if ((found = found.children.FirstOrDefault(c => c.gameObject.name == part)) == null) return null;
            return found;
        }
        public int GetSiblingIndex() => up?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (up == null) return;
            up.children.Remove(this);
            up.children.Insert(Math.Clamp(index, 0, up.children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t.up) if (t == ancestor) return true;
            return false;
        }
        internal IEnumerable<Transform> Subtree() => new[] { this }.Concat(children.ToArray().SelectMany(c => c.Subtree()));

        internal override Component CopyTo(GameObject owner)
        {
            var copy = (Transform)base.CopyTo(owner);
            copy.children = new List<Transform>();
            copy.up = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += Vector2.Scale(shift, pivot);
            }
        }
        /// <summary>The size: the anchors' share of the parent's size plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
                var size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var change = size - (axis == Axis.Horizontal ? rect.width : rect.height);
            sizeDelta += axis == Axis.Horizontal ? new Vector2(change, 0f) : new Vector2(0f, change);
        }
    }

    /// <summary>The objects alive in the scene, and the frame loop that runs their scripts.</summary>
    public static class Scene
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        public const float FrameSeconds = 1f / 30f;

        /// <summary>One frame: time advances, then every enabled script on an active object gets Update.</summary>
        public static void Step()
        {
            Time.frameCount++;
            Time.unscaledTime += FrameSeconds;
            foreach (var behaviour in objects.ToArray().SelectMany(o => o.components.ToArray()).OfType<MonoBehaviour>())
                if (behaviour.isActiveAndEnabled) behaviour.Send("Update");
        }
        public static void Run(float seconds)
        {
            for (int frames = (int)Math.Ceiling(seconds / FrameSeconds); frames > 0; frames--) Step();
        }
        /// <summary>Destroys every object, as when the game quits.</summary>
        public static void Clear()
        {
            foreach (var o in objects.ToArray()) if (o.transform.parent is null) Object.Destroy(o);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>Where the log goes; the host chooses it.</summary>
        public static TextWriter Output { get; set; } = Console.Out;
        public static void Log(object message) => Output.WriteLine(message);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280 by 720; Unity reports the real window size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    public static class Application
    {
        /// <summary>
        /// Settable here; Unity's Application.version can only be read.
        /// </summary>
        public static string version { get; set; } = "0.8.071";
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out var asset) ? asset as T : null;
    }

    public class Texture2D : Object
    {
        /// <summary>
        /// The format and mipChain arguments are ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the image size from the PNG header; there are no pixels to keep.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            // Only PNG data is accepted, and only the width and height from its header are read;
            // Unity also decodes JPG and keeps the pixels, and here markNonReadable is ignored.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            texture.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            texture.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public class Material : Object { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 down => new Vector2(0f, -1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object other) => other is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public static float Min(params float[] values) => values.Min();
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Named by a using directive only; nothing is called on it.</summary>
    public static class SceneManager { }
}
