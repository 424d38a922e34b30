// Stand-in for the Unity engine, written from the game's calls: the object model (objects that
// read as null once destroyed, GameObjects with components, behaviours, assets) and the attributes
// the scripts carry. The lifecycle itself runs in Engine.cs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;
        private readonly int _instanceId = ++_nextInstanceId;
        internal bool _destroyed;

        private string _name;

        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _instanceId;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _instanceId;
        public override string ToString() => (name ?? "") + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj, float t = 0f) => Engine.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => Engine.DontDestroyOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => Engine.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Engine.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Engine.Instantiate(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Engine.Instantiate(original, parent, false, position, rotation);

        public static T FindFirstObjectByType<T>() where T : Object => Engine.FindFirst<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => Engine.FindFirst<T>(findObjectsInactive == FindObjectsInactive.Include);
        /// <summary>
        /// In both overloads sortMode is not read and the order is whatever Engine.FindAll returns,
        /// unlike Unity, which sorts by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.FindAll<T>(false, false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Engine.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, false).ToArray();
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        /// <summary>The scene a root object stands in; null for an asset (a prefab).</summary>
        internal Engine.SceneData _scene;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Engine.Register(this);
            Engine.AddComponentGroup(this, rect ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept here, while Unity accepts only 0 to 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(Root._scene);

        internal GameObject Root { get { Transform t = transform; while (t.parent != null) t = t.parent; return t.gameObject; } }
        internal bool IsAsset => Root._scene == null;

        public void SetActive(bool value) => Engine.SetActive(this, value);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => Engine.AddComponentGroup(this, componentType);

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
                if (c is T t && !c._destroyed) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in _components)
                if (c is T t && !c._destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform._children.ToArray())
                Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal bool _awoken;
        internal bool _started;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool _enabled = true;
        internal bool _live;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Engine.OnEnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
    }

    /// <summary>A data asset: it stands in no scene and gets no frame calls.</summary>
    public class ScriptableObject : Object
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped, and Tooltip, Range and ColorUsage below drop their arguments
        /// too, whereas Unity's attributes keep them in public fields that the inspector reads.
        /// </summary>
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ColorUsageAttribute : Attribute
    {
        public ColorUsageAttribute(bool showAlpha, bool hdr) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] Types;
        public RequireComponent(Type requiredComponent) { Types = new[] { requiredComponent }; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { Types = new[] { requiredComponent, requiredComponent2 }; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType LoadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { LoadType = loadType; }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}
