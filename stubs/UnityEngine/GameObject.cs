// Stand-in for Unity's UnityEngine.GameObject (no engine here): components, activity, tags, layers, scene membership.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [ThreadStatic] internal static GameObject _pending;
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal int _sceneHandle;
        Transform _transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _sceneHandle = SceneManager._activeHandle;
            var tt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            _transform = (Transform)AddComponentInternal(tt, false);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponentInternal(t, true);
        }
        internal GameObject(string name, Type transformType, bool _) 
        {
            this.name = name;
            _sceneHandle = SceneManager._activeHandle;
            _transform = (Transform)AddComponentInternal(transformType, false);
        }

        public Transform transform => _transform;
        /// <summary>
        /// Any integer is stored as the layer here. Unity accepts only layers 0 to 31 and reports
        /// an error for any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set as the tag, and CompareTag only compares strings. Unity reports an
        /// error when a tag is not defined in its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(_transform.root.gameObject._sceneHandle);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            EngineLoop.SyncTree(_transform);
        }

        internal Component AddComponentInternal(Type type, bool sync, bool requirements = true)
        {
            if (typeof(Transform).IsAssignableFrom(type) && _transform != null)
            {
                if (type.IsInstanceOfType(_transform)) return _transform;
                if (!_transform.GetType().IsAssignableFrom(type)) return null;
                var old = _transform;
                var nt = (Transform)Create(type);
                nt.CopyFrom(old);
                _components[_components.IndexOf(old)] = nt;
                _transform = nt;
                old._destroyed = true;
                return nt;
            }
            // Only m_Type0 of each RequireComponent attribute is added here. Unity adds every type
            // the attribute names.
            if (requirements)
                foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                    if (req.m_Type0 != null && GetComponent(req.m_Type0) == null
                        && (!typeof(Transform).IsAssignableFrom(req.m_Type0) || !req.m_Type0.IsInstanceOfType(_transform)))
                        AddComponentInternal(req.m_Type0, sync);
            // No DisallowMultipleComponent check is made, so a second copy of such a component is
            // added here. Unity refuses to add it.
            var c = Create(type);
            _components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
            if (sync && c is Behaviour b) EngineLoop.Sync(b);
            return c;
        }

        Component Create(Type type)
        {
            var prev = _pending;
            _pending = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c._gameObject = this;
                return c;
            }
            finally { _pending = prev; }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponentInternal(typeof(T), true);
        public Component AddComponent(Type type) => AddComponentInternal(type, true);

        internal IEnumerable<Component> Live() => _components.Where(c => !c._destroyed);

        public T GetComponent<T>() => Live().OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Live().FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Live().OfType<T>().ToArray();

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in _transform._children.ToArray())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.Live().OfType<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.Live().OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Ancestry(bool includeInactive)
        {
            for (var t = _transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
        public T GetComponentInParent<T>(bool includeInactive) => Ancestry(includeInactive).SelectMany(g => g.Live().OfType<T>()).FirstOrDefault();

        public static GameObject Find(string name)
        {
            foreach (var go in Live<GameObject>())
            {
                if (!go.activeInHierarchy) continue;
                if (name.Contains('/'))
                {
                    var path = name.TrimStart('/');
                    var rootName = path.Split('/')[0];
                    if (go._transform._parent == null && go.name == rootName)
                    {
                        var rest = path.Length > rootName.Length ? path.Substring(rootName.Length + 1) : "";
                        var t = rest.Length == 0 ? go._transform : go._transform.Find(rest);
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                }
                else if (go.name == name) return go;
            }
            return null;
        }
    }
}
