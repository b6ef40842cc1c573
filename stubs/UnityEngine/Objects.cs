// A plain stand-in for Unity: objects, components, transforms, behaviours, renderers, the camera and attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Base of every engine object. A destroyed object compares equal to null.</summary>
    public class Object
    {
        string _name = "";
        internal bool _destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
            if (a is null && b is null) return true;
            if (a is null || b is null) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is null ? _destroyed : o is Object x && this == x;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Destroys the object at the end of the frame; refused outside play mode.</summary>
        public static void Destroy(Object obj) { if (!(obj is null) && Application.isPlaying) Host.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (!(obj is null)) Host.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            Transform t = (target as GameObject)?.transform ?? (target as Component)?.transform;
            while (t != null && t.parent != null) t = t.parent;
            if (t != null) t.gameObject._keep = true;
        }

        /// <summary>
        /// The sort mode is ignored here and objects come back in Host.Live order; Unity sorts them
        /// by instance ID when FindObjectsSortMode.InstanceID is given.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Host.Live<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Host.Live<T>().FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => Host.Live<T>().FirstOrDefault();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _keep;

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { _gameObject = this };
            _components.Add(transform);
            Host.Register(this);
        }

        /// <summary>Adds the component (and any it requires); Awake and OnEnable run at once.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!_components.Any(c => !c._destroyed && rc._type.IsInstanceOfType(c))) AddComponent(rc._type);
            var comp = (Component)Activator.CreateInstance(type, true);
            comp._gameObject = this;
            _components.Add(comp);
            if (comp is MonoBehaviour mb)
            {
                Host.Call(mb, "Awake");
                if (mb.enabled && !mb._destroyed) Host.Call(mb, "OnEnable");
            }
            return comp;
        }

        /// <summary>The first live object of that name.</summary>
        public static GameObject Find(string name) => Host.Live<GameObject>().FirstOrDefault(g => g.name == name);

        public T GetComponent<T>() => Components<T>().FirstOrDefault();

        internal IEnumerable<T> Components<T>() => _components.Where(c => !c._destroyed).OfType<T>();

        internal IEnumerable<T> InChildren<T>()
        {
            foreach (var c in Components<T>()) yield return c;
            foreach (var child in transform._children.ToArray())
                foreach (var c in child.gameObject.InChildren<T>()) yield return c;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.Components<T>().ToArray();
        public T GetComponentInChildren<T>() => _gameObject.InChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => _gameObject.InChildren<T>().ToArray();
        /// <summary>
        /// includeInactive is ignored in this stub; Unity leaves out components on inactive objects
        /// when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.InChildren<T>().ToArray();
    }

    /// <summary>Position, rotation and scale, local to the parent; position is in the world.</summary>
    public sealed class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;

        Quaternion Rotation => _parent == null ? localRotation : _parent.Rotation * localRotation;
        Vector3 LossyScale => _parent == null ? localScale : Vector3.Scale(_parent.LossyScale, localScale);
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x != 0 ? a.x / b.x : a.x, b.y != 0 ? a.y / b.y : a.y, b.z != 0 ? a.z / b.z : a.z);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.Rotation * Vector3.Scale(_parent.LossyScale, localPosition);
            set => localPosition = _parent == null ? value : Div(_parent.Rotation.Inverse * (value - _parent.position), _parent.LossyScale);
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = LossyScale;
            Quaternion rot = Rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            localRotation = p == null ? rot : p.Rotation.Inverse * rot;
            localScale = p == null ? scale : Div(scale, p.LossyScale);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);
    }

    /// <summary>A component that can be switched off: a disabled behaviour gets no Update or OnGUI.</summary>
    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                bool was = _enabled;
                _enabled = value;
                // Only switching on raises a message here: switching off calls no OnDisable,
                // unlike Unity, which calls OnDisable when a behaviour is disabled.
                if (value && !was && this is MonoBehaviour mb && !_destroyed) Host.Call(mb, "OnEnable");
            }
        }
    }

    /// <summary>Game scripts. Awake, OnEnable, Start, Update, OnGUI, OnDestroy and OnApplicationQuit
    /// are found by name, private or not.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool _started;
        public Coroutine StartCoroutine(IEnumerator routine) => Host.StartCoroutine(this, routine);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs in this stub, while Unity's CreateInstance also calls the new
        /// object's Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class YieldInstruction { }

    /// <summary>Waits this many seconds of game time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    /// <summary>A running coroutine: a stack of iterators, the innermost on top.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal object _wait;
        internal double _until;
        internal int _frame;
        internal bool _done;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
    }

    public enum SpriteDrawMode { Simple, Sliced, Tiled }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum TransparencySortMode { Default, Perspective, Orthographic, CustomAxis }

    public sealed class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>
        /// aspect is read-only here and always the screen's width over height; in Unity it can also
        /// be set.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public TransparencySortMode transparencySortMode { get; set; }
        public Vector3 transparencySortAxis { get; set; } = Vector3.up;

        /// <summary>The first enabled camera on an object tagged "MainCamera".</summary>
        public static Camera main => Host.Live<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        /// <summary>Pixels from the bottom-left of the screen; z is the distance from the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            float w = Screen.width, h = Screen.height;
            // The camera's rotation and its orthographic flag are ignored: every camera maps as an
            // axis-aligned orthographic view of half-height orthographicSize. Unity applies the
            // camera's rotation and its perspective or orthographic projection.
            return new Vector3((p.x - c.x) / (orthographicSize * aspect) * w / 2f + w / 2f,
                               (p.y - c.y) / orthographicSize * h / 2f + h / 2f, p.z - c.z);
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute(int minLines, int maxLines) { } }
    public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } public string fileName { get; set; } }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type _type;
        public RequireComponent(Type requiredComponent) { _type = requiredComponent; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    /// <summary>A static method Host.Boot runs once, before or after the first scene loads.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}
