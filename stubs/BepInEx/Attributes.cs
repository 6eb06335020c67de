// Stand-in for the plugin loader's (BepInEx's) plugin attributes, written from the plugin's callers.
// [BepInPlugin] names a plugin (GUID, display name, version); [BepInDependency] declares another plugin it
// needs or, with SoftDependency, merely loads after.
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

        // The [BepInPlugin] of a plugin type, or null when it has none.
        public static BepInPlugin FromType(Type pluginType)
        {
            if (pluginType == null)
            {
                return null;
            }
            object[] found = pluginType.GetCustomAttributes(typeof(BepInPlugin), false);
            return found.Length > 0 ? (BepInPlugin)found[0] : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; private set; }

        public DependencyFlags Flags { get; private set; }
    }
}
