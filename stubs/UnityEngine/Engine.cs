// Stand-in for the Unity engine's player loop (object registry, script messages, coroutines, GUI event dispatch), written from the plugin's callers.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The engine's inner workings: live objects, the MonoBehaviours it drives and their coroutines,
    /// and one frame of the loop (Start, Update, coroutines, then OnGUI per GUI event).
    /// The host drives it through EngineHost.
    /// </summary>
    internal static class Engine
    {
        // Set by GameObject.AddComponent while the component's constructor runs.
        internal static GameObject s_creatingFor;
        internal static Type s_creatingType;

        private static readonly Dictionary<int, Object> s_objects = new Dictionary<int, Object>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        // Message methods of a script type, found once by name (any visibility, declared anywhere
        // between the script's type and MonoBehaviour).
        private sealed class Messages
        {
            public MethodInfo Awake, Start, Update, OnGUI;
        }

        private static readonly Dictionary<Type, Messages> s_messages = new Dictionary<Type, Messages>();

        // ------------------------------------------------------------- registry ----

        internal static void Register(Object o)
        {
            s_objects[o.GetInstanceID()] = o;
        }

        internal static void Unregister(Object o)
        {
            s_objects.Remove(o.GetInstanceID());
        }

        internal static IEnumerable<Object> LiveObjects()
        {
            return s_objects.Values;
        }

        // ------------------------------------------------------------- messages ----

        private static Messages MessagesOf(Type type)
        {
            Messages m;
            if (s_messages.TryGetValue(type, out m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"),
                Start = Find(type, "Start"),
                Update = Find(type, "Update"),
                OnGUI = Find(type, "OnGUI"),
            };
            s_messages[type] = m;
            return m;
        }

        private static MethodInfo Find(Type type, string name)
        {
            // Private methods of base classes are invisible through the derived type, so each level
            // is asked on its own; the most derived declaration wins.
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>Calls a message; an exception is logged and the loop goes on, as in Unity.</summary>
        private static void Call(MonoBehaviour mb, MethodInfo method)
        {
            if (method == null) return;
            try
            {
                method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e, mb.GetType().FullName + "." + method.Name);
            }
        }

        internal static void LogException(Exception e, string where)
        {
            EngineHost.Print("exception in " + where + ": " + e);
        }

        internal static void ComponentAdded(Component c)
        {
            var mb = c as MonoBehaviour;
            if ((object)mb == null) return;
            s_behaviours.Add(mb);
            // Awake runs at once on an active GameObject, otherwise when it is activated.
            if (mb.m_gameObject.activeInHierarchy) DoAwake(mb);
        }

        internal static void AwakePending(GameObject activated)
        {
            foreach (var mb in s_behaviours.ToArray())
            {
                if (!mb.m_awoken && !mb.m_destroyed && mb.m_gameObject.activeInHierarchy) DoAwake(mb);
            }
        }

        private static void DoAwake(MonoBehaviour mb)
        {
            mb.m_awoken = true;
            Call(mb, MessagesOf(mb.GetType()).Awake);
        }

        internal static void ComponentDestroying(Component c)
        {
            // Its coroutines end with it: ResumeCoroutines drops those of a destroyed script.
            if (c is MonoBehaviour mb) s_behaviours.Remove(mb);
        }

        /// <summary>Awake has run, and the script is enabled on an active GameObject.</summary>
        private static bool Runnable(MonoBehaviour mb)
        {
            return !mb.m_destroyed && mb.m_awoken && mb.enabled && mb.m_gameObject.activeInHierarchy;
        }

        // ----------------------------------------------------------- coroutines ----

        internal static void StartCoroutine(Coroutine co)
        {
            co.m_startFrame = Time.frameCount;
            if (Step(co)) s_coroutines.Add(co);
        }

        /// <summary>
        /// Runs the routine up to its next yield; false once it has ended (or thrown). Whatever it yields
        /// waits for the next frame: the plugin yields only null.
        /// </summary>
        private static bool Step(Coroutine co)
        {
            try
            {
                return co.m_routine.MoveNext();
            }
            catch (Exception e)
            {
                LogException(e, co.m_owner.GetType().FullName + " coroutine");
                return false;
            }
        }

        private static void ResumeCoroutines()
        {
            foreach (var co in s_coroutines.ToArray())
            {
                // One started during this frame's Update waits for the next frame.
                if (co.m_startFrame == Time.frameCount) continue;
                // Coroutines die with their script or when its GameObject is deactivated.
                if (co.m_owner.m_destroyed || !co.m_owner.m_gameObject.activeInHierarchy || !Step(co)) s_coroutines.Remove(co);
            }
        }

        // ---------------------------------------------------------------- frame ----

        /// <summary>One frame: time, input, Start, Update, coroutines, then the GUI events.</summary>
        internal static void Frame(float dt, List<Event> inputEvents, Vector2 mouse)
        {
            Time.Advance(dt);
            var scripts = s_behaviours.ToArray();

            foreach (var mb in scripts)
            {
                if (!Runnable(mb) || mb.m_started) continue;
                mb.m_started = true;
                Call(mb, MessagesOf(mb.GetType()).Start);
            }
            foreach (var mb in scripts)
            {
                if (Runnable(mb) && mb.m_started) Call(mb, MessagesOf(mb.GetType()).Update);
            }
            ResumeCoroutines();

            DispatchGUI(new Event { type = EventType.Layout, m_screenMouse = mouse });
            foreach (var e in inputEvents) DispatchGUI(e);
            DispatchGUI(new Event { type = EventType.Repaint, m_screenMouse = mouse });
        }

        /// <summary>
        /// Runs OnGUI of every script for one event. Repaint goes back to front (highest GUI.depth
        /// first), input front to back; once an input event is used nobody else sees it.
        /// </summary>
        private static void DispatchGUI(Event e)
        {
            var scripts = new List<MonoBehaviour>();
            foreach (var mb in s_behaviours)
            {
                if (Runnable(mb) && MessagesOf(mb.GetType()).OnGUI != null) scripts.Add(mb);
            }
            bool repaint = e.type == EventType.Repaint;
            // List.Sort is not stable; the index keeps equal depths in registration order.
            var order = new List<KeyValuePair<int, MonoBehaviour>>();
            for (int i = 0; i < scripts.Count; i++) order.Add(new KeyValuePair<int, MonoBehaviour>(i, scripts[i]));
            order.Sort((a, b) =>
            {
                int c = repaint ? b.Value.m_guiDepth.CompareTo(a.Value.m_guiDepth) : a.Value.m_guiDepth.CompareTo(b.Value.m_guiDepth);
                return c != 0 ? c : a.Key.CompareTo(b.Key);
            });

            GUI.BeginEvent();
            if (repaint) GUI.s_drawing = new List<Drawn>();
            try
            {
                foreach (var pair in order)
                {
                    var mb = pair.Value;
                    if (e.type == EventType.Used) break;
                    if (!Runnable(mb)) continue;
                    // Unity leaves out the Layout event for scripts that switch GUILayout off.
                    if (e.type == EventType.Layout && !mb.useGUILayout) continue;
                    Event.current = e;
                    GUI.BeginOnGUI(((mb.GetInstanceID() & 0x1FFFF) + 1) << 13);
                    Call(mb, MessagesOf(mb.GetType()).OnGUI);
                    mb.m_guiDepth = GUI.depth;
                }
            }
            finally
            {
                Event.current = null;
                if (repaint)
                {
                    EngineHost.Screen = GUI.s_drawing;
                    GUI.s_drawing = null;
                }
            }
        }

        // ---------------------------------------------------------------- reset ----

        /// <summary>
        /// Destroys every object (so that what still holds one sees null) and forgets all scripts and coroutines.
        /// What is kept out of unloading (HideAndDontSave) stays, as do the plugin's statics that hold it.
        /// </summary>
        internal static void DestroyAll()
        {
            foreach (var o in new List<Object>(s_objects.Values))
            {
                if (o.hideFlags != HideFlags.HideAndDontSave) Object.Destroy(o);
            }
            s_behaviours.Clear();
            s_coroutines.Clear();
        }
    }
}
