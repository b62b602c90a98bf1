// Stand-in for the engine's UnityEngine.Object: instance ids, names, Instantiate and Destroy; a destroyed object compares equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        private static int s_NextId;
        private int m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextId);
        private bool m_Destroyed;
        private string m_Name = "";

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public int GetInstanceID() => m_InstanceID;

        protected internal bool IsDestroyed => m_Destroyed;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => string.Format("{0} ({1})", name, GetType().FullName);

        // The engine destroys at the end of the frame; here an object is destroyed at once.
        public static void Destroy(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }

        internal virtual void DestroyNow() => m_Destroyed = true;

        // Copies a non-GameObject object (Material, Mesh, ...): its fields, under a new id.
        protected virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextId);
            copy.m_Destroyed = false;
            return copy;
        }

        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, (position, rotation));
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldSpace) where T : Object => (T)Instantiate((Object)original, parent, worldSpace);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        private static Object Clone(Object original, Transform parent, bool worldSpace, (Vector3 pos, Quaternion rot)? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject g ? g : (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject clone = CloneTree(source, map, pairs);
            clone.name = source.name + "(Clone)";
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
            if (parent != null) clone.transform.SetParent(parent, worldSpace);
            if (pose.HasValue) { clone.transform.position = pose.Value.pos; clone.transform.rotation = pose.Value.rot; }
            foreach (var p in pairs) GameObject.SendAwake(p.Value);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            go.SetActive(src.activeSelf);
            Transform st = src.transform, t = go.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            map[src] = go;
            map[st] = t;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform) continue;
                Component n = GameObject.Create(c.GetType(), go);
                map[c] = n;
                pairs.Add(new KeyValuePair<Component, Component>(c, n));
            }
            for (int i = 0; i < st.childCount; i++)
                CloneTree(st.GetChild(i).gameObject, map, pairs).transform.SetParent(t, false);
            return go;
        }

        // Copies the component's fields as the engine serializes them: lists, arrays and structs get copies of their own, and
        // references to objects inside the cloned tree point at their clones. Other collections, such as dictionaries, are not
        // serialized: the clone keeps what its own field initializers made.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
            {
                // Every instance field is copied, private or public, with no check for
                // SerializeField or NonSerialized; Unity's Instantiate copies only the fields it
                // serializes, and the rest start from the clone's own initializers.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(from);
                    if (v is IEnumerable && !(v is string) && !(v is IList)) continue;
                    f.SetValue(to, CopyValue(v, map));
                }
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (v is IList list)
            {
                var copy = v is Array arr ? (IList)arr.Clone() : (IList)Activator.CreateInstance(v.GetType(), list);
                for (int i = 0; i < copy.Count; i++) copy[i] = CopyValue(copy[i], map);
                return copy;
            }
            // A boxed struct is already a copy; its fields are copied in turn.
            if (v != null && v.GetType().IsValueType && !v.GetType().IsPrimitive && !v.GetType().IsEnum)
                foreach (FieldInfo f in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(v, CopyValue(f.GetValue(v), map));
            // A class instance that is neither an Object nor a list is returned as is, so the
            // clone shares it; Unity serializes [Serializable] classes by value, giving the clone
            // its own copy.
            return v;
        }
    }

}
