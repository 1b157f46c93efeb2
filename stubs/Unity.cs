// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): a plain stand-in with only the
// members that the Auto Kiln, its example and its tests call. Objects, the hierarchy, components and
// their Awake/Update/OnDestroy, transform maths, materials and textures as plain data, and a clock
// that the host advances. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only the bool conversion treats a destroyed object as gone; == and != stay plain reference
    /// tests here, whereas Unity overloads them so that a destroyed object also equals null.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        /// <summary>False for null and for a destroyed object.</summary>
        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        /// <summary>
        /// Only OnDestroy runs here, and only on components that woke; Unity first calls OnDisable
        /// on the enabled behaviours of an active object.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is Component component) { component.gameObject.components.Remove(component); component.Destroyed(); }
            else if (obj is GameObject gameObject) { gameObject.transform.SetParent(null, false); gameObject.Destroyed(); }
        }

        /// <summary>
        /// A deep copy of a GameObject: references that led into the original's hierarchy lead to
        /// the copy's counterparts, others stay. Public and [SerializeField] fields are copied, as
        /// Unity serializes them; the copy wakes if it is active.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            var map = new Dictionary<object, object>();
            // Only a GameObject can be copied here, because a component original gives null from
            // this cast; Unity also accepts a component and returns its counterpart in the copy.
            GameObject copy = Copy(original as GameObject, map);
            // Public readonly fields and fields of types Unity does not serialize, such as
            // dictionaries, are still copied by reference here; Unity leaves them at the copy's
            // own initial values.
            foreach (var pair in map)
                for (Type type = pair.Key.GetType(); pair.Key is Component && type != typeof(Component); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsNotSerialized)
                            field.SetValue(pair.Value, Map(field.GetValue(pair.Key), map));
            copy.name += "(Clone)";
            copy.transform.SetParent(parent, false);
            copy.Wake();
            return copy as T;
        }

        private static GameObject Copy(GameObject original, Dictionary<object, object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer, activeSelf = original.activeSelf };
            map[original] = copy;
            foreach (Component component in original.components)
                map[component] = component is Transform ? copy.transform : copy.Add(component.GetType(), false);
            foreach (Transform child in original.transform.children) Copy(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static object Map(object value, Dictionary<object, object> map)
        {
            if (value != null && map.TryGetValue(value, out object counterpart)) return counterpart;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Map(array.GetValue(i), map), i);
                return copy;
            }
            // Only arrays and generic lists get new containers, and any other object, a
            // [Serializable] class included, stays shared with the original; Unity copies a
            // serializable class by value.
            if (!(value is IList list) || !value.GetType().IsGenericType) return value;
            var copied = (IList)Activator.CreateInstance(value.GetType());
            foreach (object item in list) copied.Add(Map(item, map));
            return copied;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public enum PrimitiveType { Cylinder, Cube }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; transform = (Transform)Add(typeof(Transform), false); }

        public int layer { get; set; }
        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake runs here, once, on first activation; Unity also calls OnEnable on
        /// activation, OnDisable on deactivation and Start before a component's first Update, and
        /// this stub calls none of them.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; if (value) Wake(); }
        public T AddComponent<T>() where T : Component => (T)Add(typeof(T), true);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        /// <summary>A cube or cylinder: a MeshRenderer and a Collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Only a MeshRenderer with no material and a base Collider are added here; Unity adds
            // a MeshFilter with the mesh, its default material, and a BoxCollider for a cube or a
            // CapsuleCollider for a cylinder.
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<Collider>();
            return primitive;
        }

        /// <summary>Calls the method of that name, say Update, on each of its components.</summary>
        public void SendMessage(string methodName) { foreach (Component component in components.ToArray()) component.Call(methodName); }

        internal Component Add(Type type, bool wake)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            if (wake) Wake();
            return component;
        }

        /// <summary>Runs Awake once on each component, when its object is first active in the hierarchy.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in components.ToArray())
                if (!component.awake && !component.destroyed) { component.awake = true; component.Call("Awake"); }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Wake();
        }

        internal void Destroyed()
        {
            destroyed = true;
            foreach (Component component in components.ToArray()) component.Destroyed();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Destroyed();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awake;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public T GetComponent<T>() => owner.GetComponent<T>();

        internal void Call(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }

        internal void Destroyed()
        {
            if (destroyed) return;
            destroyed = true;
            if (awake) Call("OnDestroy");
        }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class Collider : Component { }

    public class Renderer : Component
    {
        [field: SerializeField] public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
    }

    public class MeshRenderer : Renderer { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        [field: SerializeField] public Vector3 localPosition { get; set; }
        [field: SerializeField] public Quaternion localRotation { get; set; } = Quaternion.identity;
        [field: SerializeField] public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }
        public Vector3 position => parent ? parent.TransformPoint(localPosition) : localPosition;

        /// <summary>The local values are kept as they are, relative to the new parent.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and the local values are kept; Unity with true changes
            // them so that the world position, rotation and scale stay the same.
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            point = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent ? parent.TransformPoint(point) : point;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parent) point = parent.InverseTransformPoint(point);
            point = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(point.x / localScale.x, point.y / localScale.y, point.z / localScale.z);
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => Dot(this, this);
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(axis, v) * 2f;
            return v + t * q.w + Vector3.Cross(axis, t);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            double half = degrees * Math.PI / 360.0;
            Vector3 a = axis.normalized * (float)Math.Sin(half);
            return new Quaternion(a.x, a.y, a.z, (float)Math.Cos(half));
        }

        /// <summary>Unity's order: about z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1f, 0f, 0f)) * AngleAxis(z, Vector3.forward);

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            from = from.normalized; to = to.normalized;
            Vector3 axis = Vector3.Cross(from, to);
            if (axis.sqrMagnitude < 1e-10f)
                return Vector3.Dot(from, to) > 0f ? identity : AngleAxis(180f, Math.Abs(from.x) < 0.9f ? Vector3.Cross(from, new Vector3(1f, 0f, 0f)) : Vector3.Cross(from, Vector3.up));
            return AngleAxis((float)(Math.Acos(Mathf.Clamp(Vector3.Dot(from, to), -1f, 1f)) * 180.0 / Math.PI), axis);
        }

        /// <summary>The rotation whose z axis is forward and whose y axis leans toward up.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized, r = Vector3.Cross(up, f).normalized, u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f) { float s = (float)Math.Sqrt(trace + 1f) * 2f; return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f); }
            if (r.x > u.y && r.x > f.z) { float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f; return new Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s); }
            if (u.y > f.z) { float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f; return new Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s); }
            float t = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, t / 4f, (r.y - u.x) / t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    }

    /// <summary>The game clock in seconds; the host (example, tests) advances it frame by frame.</summary>
    public static class Time
    {
        /// <summary>
        /// This clock can be set only in the stub; Unity's Time.time is read-only and advances by
        /// itself each frame.
        /// </summary>
        public static float time { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>Null when the process was started with -nographics, as Unity's flag does.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } =
            Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }

    public static class LayerMask
    {
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item" };
        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        private static readonly Shader Standard = new Shader("Standard", "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic",
            "_BumpScale", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_EmissionColor");
        internal readonly HashSet<string> properties;

        /// <summary>Stand-in only: a shader with these properties, loaded from now on.</summary>
        internal Shader(string name, params string[] properties) { this.name = name; this.properties = new HashSet<string>(properties); Loaded[name] = this; }

        public static Shader Find(string name) => Loaded.TryGetValue(name, out Shader shader) ? shader : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; }
        public string[] shaderKeywords { get; set; } = new string[0];
        public int renderQueue { get; set; } = -1;
        public bool HasProperty(string property) => shader.properties.Contains(property);
        public void SetTexture(string property, Texture texture) => Set(property, texture);
        public void SetColor(string property, Color color) => Set(property, color);
        public void SetFloat(string property, float value) => Set(property, value);
        private void Set(string property, object value) { if (HasProperty(property)) values[property] = value; }
    }

    public class Sprite : Object { }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat; pixels = new Color[width * height];
        }

        public TextureFormat format { get; }
        public static Texture2D whiteTexture { get; } = White();

        public void SetPixels(Color[] colors)
        {
            // The stub throws an InvalidOperationException here; Unity throws a UnityException for
            // a texture that is not readable.
            if (pixels == null) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            colors.CopyTo(pixels, 0);
        }

        /// <summary>makeNoLongerReadable drops the pixel copy, after which SetPixels fails.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) pixels = null; }

        private static Texture2D White()
        {
            var white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
            white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
            return white;
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// These values differ from Unity's, where Null is 4 and Vulkan is 21, and Unity's other device
    /// types are absent here.
    /// </summary>
    public enum GraphicsDeviceType { Null, Vulkan }
    public enum RenderQueue { Geometry = 2000 }
    public enum BlendMode { Zero = 0, One = 1 }
}
