// Stand-in for the Unity engine's MonoBehaviour and Coroutine, written from the plugin's callers.
using System.Collections;

namespace UnityEngine
{
    /// <summary>
    /// A scripted component. The engine finds its message methods (Awake, Start, Update, OnGUI) by
    /// name, whatever their visibility, and calls them from the frame loop.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        // Set by the engine: Awake has run, Start has run, the GUI depth of the last OnGUI.
        internal bool m_awoken;
        internal bool m_started;
        internal int m_guiDepth;

        /// <summary>Written by the plugin; Unity then leaves out its Layout event, which this engine never sends.</summary>
        public bool useGUILayout { get; set; } = true;

        /// <summary>Runs the routine up to its first yield now, then one step a frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new System.ArgumentNullException(nameof(routine));
            var co = new Coroutine(this, routine);
            Engine.StartCoroutine(co);
            return co;
        }
    }

    /// <summary>A running coroutine.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        internal int m_startFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
        }
    }
}
