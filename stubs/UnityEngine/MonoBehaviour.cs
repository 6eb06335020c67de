// Stand-in for the Unity engine's MonoBehaviour, Coroutine, YieldInstruction and WaitForSeconds, written from the plugin's callers.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A scripted component. The engine finds its message methods (Awake, Start, Update, LateUpdate,
    /// OnGUI, OnDestroy) by name, whatever their visibility, and calls them from the frame loop.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        // Set by the engine: Awake has run, Start has run, the GUI depth of the last OnGUI.
        internal bool m_awoken;
        internal bool m_started;
        internal int m_guiDepth;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        /// <summary>Unity skips the Layout event for scripts that turn this off; kept for the plugin's write.</summary>
        public bool useGUILayout { get; set; } = true;

        /// <summary>
        /// Runs the routine up to its first yield now, then resumes it every frame after Update: a null
        /// (or any other value) waits one frame, WaitForSeconds waits that long, a nested IEnumerator or
        /// Coroutine runs to its end first.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new System.ArgumentNullException(nameof(routine));
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            Engine.StartCoroutine(co);
            return co;
        }
    }

    /// <summary>Base of the objects a coroutine can yield to wait on something.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine; yielding one waits until it has finished.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        // Innermost routine on top: nested IEnumerators run before their parent continues.
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_waitFor;
        internal float m_resumeAt;
        internal int m_lastStepFrame = -1;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }
    }

    /// <summary>Suspends a coroutine for the given number of seconds of game time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }
}
