// Stand-in for the plugin loader's (BepInEx's) plugin attributes, written from the plugin's callers.
// [BepInPlugin] names a plugin (GUID, display name, version); [BepInDependency] declares another plugin it
// needs or, with SoftDependency, merely loads after (the host here loads plugins in the order it names them).
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version parsed;
            this.Version = System.Version.TryParse(Version, out parsed) ? parsed : null;
        }

        public string GUID { get; set; }

        public string Name { get; set; }

        public Version Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }
}
