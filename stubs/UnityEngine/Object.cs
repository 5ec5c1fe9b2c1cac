// Stand-in for Unity's UnityEngine.Object (no engine here): lifetime, destroyed==null, Destroy, Instantiate deep clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId;
        internal static readonly List<Object> _all = new List<Object>();
        internal readonly int _id = ++_nextId;
        internal bool _destroyed;
        string _name = "";

        public Object() { _all.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null) return !Alive(b);
            if (b is null) return !Alive(a);
            return false;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Alive(obj)) EngineLoop.QueueDestroy(obj, t);
        }

        /// <summary>
        /// Unity honours DontDestroyOnLoad only for root GameObjects or components on them, and
        /// warns otherwise. This stub instead marks the root of whatever hierarchy the target sits
        /// in, by setting that root's scene handle to -1.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._sceneHandle = -1;
        }

        /// <summary>
        /// Matches come from the live list in creation order, so the earliest-created match is
        /// returned. Unity makes no ordering promise for these lookups.
        /// </summary>
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live<T>()
            .Where(o => o is GameObject g ? g.activeInHierarchy : o is not Component c || c.gameObject.activeInHierarchy).ToArray();

        internal static IEnumerable<T> Live<T>()
        {
            for (int i = 0; i < _all.Count; i++)
                if (!_all[i]._destroyed && _all[i] is T t) yield return t;
        }

        internal virtual Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField(nameof(_id), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, ++_nextId);
            _all.Add(copy);
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, true, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var c = original.CloneShallow();
                c.name = original.name + "(Clone)";
                return c;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component sc) CopyFields(sc, (Component)pair.Value, map);
            Transform st = srcGo.transform, rt = root.transform;
            rt.SetParent(parent, false);
            if (pose.HasValue) rt.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
            else if (worldStays) rt.SetPositionAndRotation(st.position, st.rotation);
            else if (rt is RectTransform) RectTransform.MatchLayout(st, rt);
            EngineLoop.SyncTree(root.transform);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform.GetType(), false);
            go._activeSelf = src._activeSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            map[src] = go;
            var t = go.transform;
            t._localPosition = src.transform._localPosition;
            t._localRotation = src.transform._localRotation;
            t._localScale = src.transform._localScale;
            map[src.transform] = t;
            foreach (var c in src._components)
                if (c != src.transform && Alive(c))
                {
                    var copy = go.AddComponentInternal(c.GetType(), false, false);
                    if (c is Behaviour b) ((Behaviour)copy)._enabled = b._enabled;
                    map[c] = copy;
                }
            foreach (Transform child in src.transform._children.ToArray())
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform._parent = t;
                t._children.Add(cc.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Unity's Instantiate copies only public fields and fields marked SerializeField. This
        /// stub copies every instance field that is not readonly and not marked NonSerialized,
        /// private ones included. Its Serializable check also accepts any ICloneable type, which
        /// Unity does not serialize.
        /// </summary>
        static FieldInfo[] CopyableFields(Type type)
        {
            if (_fields.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Transform) && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                 && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.IsDefined(typeof(NonSerializedAttribute), false) && !fi.IsInitOnly && Serializable(fi.FieldType)) list.Add(fi);
            return _fields[type] = list.ToArray();
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsValueType) return !t.IsGenericType || t.GetGenericTypeDefinition() != typeof(Nullable<>) || Serializable(t.GetGenericArguments()[0]);
            return typeof(ICloneable).IsAssignableFrom(t) || t.IsDefined(typeof(SerializableAttribute), false) && !typeof(IEnumerable).IsAssignableFrom(t);
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var fi in CopyableFields(src.GetType()))
                fi.SetValue(dst, CopyValue(fi.GetValue(src), fi.FieldType, map));
        }

        static object CopyValue(object v, Type type, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (v is string || type.IsPrimitive || type.IsEnum) return v;
            if (v is Array arr)
            {
                var et = type.GetElementType();
                var na = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), et, map), i);
                return na;
            }
            if (v is IList list && type.IsGenericType)
            {
                var et = type.GetGenericArguments()[0];
                var nl = (IList)Activator.CreateInstance(type);
                foreach (var e in list) nl.Add(CopyValue(e, et, map));
                return nl;
            }
            if (type.IsValueType) return v;
            if (v is ICloneable cloneable) return cloneable.Clone();
            var ct = v.GetType();
            var copy = ct.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(ct, true) : RuntimeHelpers.GetUninitializedObject(ct);
            for (var t = ct; t != null && t != typeof(object); t = t.BaseType)
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.IsDefined(typeof(NonSerializedAttribute), false) && Serializable(fi.FieldType)) fi.SetValue(copy, CopyValue(fi.GetValue(v), fi.FieldType, map));
            return copy;
        }
    }
}
