using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

/// <summary>
/// Optional bridge to Ultimate SCM (Smart Config Manager).
///
/// The mod compiles WITHOUT referencing Ultimate SCM. The panel command is registered
/// through Ultimate SCM's public <c>UltimateSCM.PanelAPI.RegisterPanelForAssembly</c>,
/// found by reflection. If SCM is already loaded when this mod starts, registration happens
/// immediately; if it is loaded later, the API is called from a short-lived assembly-load
/// hook. When SCM is missing, we do nothing.
/// </summary>
internal static class SCMPanel
{
    private sealed class PendingPanel
    {
        public string Command;
        public bool AdminOnly;
    }

    private static bool _assemblyHooked;
    private static readonly object Gate = new object();
    private static readonly List<PendingPanel> Pending = new List<PendingPanel>();

    /// <summary>
    /// Registers at once when SCM is already loaded; otherwise queues the command and waits for
    /// SCM's assembly to load. A null or blank command throws ArgumentException, and the command is
    /// stored trimmed.
    /// </summary>
    public static void Register(string Command, bool AdminOnly = false)
    {
        if (string.IsNullOrWhiteSpace(Command))
            throw new ArgumentException("Panel command cannot be empty.", nameof(Command));

        var panel = new PendingPanel { Command = Command.Trim(), AdminOnly = AdminOnly };
        if (TryRegister(panel))
            return;

        lock (Gate)
        {
            // Entries with the same command (ignoring case) and the same AdminOnly flag are queued
            // once, so repeated calls before SCM loads send one registration.
            if (!Pending.Any(p => string.Equals(p.Command, panel.Command, StringComparison.OrdinalIgnoreCase) &&
                                  p.AdminOnly == panel.AdminOnly))
                Pending.Add(panel);

            // The flag is read and set under Gate, so concurrent callers subscribe the handler
            // only once.
            if (!_assemblyHooked)
            {
                _assemblyHooked = true;
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            }
        }
        // SCM may have loaded between the first try and the hook, so the queue is tried once more.
        FlushPending();
    }

    private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
    {
        try
        {
            if (args?.LoadedAssembly == null ||
                !string.Equals(args.LoadedAssembly.GetName().Name, "Ultimate_SCM", StringComparison.OrdinalIgnoreCase))
                return;

            FlushPending();
        }
        catch
        {
            // Never let an assembly-load notification break another mod's startup.
        }
    }

    private static void FlushPending()
    {
        PendingPanel[] snapshot;
        lock (Gate)
        {
            // Works on a copy so the reflective call into SCM runs outside the lock.
            snapshot = Pending.ToArray();
        }

        foreach (var panel in snapshot)
        {
            // A failed entry stays queued and is retried on the next load event.
            if (!TryRegister(panel))
                continue;

            lock (Gate)
            {
                Pending.Remove(panel);
            }
        }

        lock (Gate)
        {
            // The hook is removed only when nothing is left to register.
            if (Pending.Count == 0 && _assemblyHooked)
            {
                AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
                _assemblyHooked = false;
            }
        }
    }

    /// <summary>
    /// Returns false for any failure: SCM not loaded, the type or method signature not found, or
    /// the call throwing.
    /// </summary>
    private static bool TryRegister(PendingPanel panel)
    {
        try
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "Ultimate_SCM", StringComparison.OrdinalIgnoreCase));
            if (assembly == null) return false;

            var panelApi = assembly.GetType("UltimateSCM.PanelAPI", false, false);
            var method = panelApi?.GetMethod("RegisterPanelForAssembly",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(string), typeof(bool), typeof(Assembly) },
                null);
            if (method == null) return false;

            // Passes this assembly so SCM ties the panel to this mod.
            method.Invoke(null, new object[] { panel.Command, panel.AdminOnly, typeof(SCMPanel).Assembly });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
