// Stand-in for the Unity engine's runtime: the frame loop, the lifecycle messages (Awake, OnEnable, Start,
// Update, LateUpdate, OnDisable, OnDestroy), coroutines, deferred destroys, scenes, Instantiate's cloning,
// Time, Application, Debug and Resources. `Engine` itself is the host's side: the start program registers
// scene builders and prefabs with it and runs frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>
        /// Every Frame advances time by this fixed step, whereas Unity's frame time follows the
        /// real time each frame took.
        /// </summary>
        public const float FrameTime = 1f / 60f;

        internal sealed class SceneData
        {
            public string name; public readonly List<GameObject> roots = new List<GameObject>();
        }

        static SceneData _active = new SceneData { name = "" };
        static SceneData _persistent = new SceneData { name = "DontDestroyOnLoad" };
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<Object> _endOfFrameDestroys = new List<Object>();
        static readonly List<(Object obj, float time)> _timedDestroys = new List<(Object, float)>();
        static readonly Dictionary<string, Action> _sceneBuilders = new Dictionary<string, Action>();
        static readonly Dictionary<string, Object> _resources = new Dictionary<string, Object>();
        static readonly List<Object> _assets = new List<Object>();
        static string _pendingScene;
        static int _deferDepth, _assetDepth;
        static readonly List<GameObject> _deferred = new List<GameObject>();
        static Assembly[] _gameAssemblies = Array.Empty<Assembly>();

        /// <summary>Hooks of the other stand-ins, run each frame: input first, tweens after the coroutines.</summary>
        internal static event Action InputPhase, TweenPhase, AudioPhase;
        internal static event Action ResetPhase;

        public static bool QuitRequested { get; internal set; }
        public static string ActiveSceneName => _active.name;
        internal static SceneData ActiveScene => _active;
        internal static Object ResourceAt(string path) => _resources.TryGetValue(path, out var o) && o != null ? o : null;

        // ---- host API ----
        public static void RegisterScene(string name, Action build) => _sceneBuilders[name] = build;
        public static void RegisterResource(string path, Object asset) => _resources[path] = asset;

        /// <summary>Builds a prefab: every object created inside <paramref name="build"/> is an asset outside every
        /// scene, with no lifecycle, found by no Find*.</summary>
        public static GameObject CreatePrefab(string name, Action<GameObject> build = null)
        {
            _assetDepth++;
            try { var go = new GameObject(name); build?.Invoke(go); return go; }
            finally { _assetDepth--; }
        }

        /// <summary>Clears every scene and object, resets time, runs the [RuntimeInitializeOnLoadMethod]s of the
        /// given assemblies in Unity's order and loads the first scene.</summary>
        public static void Boot(string firstScene, params Assembly[] gameAssemblies)
        {
            foreach (var root in SceneRoots().ToList()) DestroyNow(root);
            _behaviours.Clear(); _coroutines.Clear(); _endOfFrameDestroys.Clear(); _timedDestroys.Clear();
            _persistent.roots.Clear(); _assets.Clear(); _pendingScene = null; QuitRequested = false;
            _gameAssemblies = gameAssemblies;
            Time.Reset();
            ResetPhase?.Invoke();
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            LoadSceneNow(firstScene);
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void RunInitializers(params RuntimeInitializeLoadType[] order)
        {
            var methods = _gameAssemblies.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(p => p.a != null).ToList();
            foreach (var type in order)
                foreach (var (m, a) in methods)
                    if (a.loadType == type) Guard(() => m.Invoke(null, null));
        }

        /// <summary>One frame: input, Start, Update, coroutines, tweens, LateUpdate, end of frame, destroys, scene loads.</summary>
        public static void Frame()
        {
            // No FixedUpdate, physics or rendering step runs in this frame, unlike Unity's player
            // loop, which also calls FixedUpdate.
            Time.Advance(FrameTime);
            InputPhase?.Invoke();
            foreach (var mb in _behaviours.ToArray())
                if (!mb._started && mb._awoken && mb.isActiveAndEnabled && !mb._destroyed)
                {
                    mb._started = true;
                    var r = Call(mb, "Start");
                    if (r is IEnumerator e) mb.StartCoroutine(e);
                }
            foreach (var mb in _behaviours.ToArray())
                if (mb._started && mb.isActiveAndEnabled && !mb._destroyed) Call(mb, "Update");
            StepCoroutines(false);
            TweenPhase?.Invoke();
            foreach (var mb in _behaviours.ToArray())
                if (mb._started && mb.isActiveAndEnabled && !mb._destroyed) Call(mb, "LateUpdate");
            AudioPhase?.Invoke();
            StepCoroutines(true);
            foreach (var (obj, time) in _timedDestroys.ToArray())
                if (Time.time >= time) { _timedDestroys.Remove((obj, time)); _endOfFrameDestroys.Add(obj); }
            var destroys = _endOfFrameDestroys.ToArray();
            _endOfFrameDestroys.Clear();
            foreach (var o in destroys) DestroyNow(o);
            if (_pendingScene != null) { var s = _pendingScene; _pendingScene = null; LoadSceneNow(s); }
        }

        public static void RunFor(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / FrameTime - 1e-4));
            for (int i = 0; i < frames && !QuitRequested; i++) Frame();
        }

        // ---- objects and scenes ----
        internal static void Register(GameObject go)
        {
            if (_assetDepth > 0) { go._isAsset = true; _assets.Add(go); return; }
            go._scene = _active;
            _active.roots.Add(go);
        }

        internal static IEnumerable<GameObject> SceneRoots() => _active.roots.Concat(_persistent.roots).ToArray();
        internal static int RootIndex(GameObject go) => go._scene?.roots.IndexOf(go) ?? 0;
        internal static string PathOf(Transform t) => t._parent == null ? "/" + t.gameObject.name : PathOf(t._parent) + "/" + t.gameObject.name;

        internal static IEnumerable<Object> FindInScenes(Type type, bool includeInactive)
        {
            foreach (var root in SceneRoots())
                foreach (var go in root.SelfAndDescendants(includeInactive))
                {
                    if (go._destroyed) continue;
                    if (type.IsInstanceOfType(go)) yield return go;
                    foreach (var c in go._components.ToArray())
                        if (!c._destroyed && type.IsInstanceOfType(c)) yield return c;
                }
        }

        internal static IEnumerable<Object> AllObjects(Type type)
        {
            var gos = SceneRoots().SelectMany(r => r.SelfAndDescendants(true))
                .Concat(_assets.OfType<GameObject>().Where(g => !g._destroyed).SelectMany(g => g.SelfAndDescendants(true)));
            foreach (var go in gos.Distinct())
            {
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go._components) if (!c._destroyed && type.IsInstanceOfType(c)) yield return c;
            }
            foreach (var r in _resources.Values) if (type.IsInstanceOfType(r) && !(r is GameObject)) yield return r;
        }

        internal static void Reparent(Transform t, Transform parent)
        {
            var go = t.gameObject;
            if (t._parent != null) t._parent._children.Remove(t);
            else go._scene?.roots.Remove(go);
            t._parent = parent;
            if (parent != null)
            {
                parent._children.Add(t);
                SetScene(go, parent.gameObject._scene, parent.gameObject._isAsset);
            }
            else if (!go._isAsset)
            {
                var scene = go._scene ?? _active;
                scene.roots.Add(go);
                SetScene(go, scene, false);
            }
        }

        static void SetScene(GameObject go, SceneData scene, bool asset)
        {
            go._scene = scene; go._isAsset = asset;
            foreach (var c in go.transform._children) SetScene(c.gameObject, scene, asset);
        }

        internal static void MarkPersistent(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null || go._isAsset) return;
            if (go.transform._parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go._scene?.roots.Remove(go);
            _persistent.roots.Add(go);
            SetScene(go, _persistent, false);
        }

        internal static void UpgradeToRectTransform(GameObject go)
        {
            var old = go._transform;
            var rt = new RectTransform { _gameObject = go, _parent = old._parent, m_LocalRotation = old.m_LocalRotation, m_LocalScale = old.m_LocalScale };
            rt._children.AddRange(old._children);
            foreach (var c in rt._children) c._parent = rt;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            go._components[go._components.IndexOf(old)] = rt;
            go._transform = rt;
            old._destroyed = true;
        }

        internal static void LoadScene(string name)
        {
            if (!_sceneBuilders.ContainsKey(name)) { Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings."); return; }
            _pendingScene = name;
        }

        static void LoadSceneNow(string name)
        {
            if (!_sceneBuilders.TryGetValue(name, out var build)) throw new InvalidOperationException($"no builder for scene {name}");
            foreach (var root in _active.roots.ToArray()) DestroyNow(root);
            _active = new SceneData { name = name };
            BeginDefer();
            try { build(); }
            finally { EndDefer(); }
        }

        // ---- lifecycle ----
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo FindMessage(Type type, string name)
        {
            if (_messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return _messages[(type, name)] = m;
        }

        internal static bool InvokeMessage(object target, string name)
        {
            var m = FindMessage(target.GetType(), name);
            if (m == null) return false;
            Call(target, name);
            return true;
        }

        static object Call(object target, string name)
        {
            var m = FindMessage(target.GetType(), name);
            if (m == null) return null;
            object result = null;
            Guard(() => result = m.Invoke(target, null));
            return result;
        }

        static void Guard(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void BeginDefer() => _deferDepth++;
        static void EndDefer()
        {
            if (--_deferDepth > 0) return;
            var list = _deferred.ToArray();
            _deferred.Clear();
            foreach (var go in list)
                if (!go._destroyed && go.activeInHierarchy) Activate(go, recurse: false);
        }

        internal static void ComponentAdded(Component c)
        {
            var go = c.gameObject;
            if (c is MonoBehaviour mb && !go._isAsset) _behaviours.Add(mb);
            if (go._isAsset) return;
            if (_deferDepth > 0) { if (!_deferred.Contains(go)) _deferred.Add(go); return; }
            if (go.activeInHierarchy) Wake(c);
        }

        static void Wake(Component c)
        {
            if (c._destroyed || c.gameObject._isAsset) return;
            if (!c._awoken)
            {
                c._awoken = true;
                if (c is MonoBehaviour) Call(c, "Awake");
            }
            if (c is Behaviour b && b.m_Enabled && !b._enableCalled && c.gameObject.activeInHierarchy && !c._destroyed)
            {
                b._enableCalled = true;
                if (c is MonoBehaviour) Call(c, "OnEnable"); else b.EngineEnabled();
            }
        }

        static void Activate(GameObject go, bool recurse)
        {
            if (go._destroyed || !go.activeInHierarchy) return;
            foreach (var c in go._components.ToArray()) { if (!go.activeInHierarchy) return; Wake(c); }
            if (recurse)
                foreach (var child in go.transform._children.ToArray()) Activate(child.gameObject, true);
        }

        static void Deactivate(GameObject go)
        {
            foreach (var c in go._components.ToArray())
            {
                if (c is Behaviour b && b._enableCalled)
                {
                    b._enableCalled = false;
                    if (c is MonoBehaviour mb) { StopAllCoroutines(mb); Call(c, "OnDisable"); } else b.EngineDisabled();
                }
                else if (c is MonoBehaviour mb2) StopAllCoroutines(mb2);
            }
            foreach (var child in go.transform._children.ToArray())
                if (child.gameObject._activeSelf) Deactivate(child.gameObject);
        }

        internal static void ActivityChanged(GameObject go, bool wasActive)
        {
            if (go._isAsset) return;
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            if (_deferDepth > 0) { if (now && !_deferred.Contains(go)) _deferred.Add(go); if (now) return; }
            if (now) Activate(go, true); else Deactivate(go);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            var go = b.gameObject;
            if (go == null || go._isAsset || !b._awoken || !go.activeInHierarchy) return;
            if (b.m_Enabled && !b._enableCalled) { b._enableCalled = true; if (b is MonoBehaviour) Call(b, "OnEnable"); else b.EngineEnabled(); }
            else if (!b.m_Enabled && b._enableCalled) { b._enableCalled = false; if (b is MonoBehaviour) Call(b, "OnDisable"); else b.EngineDisabled(); }
        }

        // ---- destroy ----
        internal static void QueueDestroy(Object obj, float delay)
        {
            if (delay > 0f) { _timedDestroys.Add((obj, Time.time + delay)); return; }
            if (obj._destroyQueued) return;
            obj._destroyQueued = true;
            _endOfFrameDestroys.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) Deactivate(go);
                    DestroyTree(go);
                    if (go.transform._parent != null) go.transform._parent._children.Remove(go.transform);
                    else go._scene?.roots.Remove(go);
                    _assets.Remove(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    if (c is Behaviour b && b._enableCalled)
                    {
                        b._enableCalled = false;
                        if (c is MonoBehaviour) Call(c, "OnDisable"); else b.EngineDisabled();
                    }
                    if (c is MonoBehaviour mb) { StopAllCoroutines(mb); _behaviours.Remove(mb); }
                    if (c._awoken && c is MonoBehaviour) Call(c, "OnDestroy");
                    c._destroyed = true;
                    c.gameObject?._components.Remove(c);
                    break;
                case ScriptableObject so:
                    Call(so, "OnDisable");
                    Call(so, "OnDestroy");
                    so._destroyed = true;
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var c in go._components.ToArray())
            {
                if (c is MonoBehaviour mb) { StopAllCoroutines(mb); _behaviours.Remove(mb); if (mb._awoken) Call(mb, "OnDestroy"); }
                else if (c is Behaviour b && b._enableCalled) { b._enableCalled = false; b.EngineDisabled(); }
                c._destroyed = true;
            }
            go._destroyed = true;
            foreach (var child in go.transform._children.ToArray()) DestroyTree(child.gameObject);
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (owner == null || !owner.gameObject.activeInHierarchy || owner.gameObject._isAsset)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner?.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            _coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co)
        {
            if (co == null || co.owner != owner) return;
            co.done = true; _coroutines.Remove(co);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in _coroutines.ToArray())
                if (co.owner == owner && co.stack.Count > 0 && co.stack.Last() == routine) { co.done = true; _coroutines.Remove(co); }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var co in _coroutines.ToArray())
                if (ReferenceEquals(co.owner, owner)) { co.done = true; _coroutines.Remove(co); }
        }

        static void Advance(Coroutine co)
        {
            co.lastFrame = Time.frameCount;
            co.wait = null;
            while (!co.done && co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; break; }
                if (co.done) break;
                if (!more) { co.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                if (y is WaitForSeconds ws) co.resumeAt = Time.time + ws.m_Seconds;
                return;
            }
            co.done = true;
            _coroutines.Remove(co);
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.wait)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= co.resumeAt - 1e-5f;
                case Coroutine other: return !endOfFrame && other.done;
                case CustomYieldInstruction c: return !endOfFrame && !c.keepWaiting;
                default: return !endOfFrame && co.lastFrame < Time.frameCount;
            }
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var co in _coroutines.ToArray())
            {
                if (co.done || co.owner == null || !co.owner.gameObject.activeInHierarchy) continue;
                if (Ready(co, endOfFrame)) Advance(co);
            }
        }

        // ---- Instantiate ----
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                copy.name = so.name + "(Clone)";
                Serialization.CopyFields(so, copy, o => o);
                return copy;
            }
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root;
            BeginDefer();
            try
            {
                root = CloneTree(source, map);
                root.name = source.name + "(Clone)";
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component from) Serialization.CopyFields(from, pair.Value, o => o != null && map.TryGetValue(o, out var m) ? m : o);
                if (parent != null) { root.transform.SetParent(parent, worldPositionStays); }
            }
            finally { EndDefer(); }
            return original is Component oc ? map[oc] : root;
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            { tag = src.tag, layer = src.layer };
            go._activeSelf = src._activeSelf;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (var c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc._gameObject = go;
                go._components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in src.transform._children)
            {
                var cc = CloneTree(child.gameObject, map);
                Reparent(cc.transform, go.transform);
            }
            foreach (var c in go._components) if (!(c is Transform)) ComponentAdded(c);
            if (!_deferred.Contains(go) && !go._isAsset) _deferred.Add(go);
            return go;
        }
    }

    /// <summary>Unity's serialization rules, used by Instantiate: public or [SerializeField] fields of
    /// serializable types are copied; references to objects inside the cloned hierarchy are remapped.</summary>
    internal static class Serialization
    {
        static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] SerializedFields(Type type)
        {
            if (_fields.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.IsInitOnly && !fi.IsNotSerialized && (fi.IsPublic || fi.IsDefined(typeof(SerializeField), true)) && IsSerializable(fi.FieldType))
                        list.Add(fi);
            return _fields[type] = list.ToArray();
        }

        internal static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0]);
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            if (t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t) || t.IsGenericTypeDefinition) return false;
            return t.IsSerializable;
        }

        /// <summary>Unity's serializer holds no nulls but object references: a new component's null strings,
        /// arrays, lists and serializable classes become empty ones.</summary>
        internal static void FillNulls(object target, int depth = 0)
        {
            if (depth > 10) return;
            foreach (var fi in SerializedFields(target.GetType()))
            {
                var t = fi.FieldType;
                if (typeof(Object).IsAssignableFrom(t) || t.IsValueType) continue;
                object v = fi.GetValue(target);
                if (v == null)
                {
                    v = t == typeof(string) ? "" : t.IsArray ? Array.CreateInstance(t.GetElementType(), 0) : New(t);
                    fi.SetValue(target, v);
                }
                if (!(v is string) && !(v is IEnumerable)) FillNulls(v, depth + 1);
            }
        }

        static object New(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
        }

        internal static void CopyFields(object from, object to, Func<Object, Object> remap, int depth = 0)
        {
            foreach (var fi in SerializedFields(from.GetType()))
                fi.SetValue(to, CloneValue(fi.GetValue(from), remap, depth));
        }

        static object CloneValue(object v, Func<Object, Object> remap, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return remap(o);
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (depth > 10) return null;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CloneValue(arr.GetValue(i), remap, depth + 1), i);
                return copy;
            }
            if (v is IList list && t.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (var item in list) copy.Add(CloneValue(item, remap, depth + 1));
                return copy;
            }
            if (t.IsValueType)
            {
                object boxed = v;
                foreach (var fi in SerializedFields(t))
                    if (!fi.FieldType.IsValueType) fi.SetValue(boxed, CloneValue(fi.GetValue(v), remap, depth + 1));
                return boxed;
            }
            object fresh = New(t);
            CopyFields(v, fresh, remap, depth + 1);
            return fresh;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float resumeAt;
        internal int lastFrame;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public static class Time
    {
        static float _timeScale = 1f;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get => _timeScale; set => _timeScale = Math.Max(0f, value); }

        internal static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = 0f; frameCount = 0; _timeScale = 1f; }
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt;
            deltaTime = dt * _timeScale; time += deltaTime;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, unlike Unity, which reports the real window or screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        /// <summary>
        /// These are plain settable properties with no folder set by default, unlike Unity, where
        /// they are read-only and point at real folders.
        /// </summary>
        public static string dataPath { get; set; } = "";
        public static string persistentDataPath { get; set; } = "";
        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// Quit only sets a flag: the current Frame still finishes and RunFor runs no further
        /// frames, whereas Unity closes the player.
        /// </summary>
        public static void Quit() => Engine.QuitRequested = true;
    }

    internal enum LogType { Error, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Where the log goes; the start may point it elsewhere. Standard error by default.</summary>
        public static System.IO.TextWriter Output { get; set; } = Console.Error;

        /// <summary>
        /// The log goes as text lines to Output rather than to Unity's console and log file, each
        /// prefixed with its type, for example [warning] or [log].
        /// </summary>
        static void Write(LogType type, object message, string trace = "")
        {
            string text = message?.ToString() ?? "Null";
            Output?.WriteLine(type == LogType.Log ? "[log] " + text : $"[{type.ToString().ToLowerInvariant()}] {text}");
            if (!string.IsNullOrEmpty(trace)) Output?.WriteLine(trace);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is ignored in these overloads, while Unity uses it to link the
        /// message to that object in the editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception e) => Write(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace);
        public static void LogException(Exception e, Object context) => LogException(e);
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => Engine.ResourceAt(path) as T;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.AllObjects(typeof(T)).OfType<T>().ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly Engine.SceneData _data;
        internal Scene(Engine.SceneData data) { _data = data; }
        public string name => _data?.name;
        public bool IsValid() => _data != null;
        public GameObject[] GetRootGameObjects() => _data?.roots.ToArray() ?? Array.Empty<GameObject>();
    }

    public static class SceneManager
    {
        /// <summary>
        /// Only loading by name in single mode is offered: at the end of the current Frame the
        /// active scene's roots are destroyed and the builder registered under that name runs, with
        /// no additive loading as in Unity.
        /// </summary>
        public static void LoadScene(string sceneName) => Engine.LoadScene(sceneName);
        public static Scene GetActiveScene() => new Scene(Engine.ActiveScene);
    }
}
