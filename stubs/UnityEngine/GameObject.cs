// Stand-in for the Unity engine's GameObject, written from the plugin's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A named holder of components with a Transform. AddComponent creates the component and runs its
    /// Awake; GetComponent* search this object (and its children) by type.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private readonly Transform m_transform;
        private bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            // Every GameObject has a Transform, as its first component.
            m_transform = new Transform();
            Attach(m_transform);
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        /// <summary>Active itself and through every parent.</summary>
        public bool activeInHierarchy
        {
            get
            {
                if (!m_activeSelf) return false;
                var parent = transform.parent;
                return (object)parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            // Components added while the object was inactive wake up once it becomes active.
            if (value) Engine.AwakePending(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (m_destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject '" + name + "'");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: " + componentType + " is not a concrete Component type");
            if (componentType == typeof(Transform)) return transform;
            // The parameterless constructor is used whatever its visibility; the Component constructor
            // attaches the new object to this GameObject.
            var outerFor = Engine.s_creatingFor;
            var outerType = Engine.s_creatingType;
            Engine.s_creatingFor = this;
            Engine.s_creatingType = componentType;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
            finally
            {
                Engine.s_creatingFor = outerFor;
                Engine.s_creatingType = outerType;
            }
            if ((object)c.m_gameObject == null) Attach(c);
            Engine.ComponentAdded(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        /// <summary>First component of the type on this object or any descendant, depth first.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(typeof(T), includeInactive, list, true);
            return list.Count > 0 ? list[0] : default(T);
        }

        /// <summary>Every component of the type on this object and its descendants, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(typeof(T), includeInactive, list, false);
            return list.ToArray();
        }

        private void Collect<T>(Type type, bool includeInactive, List<T> into, bool firstOnly)
        {
            if (m_destroyed) return;
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_components)
            {
                if (c.m_destroyed || !type.IsInstanceOfType(c)) continue;
                into.Add((T)(object)c);
                if (firstOnly) return;
            }
            foreach (var child in transform.m_children)
            {
                child.gameObject.Collect(type, includeInactive, into, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        internal override void DestroyNow()
        {
            // Children go first, then this object's components (Transform last), then the object.
            foreach (var child in m_transform.m_children.ToArray())
            {
                if (!child.m_destroyed) child.gameObject.DestroyNow();
            }
            for (int i = m_components.Count - 1; i >= 0; i--)
            {
                if (i >= m_components.Count) continue;
                var c = m_components[i];
                if (!c.m_destroyed && !ReferenceEquals(c, m_transform)) c.DestroyComponent();
            }
            var parent = m_transform.parent;
            if ((object)parent != null) parent.m_children.Remove(m_transform);
            if (!m_transform.m_destroyed) m_transform.DestroyComponent();
            base.DestroyNow();
        }
    }
}
