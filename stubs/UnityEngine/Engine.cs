// Stand-in for the Unity engine, written from the game's calls: the runtime that the engine would
// run itself. It calls the scripts' lifecycle methods by name, runs coroutines and the frame loop,
// destroys at the end of the frame, clones hierarchies, finds objects and loads scenes that the
// host (the Player) registered by name. No game rule lives here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        internal sealed class SceneData
        {
            public string name;
            public int handle;
            public bool isLoaded = true;
            public readonly List<GameObject> roots = new List<GameObject>();
        }

        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> _pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<string, Action> _sceneBuilders = new Dictionary<string, Action>();
        private static readonly List<SceneData> _loaded = new List<SceneData>();
        private static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> _pendingLoads = new List<(string, LoadSceneMode, AsyncOperation)>();
        private static readonly List<(SceneData scene, AsyncOperation op)> _pendingUnloads = new List<(SceneData, AsyncOperation)>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        private static SceneData _active;
        private static SceneData _building;
        private static SceneData _dontDestroy;
        private static int _suspended;
        private static bool _buildingAsset;
        private static int _nextSceneHandle;

        /// <summary>Seconds of one frame when the host steps without saying.</summary>
        public const float DefaultFrameSeconds = 1f / 60f;

        /// <summary>Called when the game asks to quit.</summary>
        public static event Action QuitRequested;

        /// <summary>Frames run so far.</summary>
        internal static int FrameCount { get; private set; }

        // ---------------- host API ----------------

        /// <summary>Registers a scene under the name the game loads it by; build creates its objects.</summary>
        public static void RegisterScene(string sceneName, Action build) => _sceneBuilders[sceneName] = build;

        internal static bool HasScene(string sceneName) => sceneName != null && _sceneBuilders.ContainsKey(sceneName);

        /// <summary>Builds an asset (a prefab): its objects stand in no scene and get no lifecycle calls.</summary>
        public static GameObject BuildPrefab(Func<GameObject> build)
        {
            bool was = _buildingAsset;
            _buildingAsset = true;
            _suspended++;
            try { return build(); }
            finally { _suspended--; _buildingAsset = was; }
        }

        /// <summary>Runs one frame: Start, Update, coroutines, LateUpdate, then end-of-frame work.</summary>
        public static void Step(float seconds = DefaultFrameSeconds)
        {
            // No FixedUpdate is called and no physics step runs in this frame, unlike Unity's
            // player loop.
            Time.Advance(seconds);
            InputSystem.InputState.BeginFrame();
            foreach (MonoBehaviour b in _behaviours.ToArray())
            {
                if (b._destroyed || b._started || !b._awoken || !b.isActiveAndEnabled) continue;
                b._started = true;
                Call(b, "Start");
            }
            foreach (MonoBehaviour b in _behaviours.ToArray())
                if (!b._destroyed && b._started && b.isActiveAndEnabled) Call(b, "Update");
            foreach (Video.VideoPlayer vp in FindAll<Video.VideoPlayer>(false, false))
                if (vp.enabled) vp.Tick(seconds);
            foreach (Coroutine c in _coroutines.ToArray())
                if (!c.done) Advance(c);
            foreach (MonoBehaviour b in _behaviours.ToArray())
                if (!b._destroyed && b._started && b.isActiveAndEnabled) Call(b, "LateUpdate");
            EndFrame();
            FrameCount++;
        }

        internal static void Quit() => QuitRequested?.Invoke();

        /// <summary>Ends the run as the engine quits: every scene is unloaded, so its behaviours get OnDisable and OnDestroy.</summary>
        public static void Shutdown()
        {
            // No OnApplicationQuit is sent before these unloads, unlike Unity, which sends it to
            // every behaviour when it quits.
            foreach (SceneData s in _loaded.ToArray()) UnloadNow(s);
            if (_dontDestroy != null) foreach (GameObject root in _dontDestroy.roots.ToArray()) DestroyNow(root);
        }

        // ---------------- objects and components ----------------

        internal static void Register(GameObject go)
        {
            _objects.Add(go);
            if (_buildingAsset) return;
            SceneData scene = _building ?? ActiveOrDefault();
            go._scene = scene;
            scene.roots.Add(go);
        }

        private static SceneData ActiveOrDefault()
        {
            if (_active == null)
            {
                _active = new SceneData { name = "Untitled", handle = ++_nextSceneHandle };
                _loaded.Add(_active);
            }
            return _active;
        }

        internal static Component AddComponentGroup(GameObject go, Type type)
        {
            var added = new List<Component>();
            _suspended++;
            Component result;
            try { result = AddWithRequirements(go, type, added, new HashSet<Type>()); }
            finally { _suspended--; }
            foreach (Component c in added) Refresh(c);
            return result;
        }

        private static Component AddWithRequirements(GameObject go, Type type, List<Component> added, HashSet<Type> inProgress)
        {
            inProgress.Add(type);
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type t in req.Types)
                    if (t != null && !inProgress.Contains(t) && FindComponent(go, t) == null)
                        AddWithRequirements(go, t, added, inProgress);
            if (typeof(Transform).IsAssignableFrom(type) && go.transform != null)
                return go.transform;
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = go;
            if (c is Transform t0) go.transform = t0;
            go._components.Add(c);
            if (c is MonoBehaviour mb && !_buildingAsset) _behaviours.Add(mb);
            added.Add(c);
            return c;
        }

        private static Component FindComponent(GameObject go, Type t)
        {
            foreach (Component c in go._components)
                if (t.IsInstanceOfType(c) && !c._destroyed) return c;
            return null;
        }

        /// <summary>Brings a component's Awake/OnEnable/OnDisable in line with its object's state.</summary>
        private static void Refresh(Component c)
        {
            if (_suspended > 0 || c._destroyed || c.gameObject.IsAsset) return;
            bool active = c.gameObject.activeInHierarchy;
            if (!c._awoken)
            {
                if (!active) return;
                c._awoken = true;
                Call(c, "Awake");
                if (c._destroyed) return;
            }
            if (c is Behaviour b)
            {
                bool live = b.enabled && c.gameObject.activeInHierarchy;
                if (live && !b._live) { b._live = true; Call(c, "OnEnable"); }
                else if (!live && b._live) { b._live = false; Call(c, "OnDisable"); }
            }
        }

        private static void RefreshHierarchy(GameObject go)
        {
            foreach (Component c in go._components.ToArray()) Refresh(c);
            if (!go.activeInHierarchy) StopCoroutinesOf(go);
            foreach (Transform child in go.transform._children.ToArray()) RefreshHierarchy(child.gameObject);
        }

        internal static void OnEnabledChanged(Behaviour b) => Refresh(b);

        internal static void SetActive(GameObject go, bool value)
        {
            if (go._activeSelf == value) return;
            go._activeSelf = value;
            RefreshHierarchy(go);
        }

        internal static void Reparent(Transform t, Transform parent)
        {
            GameObject go = t.gameObject;
            SceneData scene = go.Root._scene;
            if (t._parent != null) t._parent._children.Remove(t);
            else scene?.roots.Remove(go);
            t._parent = parent;
            if (parent != null)
            {
                parent._children.Add(t);
                go._scene = null;
            }
            else
            {
                go._scene = scene;
                scene?.roots.Add(go);
            }
            RefreshHierarchy(go);
        }

        // ---------------- lifecycle calls by name ----------------

        internal static void Call(Object target, string method)
        {
            MethodInfo m = FindMethod(target.GetType(), method);
            if (m == null) return;
            // A message that returns IEnumerator, such as a Start written as a coroutine, only
            // gets its enumerator created here and none of its body runs, whereas Unity runs such
            // a Start as a coroutine.
            Invoke(() => m.Invoke(target, null));
        }

        private static void Invoke(Action action)
        {
            try { action(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static MethodInfo FindMethod(Type type, string method)
        {
            if (_methods.TryGetValue((type, method), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            _methods[(type, method)] = found;
            return found;
        }

        /// <summary>Awakens a freshly loaded or cloned hierarchy, object by object.</summary>
        private static void Awaken(GameObject go, bool validate)
        {
            if (go._destroyed) return;
            if (validate)
                foreach (Component c in go._components.ToArray()) Call(c, "OnValidate");
            foreach (Component c in go._components.ToArray()) Refresh(c);
            foreach (Transform child in go.transform._children.ToArray()) Awaken(child.gameObject, validate);
        }

        // ---------------- destruction ----------------

        internal static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            _pendingDestroy.Add((obj, t > 0f ? Time.time + t : float.NegativeInfinity));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    DisableAndNotify(go);
                    if (go.transform._parent != null) go.transform._parent._children.Remove(go.transform);
                    else go._scene?.roots.Remove(go);
                    MarkDestroyed(go);
                    break;
                case Transform tr:
                    // Destroying a Transform destroys its whole object in this stub; Unity refuses
                    // to destroy a Transform and logs an error instead.
                    DestroyNow(tr.gameObject);
                    break;
                case Component c:
                    if (c is Behaviour b && b._live) { b._live = false; Call(c, "OnDisable"); }
                    if (c._awoken) Call(c, "OnDestroy");
                    c._destroyed = true;
                    c.gameObject._components.Remove(c);
                    if (c is MonoBehaviour mb) { _behaviours.Remove(mb); StopCoroutinesOf(mb); }
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        private static void DisableAndNotify(GameObject go)
        {
            foreach (Component c in go._components.ToArray())
                if (c is Behaviour b && b._live) { b._live = false; Call(c, "OnDisable"); }
            foreach (Component c in go._components.ToArray())
                if (c._awoken && !c._destroyed) Call(c, "OnDestroy");
            foreach (Transform child in go.transform._children.ToArray()) DisableAndNotify(child.gameObject);
        }

        private static void MarkDestroyed(GameObject go)
        {
            go._destroyed = true;
            _objects.Remove(go);
            foreach (Component c in go._components)
            {
                c._destroyed = true;
                if (c is MonoBehaviour mb) { _behaviours.Remove(mb); StopCoroutinesOf(mb); }
            }
            foreach (Transform child in go.transform._children.ToArray()) MarkDestroyed(child.gameObject);
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            // A child object is ignored silently here, while Unity logs a warning that
            // DontDestroyOnLoad works only on root objects.
            if (go == null || go.transform.parent != null) return;
            if (_dontDestroy == null) _dontDestroy = new SceneData { name = "DontDestroyOnLoad", handle = ++_nextSceneHandle };
            go._scene?.roots.Remove(go);
            go._scene = _dontDestroy;
            _dontDestroy.roots.Add(go);
        }

        private static void EndFrame()
        {
            float now = Time.time;
            foreach (var pending in _pendingDestroy.ToArray())
            {
                if (pending.at > now) continue;
                _pendingDestroy.Remove(pending);
                DestroyNow(pending.obj);
            }
            foreach (var unload in _pendingUnloads.ToArray())
            {
                _pendingUnloads.Remove(unload);
                UnloadNow(unload.scene);
                unload.op.Complete();
            }
            foreach (var load in _pendingLoads.ToArray())
            {
                if (!load.op.allowSceneActivation) { load.op.progress = 0.9f; continue; }
                _pendingLoads.Remove(load);
                LoadNow(load.name, load.mode);
                load.op.Complete();
            }
        }

        // ---------------- cloning ----------------

        internal static T Instantiate<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType());
                FieldRules.CopyFields(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                return (T)(Object)copy;
            }
            GameObject source = original is Component comp ? comp.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            GameObject clone;
            _suspended++;
            try
            {
                clone = CloneHierarchy(source, null, map);
                foreach (KeyValuePair<Object, Object> pair in map)
                    if (pair.Key is Component from && !(from is Transform))
                        FieldRules.CopyFields(from, pair.Value, map);
                clone.name = source.name + "(Clone)";
                Transform ct = clone.transform;
                if (parent != null) ct.SetParent(parent, worldPositionStays);
                if (position.HasValue) ct.position = position.Value;
                if (rotation.HasValue) ct.rotation = rotation.Value;
            }
            finally { _suspended--; }
            Awaken(clone, false);
            return original is Component ? (T)map[original] : (T)(Object)clone;
        }

        private static GameObject CloneHierarchy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            bool wasAsset = _buildingAsset;
            _buildingAsset = parent != null;
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            _buildingAsset = wasAsset;
            go._activeSelf = source._activeSelf;
            go.layer = source.layer;
            map[source] = go;
            map[source.transform] = go.transform;
            source.transform.CopyTo(go.transform);
            foreach (Component c in source._components)
            {
                if (c is Transform || c._destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType());
                copy.gameObject = go;
                go._components.Add(copy);
                if (copy is MonoBehaviour mb) _behaviours.Add(mb);
                map[c] = copy;
            }
            if (parent != null)
            {
                go.transform._parent = parent;
                parent._children.Add(go.transform);
            }
            foreach (Transform child in source.transform._children)
                CloneHierarchy(child.gameObject, go.transform, map);
            return go;
        }

        // ---------------- finding ----------------

        internal static IEnumerable<GameObject> AllObjects(bool includeAssets)
        {
            foreach (GameObject go in _objects.ToArray())
                if (!go._destroyed && (includeAssets || !go.IsAsset)) yield return go;
        }

        internal static List<T> FindAll<T>(bool includeInactive, bool includeAssets) where T : Object
        {
            var list = new List<T>();
            foreach (GameObject go in AllObjects(includeAssets))
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) { list.Add(g); continue; }
                foreach (Component c in go._components)
                    if (c is T t && !c._destroyed) list.Add(t);
            }
            return list;
        }

        internal static T FindFirst<T>(bool includeInactive) where T : Object
        {
            List<T> all = FindAll<T>(includeInactive, false);
            return all.Count > 0 ? all[0] : null;
        }

        // ---------------- coroutines ----------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var c = new Coroutine(owner);
            c.stack.Push(routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                c.done = true;
                return c;
            }
            _coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c == null) return;
            c.done = true;
            _coroutines.Remove(c);
        }

        private static void StopCoroutinesOf(MonoBehaviour mb)
        {
            foreach (Coroutine c in _coroutines.ToArray())
                if (c.owner == mb) StopCoroutine(c);
        }

        private static void StopCoroutinesOf(GameObject go)
        {
            foreach (Coroutine c in _coroutines.ToArray())
                if (c.owner.gameObject == go || c.owner._destroyed) StopCoroutine(c);
        }

        /// <summary>Runs a coroutine until it yields something that is still waiting.</summary>
        private static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                if (c.owner._destroyed) { StopCoroutine(c); return; }
                if (c.wait != null && IsWaiting(c)) return;
                c.wait = null;
                IEnumerator top = c.stack.Peek();
                bool moved = false;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); StopCoroutine(c); return; }
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { c.done = true; _coroutines.Remove(c); return; }
                    continue;
                }
                object y = top.Current;
                switch (y)
                {
                    case null:
                        c.waitFrame = FrameCount;
                        c.wait = NextFrame.Instance;
                        return;
                    case WaitForSeconds w:
                        c.wait = new ResumeAt(Time.time + w.seconds);
                        break;
                    case Coroutine other:
                        c.wait = other;
                        break;
                    case AsyncOperation op:
                        c.wait = op;
                        break;
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        break;
                    default:
                        c.waitFrame = FrameCount;
                        c.wait = NextFrame.Instance;
                        return;
                }
            }
        }

        private static bool IsWaiting(Coroutine c)
        {
            switch (c.wait)
            {
                case NextFrame _: return FrameCount <= c.waitFrame;
                case ResumeAt r: return Time.time < r.time;
                case Coroutine other: return !other.done;
                case AsyncOperation op: return !op.isDone;
                default: return false;
            }
        }

        private sealed class NextFrame { public static readonly NextFrame Instance = new NextFrame(); }

        private sealed class ResumeAt
        {
            public readonly float time;
            public ResumeAt(float time) { this.time = time; }
        }

        // ---------------- scenes ----------------

        internal static SceneData Active => ActiveOrDefault();
        internal static IReadOnlyList<SceneData> Loaded => _loaded;

        internal static SceneData FindLoaded(string sceneName)
        {
            foreach (SceneData s in _loaded) if (s.name == sceneName) return s;
            return null;
        }

        internal static AsyncOperation QueueLoad(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            if (!HasScene(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            _pendingLoads.Add((sceneName, mode, op));
            return op;
        }

        internal static AsyncOperation QueueUnload(string sceneName)
        {
            SceneData s = FindLoaded(sceneName);
            if (s == null) return null;
            var op = new AsyncOperation();
            _pendingUnloads.Add((s, op));
            return op;
        }

        internal static void SetActiveScene(SceneData s)
        {
            if (s != null && s.isLoaded) _active = s;
        }

        private static void UnloadNow(SceneData s)
        {
            foreach (GameObject root in s.roots.ToArray()) DestroyNow(root);
            s.isLoaded = false;
            _loaded.Remove(s);
            if (_active == s) _active = _loaded.Count > 0 ? _loaded[0] : null;
        }

        private static void LoadNow(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (SceneData s in _loaded.ToArray()) UnloadNow(s);
            var scene = new SceneData { name = sceneName, handle = ++_nextSceneHandle };
            _loaded.Add(scene);
            if (mode == LoadSceneMode.Single || _active == null) _active = scene;
            _building = scene;
            _suspended++;
            try { Invoke(_sceneBuilders[sceneName]); }
            finally { _suspended--; _building = null; }
            // Every component of a loaded scene gets OnValidate here before Awake, whereas Unity
            // calls OnValidate only in the Editor and never in a built player.
            foreach (GameObject root in scene.roots.ToArray()) Awaken(root, true);
            SceneManager.RaiseSceneLoaded(new Scene(scene), mode);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int waitFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner) { this.owner = owner; }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Waits as long as keepWaiting says so, checked once a frame.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        /// <summary>
        /// Counts the unscaled seconds the host passes to Step, not wall-clock time, which is what
        /// Unity's realtime wait measures.
        /// </summary>
        public WaitForSecondsRealtime(float time) { _until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < _until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    /// <summary>
    /// Unity's AsyncOperation also has a completed event and a priority, which this stub leaves
    /// out; here isDone turns true only through Complete or an override of CheckDone.
    /// </summary>
    public class AsyncOperation
    {
        private bool _done;

        public bool isDone => _done || CheckDone();
        internal virtual bool CheckDone() => false;
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;

        internal void Complete()
        {
            progress = 1f;
            _done = true;
        }
    }

    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// time and unscaledTime are internal in this stub, whereas Unity makes both public.
        /// </summary>
        internal static float time { get; private set; }
        internal static float unscaledTime { get; private set; }

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            deltaTime = seconds * timeScale;
            time += deltaTime;
            unscaledTime += seconds;
        }
    }
}
