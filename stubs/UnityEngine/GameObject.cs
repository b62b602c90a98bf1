// Stand-in for the engine's GameObject: a named object holding components (a Transform first), active state, layer and tag.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        private readonly Transform m_Transform;
        private bool m_Active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform { m_GameObject = this };
            m_Components.Add(m_Transform);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set here and is compared as it is; the engine throws when a tag not
        /// defined in the project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; the engine also sends OnEnable or OnDisable to the
        /// components, and Awake to any not yet woken.
        /// </summary>
        public void SetActive(bool value) => m_Active = value;

        // As the engine: the component is created, attached and its Awake runs at once.
        public Component AddComponent(Type componentType)
        {
            Component c = Create(componentType, this);
            // Awake is sent even when the object is inactive, and OnEnable and Start are never
            // sent; the engine waits until the object is active to wake a component.
            SendAwake(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal static Component Create(Type type, GameObject owner)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type == typeof(Transform))
                throw new ArgumentException("AddComponent: cannot add " + type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = owner;
            owner.m_Components.Add(c);
            return c;
        }

        internal static void SendAwake(Component c) => CallDeclared(c, "Awake");

        // Calls the most derived parameterless method of that name, of any visibility, as the engine's messages do.
        internal static void CallDeclared(object target, string method)
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }

        // Components get their OnDestroy while the object is still alive, then the children go, then the object.
        internal bool m_Dying;
        internal override void DestroyNow()
        {
            if (m_Dying) return;
            m_Dying = true;
            for (int i = m_Components.Count - 1; i > 0; i--) m_Components[i].DestroyNow();
            Transform t = transform;
            for (int i = t.childCount - 1; i >= 0; i--) t.GetChild(i).gameObject.DestroyNow();
            base.DestroyNow();
            t.DestroyNow();
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public Component[] GetComponents(Type type) => Collect(type, false, false).ToArray();
        public T[] GetComponents<T>() => Cast<T>(Collect(typeof(T), false, false)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(Cast<T>(Collect(typeof(T), false, false))); }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Collect(type, includeInactive, true).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Cast<T>(Collect(typeof(T), includeInactive, true)).ToArray();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Cast<T>(Collect(typeof(T), includeInactive, true))); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    Component c = t.gameObject.GetComponent(type);
                    if (c != null) return c;
                }
            return null;
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        // This object's matching components, then (when children) each child's depth first; inactive objects are skipped unless asked for.
        private List<Component> Collect(Type type, bool includeInactive, bool children, List<Component> into = null)
        {
            into = into ?? new List<Component>();
            if (children && !includeInactive && !activeInHierarchy) return into;
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c)) into.Add(c);
            if (children)
            {
                Transform t = transform;
                for (int i = 0; i < t.childCount; i++) t.GetChild(i).gameObject.Collect(type, includeInactive, true, into);
            }
            return into;
        }

        private static List<T> Cast<T>(List<Component> list) => list.ConvertAll(c => (T)(object)c);
    }
}
