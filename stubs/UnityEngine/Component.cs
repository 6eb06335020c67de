// Stand-in for the Unity engine's Component, Behaviour and Transform, written from the plugin's callers.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Something attached to a GameObject; shares its name and reaches its siblings.</summary>
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public Component()
        {
            // AddComponent is creating this one: attach right away so a constructor can already see
            // its GameObject.
            // Only the component of the requested type takes it, not one made by a field initializer.
            var host = Engine.s_creatingFor;
            if ((object)host != null && GetType() == Engine.s_creatingType)
            {
                Engine.s_creatingFor = null;
                host.Attach(this);
            }
        }

        /// <summary>
        /// The owning GameObject. A component made with "new" (which Unity forbids, but stand-ins may do)
        /// gets a GameObject of its own on first use, so transform/gameObject never come back null.
        /// </summary>
        public GameObject gameObject
        {
            get
            {
                if ((object)m_gameObject == null && !m_destroyed && !(this is Transform))
                {
                    var go = new GameObject(GetType().Name);
                    go.Attach(this);
                    Engine.ComponentAdded(this);
                }
                return m_gameObject;
            }
        }

        public Transform transform
        {
            get
            {
                var go = gameObject;
                return (object)go == null ? null : go.transform;
            }
        }

        internal override string GetName()
        {
            return (object)m_gameObject != null ? m_gameObject.name : base.GetName();
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }

        internal override void DestroyNow()
        {
            // Destroying a Transform alone is not allowed: the whole GameObject goes instead.
            if (this is Transform && (object)m_gameObject != null)
            {
                m_gameObject.DestroyNow();
                return;
            }
            DestroyComponent();
        }

        // Runs OnDestroy (behaviours), detaches from the GameObject and marks the component destroyed.
        internal void DestroyComponent()
        {
            Engine.ComponentDestroying(this);
            if ((object)m_gameObject != null) m_gameObject.m_components.Remove(this);
            base.DestroyNow();
        }
    }

    /// <summary>A component that can be switched on and off; only enabled behaviours get Update/OnGUI.</summary>
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled
        {
            get { return enabled && !m_destroyed && (object)m_gameObject != null && m_gameObject.activeInHierarchy; }
        }
    }

    /// <summary>Position in the world and place in the parent/child hierarchy (no rotation or scale).</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        private Vector3 m_localPosition;

        /// <summary>World position: the parent's position plus the local offset.</summary>
        public Vector3 position
        {
            get { return (object)m_parent == null ? m_localPosition : m_parent.position + m_localPosition; }
            set { m_localPosition = (object)m_parent == null ? value : value - m_parent.position; }
        }

        public Vector3 localPosition
        {
            get { return m_localPosition; }
            set { m_localPosition = value; }
        }

        public Transform parent
        {
            get { return m_parent; }
        }

        /// <summary>Re-parents, keeping the world position.</summary>
        public void SetParent(Transform newParent)
        {
            if (ReferenceEquals(newParent, m_parent)) return;
            // A transform cannot become its own descendant.
            for (var p = newParent; (object)p != null; p = p.m_parent)
            {
                if (ReferenceEquals(p, this)) throw new System.InvalidOperationException("SetParent would create a cycle");
            }
            Vector3 world = position;
            if ((object)m_parent != null) m_parent.m_children.Remove(this);
            m_parent = newParent;
            if ((object)newParent != null) newParent.m_children.Add(this);
            position = world;
        }
    }
}
