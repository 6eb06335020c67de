// Stand-in for the Unity engine's Object (UnityEngine.Object) and HideFlags, written from the plugin's callers.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>How an object is kept out of the scene and unloading; stored only.</summary>
    public enum HideFlags
    {
        HideAndDontSave = 61,
    }

    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null through ==/!=, which is
    /// what the plugin's "x == null" checks rely on (e.g. textures re-created after destruction).
    /// </summary>
    public class Object
    {
        private static int s_nextId;

        private readonly int m_id;
        private string m_name = "";
        internal bool m_destroyed;

        public Object()
        {
            m_id = ++s_nextId;
            Engine.Register(this);
        }

        public string name
        {
            get { return GetName(); }
            set { m_name = value ?? ""; }
        }

        // A component shares its GameObject's name, so reading name goes through this.
        internal virtual string GetName()
        {
            return m_name;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return m_id;
        }

        /// <summary>Destroys the object at once: it then compares equal to null.</summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.m_destroyed) return;
            obj.DestroyNow();
        }

        /// <summary>Every live object of type T; components only on active GameObjects (not prefabs).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in Engine.LiveObjects())
                if (o is T t && (!(o is Component c) || c.gameObject.activeInHierarchy)) found.Add(t);
            return found.ToArray();
        }

        // Subclasses extend this to tear down what they own (components, children).
        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            Engine.Unregister(this);
        }

        private static bool IsNull(Object o)
        {
            return (object)o == null || o.m_destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_destroyed;
        }

        public override int GetHashCode()
        {
            return m_id;
        }
    }
}
