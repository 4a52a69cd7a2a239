// Stand-in for the Unity engine (UnityEngine and UnityEngine.Rendering), which is a host program and
// not here: objects, components and a transform tree, with the MonoBehaviour messages sent by name as
// the engine sends them. Nothing is drawn. Only the members that the plugins call are here, plus what
// the host's part needs to drive them (marked "Host side").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;
        private string _name;

        public virtual string name { get => _name; set => _name = value; }

        // A destroyed object compares equal to null and counts as false, as in the engine.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) => a ? (bool)b && ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroy acts at once in this stub: OnDestroy runs, and the object, its components and
        /// its children read as null straight after the call, with the object already taken from
        /// its parent; Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj)
            {
                obj.OnDestroyed();
            }
        }

        internal virtual void OnDestroyed()
        {
            _destroyed = true;
        }

        // A deep copy of the original's object tree under parent: components keep their state, a
        // MonoBehaviour its public fields (as the engine serializes them), and references into the
        // copied tree point at the copies.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.CopyTree(source, parent, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
            {
                if (pair.Key is Component c && !(c is Transform))
                {
                    map[c] = ((GameObject)map[c.gameObject]).Attach((Component)Activator.CreateInstance(c.GetType(), true));
                }
            }
            foreach (KeyValuePair<Object, Object> pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
            {
                for (Type t = pair.Key.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Unity also copies a script's private fields marked with SerializeField;
                        // in this stub every private field of a script keeps the value its
                        // constructor gave.
                        bool script = typeof(MonoBehaviour).IsAssignableFrom(t);
                        if (t != typeof(MonoBehaviour) && (f.IsPublic || !script))
                        {
                            f.SetValue(pair.Value, CopyValue(f.GetValue(pair.Key), map));
                        }
                    }
                }
            }
            MonoBehaviour.WakeAll();
            return (T)map[original];
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && map.TryGetValue(o, out Object mapped)) return mapped;
            // Only Transform arrays have their entries mapped to the copies in this stub. Any
            // other array or list is shared with the original. Unity gives the copy its own array
            // or list and also remaps Object references inside them.
            if (value is Transform[] bones) return bones.Select(b => (Transform)CopyValue(b, map)).ToArray();
            // Serializable plain classes are copied by value, one level deep.
            if (value != null && !(value is Object) && value.GetType().IsClass && value.GetType().IsSerializable && !(value is string) && !(value is Array))
            {
                return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            }
            return value;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        /// <summary>
        /// Host side: a prefab asset lies outside the scene, so its scripts get no messages until a
        /// copy of it is instantiated. Read on the root.
        /// </summary>
        public bool isPrefabAsset;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
        }

        public Transform transform { get; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool inScene => !transform.root.gameObject.isPrefabAsset;

        /// <summary>
        /// No OnEnable or OnDisable message is sent in this stub, unlike Unity; activating an
        /// object only lets scripts that have not yet run Awake receive it.
        /// </summary>
        public void SetActive(bool value)
        {
            _activeSelf = value;
            MonoBehaviour.WakeAll();
        }

        public Component AddComponent(Type type)
        {
            Component component = Attach((Component)Activator.CreateInstance(type, true));
            MonoBehaviour.WakeAll();
            return component;
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.live.Add(behaviour);
            }
            return component;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c));
        public Component GetComponentInChildren(Type type) => transform.GetComponentInChildren(type);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => transform.GetComponentsInChildren(type, includeInactive);

        internal static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { _activeSelf = source._activeSelf };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            copy.transform.SetParent(parent, false);
            foreach (Component c in source.components.Where(c => !(c is Transform)))
            {
                map[c] = null;
            }
            foreach (Transform child in source.transform.children.ToList())
            {
                CopyTree(child.gameObject, copy.transform, map);
            }
            return copy;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Component c in components.ToList())
            {
                Destroy(c);
            }
            foreach (Transform child in transform.children.ToList())
            {
                Destroy(child.gameObject);
            }
            transform.SetParent(null, true);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component found = t.gameObject.activeInHierarchy ? t.GetComponent(type) : null;
                if (found != null) return found;
            }
            return null;
        }

        public Component GetComponentInChildren(Type type) => GetComponentsInChildren(type, false).FirstOrDefault();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            Collect(transform, type, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect(Transform t, Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.Where(c => type.IsInstanceOfType(c)));
            foreach (Transform child in t.children)
            {
                Collect(child, type, includeInactive, found);
            }
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.components.Remove(this);
        }
    }

    public enum Space
    {
        World,
        Self
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;
        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        private Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set => localPosition = parent == null ? value : Vector3.Scale(Quaternion.Inverse(parent.rotation) * (value - parent.position), Vector3.Inverse(parent.lossyScale));
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public void Translate(Vector3 translation, Space relativeTo)
        {
            position += relativeTo == Space.Self ? rotation * translation : translation;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Turning this off only stops Start and Update in this stub; Unity also sends OnDisable
        /// and OnEnable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private bool _awoken;
        private bool _started;

        // Awake once the script's object is active in the scene.
        internal static void WakeAll()
        {
            foreach (MonoBehaviour b in live.ToList())
            {
                if (b && !b._awoken && b.gameObject.activeInHierarchy && b.gameObject.inScene)
                {
                    b._awoken = true;
                    b.Send("Awake");
                }
            }
        }

        // One frame: Start before a script's first Update, then Update for each enabled script
        // whose object is active in the scene.
        internal static void RunFrame()
        {
            live.RemoveAll(b => !b);
            WakeAll();
            // Only Start and Update are sent in this stub; a Unity frame also sends FixedUpdate
            // and LateUpdate.
            foreach (MonoBehaviour b in live.ToList())
            {
                if (b && b._awoken && b.enabled && b.gameObject.activeInHierarchy)
                {
                    if (!b._started)
                    {
                        b._started = true;
                        b.Send("Start");
                    }
                    b.Send("Update");
                }
            }
        }

        private void Send(string message)
        {
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
        }

        internal override void OnDestroyed()
        {
            if (_awoken)
            {
                Send("OnDestroy");
            }
            base.OnDestroyed();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }

        /// <summary>Host side: advances the clock by one frame and runs that frame.</summary>
        public static void Step(float deltaTime)
        {
            time += deltaTime;
            MonoBehaviour.RunFrame();
        }
    }

    public class Mesh : Object
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The getter hands out the stored array itself in this stub, so changing its entries
        /// changes the renderer; Unity returns a new copy on each read.
        /// </summary>
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                // IDs in this stub are 1, 2, 3 and so on, in the order that names are first asked
                // for, so they depend on call order; Unity uses other numbers, which are likewise
                // fixed per name for the session.
                ids[name] = id = ids.Count + 1;
            }
            return id;
        }
    }

    public class Material : Object
    {
        private readonly HashSet<int> _shaderProperties;
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        /// <summary>Host side: a material whose shader has these properties.</summary>
        public Material(params string[] shaderProperties)
        {
            _shaderProperties = new HashSet<int>(shaderProperties.Select(Shader.PropertyToID));
        }

        public Material(Material source)
        {
            name = source.name;
            _shaderProperties = new HashSet<int>(source._shaderProperties);
            _values = new Dictionary<int, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
            renderQueue = source.renderQueue;
        }

        /// <summary>
        /// This starts at a fixed 2000 in this stub; in Unity a material with no queue of its own
        /// reports its shader's queue.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(int nameID) => _shaderProperties.Contains(nameID);
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 value) => _values[Shader.PropertyToID(name)] = value;
        public Vector4 GetVector(string name) => Get<Vector4>(Shader.PropertyToID(name));
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        /// <summary>
        /// A property that was never set reads as the type's default in this stub, such as 0, or a
        /// colour with every channel at zero; Unity reads an unset property from its shader's
        /// default.
        /// </summary>
        private T Get<T>(int nameID) => _values.TryGetValue(nameID, out object v) ? (T)v : default(T);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        // Equal within a small tolerance, as in the engine.
        public static bool operator ==(Vector3 a, Vector3 b) => (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z) < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode();
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Inverse(Vector3 v) => new Vector3(1f / v.x, 1f / v.y, 1f / v.z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3}, {2:F3})", x, y, z);
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public static Color cyan => new Color(0f, 1f, 1f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class ColorUtility
    {
        private static readonly Dictionary<string, string> names = new Dictionary<string, string>
        {
            { "red", "F00" }, { "cyan", "0FF" }, { "aqua", "0FF" }, { "blue", "00F" }, { "darkblue", "0000A0" },
            { "lightblue", "ADD8E6" }, { "purple", "800080" }, { "yellow", "FF0" }, { "lime", "0F0" },
            { "fuchsia", "F0F" }, { "magenta", "F0F" }, { "white", "FFF" }, { "silver", "C0C0C0" },
            { "grey", "808080" }, { "gray", "808080" }, { "black", "000" }, { "orange", "FFA500" },
            { "brown", "A52A2A" }, { "maroon", "800000" }, { "green", "008000" }, { "olive", "808000" },
            { "navy", "000080" }, { "teal", "008080" }
        };

        // #RGB, #RGBA, #RRGGBB, #RRGGBBAA or a colour name; alpha is 1 when not given.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default(Color);
            string hex;
            if (string.IsNullOrEmpty(htmlString))
            {
                return false;
            }
            if (htmlString[0] == '#')
            {
                hex = htmlString.Substring(1);
            }
            else if (!names.TryGetValue(htmlString.ToLowerInvariant(), out hex))
            {
                return false;
            }
            if (!new[] { 3, 4, 6, 8 }.Contains(hex.Length) || !hex.All(Uri.IsHexDigit))
            {
                return false;
            }
            if (hex.Length <= 4)
            {
                hex = string.Concat(hex.Select(c => new string(c, 2)));
            }
            hex = hex.Length == 6 ? hex + "FF" : hex;
            float[] channels = Enumerable.Range(0, 4).Select(i => Convert.ToInt32(hex.Substring(i * 2, 2), 16) / 255f).ToArray();
            color = new Color(channels[0], channels[1], channels[2], channels[3]);
            return true;
        }
    }

    public static class Mathf
    {
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float PingPong(float t, float length)
        {
            float repeated = t - (float)Math.Floor(t / (length * 2f)) * length * 2f;
            return length - Math.Abs(repeated - length);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }
}
