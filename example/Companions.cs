// The host's part for the two companion plugins the plugin links to (stand-ins in stubs/Scm and stubs/Uqol): like a
// mod manager it installs each one's package (its DLL, manifest.json and Translations) in a folder of its own under
// the loader's plugin folder, and the loader loads it with that DLL as its location (the assembly is the same DLL
// in the host's own folder).
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

internal static class Companions
{
    // Loads "scm" or "uqol" (scm-late is scm, loaded after the plugin).
    internal static void Load(string name)
    {
        string asm = name.StartsWith("scm") ? "Ultimate_SCM" : name == "uqol" ? "UltimateQOL" : throw new ArgumentException("no companion named " + name);
        string package = asm == "UltimateQOL" ? "Cynotix-Ultimate_QOL" : "Cynotix-Ultimate_SCM";
        string from = Path.Combine(AppContext.BaseDirectory, package), to = Path.Combine(Paths.PluginPath, package);
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
        string dll = Path.Combine(to, asm + ".dll");
        File.Copy(Path.Combine(AppContext.BaseDirectory, asm + ".dll"), dll, true);
        // Loaded by name here, not before: nothing in the host names the companions' types.
        foreach (Type t in Assembly.Load(asm).GetTypes())
        {
            if (typeof(BaseUnityPlugin).IsAssignableFrom(t))
            {
                Chainloader.LoadPlugin(t, dll);
            }
        }
    }
}
