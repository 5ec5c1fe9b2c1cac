// Stand-in for Unity's player loop and Time (no engine here): the Host calls EngineLoop.Step to run one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> _destroyQueue = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> _order = new Dictionary<Type, int>();
        static float _fixedAccumulator;

        public static void Step(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            Input.BeginFrame();
            float dt = Time.deltaTime;
            _fixedAccumulator += dt;
            while (_fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                // Time.time keeps the frame's value during FixedUpdate here, while in Unity it
                // reads as Time.fixedTime there.
                Time.deltaTime = Time.fixedDeltaTime;
                Run("FixedUpdate");
            }
            Time.deltaTime = dt;
            // Start runs after this frame's FixedUpdate calls, so a newly enabled behaviour can
            // get FixedUpdate first; Unity calls Start before a behaviour's first FixedUpdate.
            foreach (var b in _behaviours.ToArray())
                if (!b._started && b._enabledCalled && !b._destroyed)
                {
                    b._started = true;
                    if (Call(b, "Start") is IEnumerator e) b.StartCoroutine(e);
                }
            Run("Update");
            RunCoroutines();
            Run("LateUpdate");
            FlushDestroys();
            Object._all.RemoveAll(o => o._destroyed);
            Input.EndFrame();
        }

        static void Run(string message)
        {
            foreach (var b in _behaviours.ToArray())
                if (b._enabledCalled && !b._destroyed) Call(b, message);
        }

        static object Call(Behaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!_methods.TryGetValue(key, out var mi))
            {
                for (var t = b.GetType(); mi == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    mi = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[key] = mi;
            }
            if (mi == null) return null;
            try { return mi.Invoke(b, null); }
            catch (TargetInvocationException ex) { Debug.LogError(ex.InnerException); return null; }
        }

        static int OrderOf(Type t)
        {
            if (!_order.TryGetValue(t, out int o))
                _order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        internal static void Register(MonoBehaviour mb)
        {
            int o = OrderOf(mb.GetType()), i = _behaviours.Count;
            while (i > 0 && OrderOf(_behaviours[i - 1].GetType()) > o) i--;
            _behaviours.Insert(i, mb);
        }

        internal static void Sync(Behaviour b)
        {
            if (b._destroyed || b._gameObject == null || b is not MonoBehaviour mb) return;
            bool active = b._gameObject.activeInHierarchy;
            if (active && !b._awoken)
            {
                b._awoken = true;
                Call(b, "Awake");
                if (b._destroyed) return;
                active = b._gameObject.activeInHierarchy;
            }
            bool want = active && b._enabled;
            if (want && !b._enabledCalled) { b._enabledCalled = true; Call(b, "OnEnable"); }
            else if (!want && b._enabledCalled) { b._enabledCalled = false; Call(b, "OnDisable"); }
            if (!active) StopCoroutines(mb);
        }

        internal static void SyncTree(Transform t)
        {
            foreach (var c in t._gameObject._components.ToArray())
                if (c is Behaviour b) Sync(b);
            foreach (var child in t._children.ToArray()) SyncTree(child);
        }

        public static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { _owner = owner };
            co._stack.Push(routine);
            // A disabled behaviour on an active object gets an already finished coroutine here,
            // with nothing logged; Unity runs coroutines on such a behaviour and refuses with a
            // logged error only when the object is inactive.
            if (!owner.isActiveAndEnabled) { co._done = true; return co; }
            Advance(co);
            if (!co._done) _coroutines.Add(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in _coroutines)
                if (c._owner == owner) c._done = true;
            _coroutines.RemoveAll(c => c._done);
        }

        static void Advance(Coroutine co)
        {
            while (co._stack.Count > 0)
            {
                var top = co._stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogError(ex); co._done = true; return; }
                if (co._done) return;
                if (!more) { co._stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { co._stack.Push(nested); continue; }
                co._wait = y;
                co._waitFrame = Time.frameCount;
                co._waitTime = Time.time;
                return;
            }
            co._done = true;
        }

        static void RunCoroutines()
        {
            foreach (var co in _coroutines.ToArray())
            {
                if (co._done) continue;
                if (!Object.Alive(co._owner) || !co._owner._gameObject.activeInHierarchy) { co._done = true; continue; }
                if (co._waitFrame >= Time.frameCount) continue;
                // Any other yielded value resumes after the next frame's Update, so
                // WaitForFixedUpdate or WaitForEndOfFrame would not wait for their points in the
                // frame as in Unity.
                bool ready = co._wait switch
                {
                    WaitForSeconds w => Time.time >= co._waitTime + w._seconds,
                    Coroutine c => c._done,
                    AsyncOperation op => op.isDone,
                    _ => true
                };
                if (ready) Advance(co);
            }
            _coroutines.RemoveAll(c => c._done);
        }

        // Host API: the application closes as Unity's does: every object is destroyed, running OnDisable and OnDestroy.
        public static void Quit()
        {
            // No OnApplicationQuit message is sent before the objects are destroyed, unlike Unity.
            foreach (var go in Object.Live<GameObject>().Where(go => go.transform._parent == null).ToList())
                if (!go._destroyed) DestroyNow(go);
        }

        internal static void QueueDestroy(Object obj, float delay) => _destroyQueue.Add((obj, Time.time + delay));

        static void FlushDestroys()
        {
            var due = _destroyQueue.Where(d => d.at <= Time.time).ToList();
            _destroyQueue.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) if (Object.Alive(d.obj)) DestroyNow(d.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    var t = go.transform;
                    if (t._parent != null) t._parent._children.Remove(t);
                    t._parent = null;
                    DestroyTree(go);
                    break;
                // Destroying a Transform is silently ignored here, while Unity refuses it with a
                // logged error.
                case Transform:
                    break;
                case Component c:
                    DestroyComponent(c);
                    c._gameObject?._components.Remove(c);
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var c in go._components.ToArray()) if (!c._destroyed) DestroyComponent(c);
            foreach (var child in go.transform._children.ToArray()) DestroyTree(child.gameObject);
            go._destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb._enabledCalled) { mb._enabledCalled = false; Call(mb, "OnDisable"); }
                if (mb._awoken) Call(mb, "OnDestroy");
                StopCoroutines(mb);
                _behaviours.Remove(mb);
            }
            c._destroyed = true;
        }
    }
}
