// Stand-in for the Unity engine's player loop (object registry, script messages, coroutines, GUI event dispatch), written from the plugin's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The engine's inner workings: live objects, the MonoBehaviours it drives and their coroutines,
    /// and one frame of the loop (Start, Update, coroutines, LateUpdate, then OnGUI per GUI event).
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
            public MethodInfo Awake, Start, Update, LateUpdate, OnGUI, OnDestroy;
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
                LateUpdate = Find(type, "LateUpdate"),
                OnGUI = Find(type, "OnGUI"),
                OnDestroy = Find(type, "OnDestroy"),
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
        private static object Call(MonoBehaviour mb, MethodInfo method)
        {
            if (method == null) return null;
            try
            {
                return method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e, mb.GetType().FullName + "." + method.Name);
                return null;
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
            var mb = c as MonoBehaviour;
            if ((object)mb == null) return;
            if (mb.m_awoken) Call(mb, MessagesOf(mb.GetType()).OnDestroy);
            foreach (var co in mb.m_coroutines) co.m_done = true;
            mb.m_coroutines.Clear();
            s_behaviours.Remove(mb);
        }

        /// <summary>Awake has run, and the script is enabled on an active GameObject.</summary>
        private static bool Runnable(MonoBehaviour mb)
        {
            return !mb.m_destroyed && mb.m_awoken && mb.enabled && mb.m_gameObject.activeInHierarchy;
        }

        // ----------------------------------------------------------- coroutines ----

        internal static void StartCoroutine(Coroutine co)
        {
            s_coroutines.Add(co);
            Step(co);
        }

        /// <summary>Runs the coroutine until it yields something to wait for, or ends.</summary>
        private static void Step(Coroutine co)
        {
            co.m_lastStepFrame = Time.frameCount;
            co.m_waitFor = null;
            while (co.m_stack.Count > 0)
            {
                var top = co.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    LogException(e, co.m_owner.GetType().FullName + " coroutine");
                    co.m_stack.Clear();
                    break;
                }
                if (!more)
                {
                    // A finished nested routine hands control back to its parent at once.
                    co.m_stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.m_stack.Push(nested);
                    continue;
                }
                if (y is WaitForSeconds wait)
                {
                    co.m_waitFor = wait;
                    co.m_resumeAt = Time.time + wait.m_seconds;
                }
                else if (y is Coroutine other)
                {
                    co.m_waitFor = other;
                }
                // Anything else (null included) waits for the next frame.
                return;
            }
            co.m_done = true;
            co.m_owner.m_coroutines.Remove(co);
        }

        private static bool Ready(Coroutine co)
        {
            if (co.m_waitFor is WaitForSeconds) return Time.time >= co.m_resumeAt;
            if (co.m_waitFor is Coroutine other) return other.m_done;
            return true;
        }

        private static void ResumeCoroutines()
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                // Coroutines die with their script or when its GameObject is deactivated.
                if (co.m_owner.m_destroyed || !co.m_owner.m_gameObject.activeInHierarchy)
                {
                    co.m_done = true;
                    co.m_owner.m_coroutines.Remove(co);
                    continue;
                }
                // One started during this frame's Update waits for the next frame.
                if (co.m_lastStepFrame == Time.frameCount) continue;
                if (Ready(co)) Step(co);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        // ---------------------------------------------------------------- frame ----

        /// <summary>One frame: time, input, Start, Update, coroutines, LateUpdate, then the GUI events.</summary>
        internal static void Frame(float dt, List<Event> inputEvents, Vector2 mouse)
        {
            Time.Advance(dt);
            var scripts = s_behaviours.ToArray();

            foreach (var mb in scripts)
            {
                if (!Runnable(mb) || mb.m_started) continue;
                mb.m_started = true;
                // A Start that returns IEnumerator runs as a coroutine.
                if (Call(mb, MessagesOf(mb.GetType()).Start) is IEnumerator routine) mb.StartCoroutine(routine);
            }
            foreach (var mb in scripts)
            {
                if (Runnable(mb) && mb.m_started) Call(mb, MessagesOf(mb.GetType()).Update);
            }
            ResumeCoroutines();
            foreach (var mb in scripts)
            {
                if (Runnable(mb) && mb.m_started) Call(mb, MessagesOf(mb.GetType()).LateUpdate);
            }

            var events = new List<Event>();
            events.Add(new Event { type = EventType.Layout, m_screenMouse = mouse });
            events.AddRange(inputEvents);
            events.Add(new Event { type = EventType.Repaint, m_screenMouse = mouse });
            foreach (var e in events) DispatchGUI(e);
        }

        /// <summary>
        /// Runs OnGUI of every script for one event. Repaint and Layout go back to front (highest
        /// GUI.depth first), input front to back; once an input event is used nobody else sees it.
        /// </summary>
        private static void DispatchGUI(Event e)
        {
            var scripts = new List<MonoBehaviour>();
            foreach (var mb in s_behaviours)
            {
                if (Runnable(mb) && MessagesOf(mb.GetType()).OnGUI != null) scripts.Add(mb);
            }
            bool backToFront = e.type == EventType.Repaint || e.type == EventType.Layout;
            // List.Sort is not stable; the index keeps equal depths in registration order.
            var order = new List<KeyValuePair<int, MonoBehaviour>>();
            for (int i = 0; i < scripts.Count; i++) order.Add(new KeyValuePair<int, MonoBehaviour>(i, scripts[i]));
            order.Sort((a, b) =>
            {
                int c = backToFront ? b.Value.m_guiDepth.CompareTo(a.Value.m_guiDepth) : a.Value.m_guiDepth.CompareTo(b.Value.m_guiDepth);
                return c != 0 ? c : a.Key.CompareTo(b.Key);
            });

            GUI.BeginEvent();
            bool repaint = e.type == EventType.Repaint;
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
                    try
                    {
                        Call(mb, MessagesOf(mb.GetType()).OnGUI);
                        mb.m_guiDepth = GUI.depth;
                    }
                    finally
                    {
                        GUI.EndOnGUI();
                    }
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

        /// <summary>Destroys every object (scripts get OnDestroy) and forgets all scripts and coroutines.</summary>
        internal static void DestroyAll()
        {
            // OnDestroy may create objects of its own, so a few passes are made.
            for (int pass = 0; pass < 10 && s_objects.Count > 0; pass++)
            {
                var all = new List<Object>(s_objects.Values);
                // Root GameObjects first: they take their children and components with them.
                foreach (var o in all)
                {
                    if (o is GameObject go && !go.m_destroyed && (object)go.transform.parent == null) Object.Destroy(go);
                }
                foreach (var o in all)
                {
                    if (!o.m_destroyed) Object.Destroy(o);
                }
            }
            s_objects.Clear();
            s_behaviours.Clear();
            s_coroutines.Clear();
        }
    }
}
