// Stand-in for the Unity engine's ScriptableObject, written from the callers of the game stand-in (Recipe derives from it).
namespace UnityEngine
{
    /// <summary>A data object that is not attached to a GameObject.</summary>
    public class ScriptableObject : Object
    {
        /// <summary>Creates one, as Unity wants it made (not with "new").</summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)System.Activator.CreateInstance(typeof(T), true);
        }
    }
}
