using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace SteamAD
{
    internal static class RF
    {
        // type -> its FieldInfos by name; a miss is cached too (null entry), so patches pay the reflection cost once
        private static readonly Dictionary<Type, Dictionary<string, FieldInfo>> Cache = new Dictionary<Type, Dictionary<string, FieldInfo>>();

        internal static FieldInfo Field(Type t, string name)
        {
            // A null type or name returns null without caching anything.
            if (t == null || name == null) return null;
            Dictionary<string, FieldInfo> d;
            if (!Cache.TryGetValue(t, out d))
            {
                d = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
                Cache[t] = d;
            }
            FieldInfo f;
            if (!d.TryGetValue(name, out f))
            {
                // a field missing here (renamed in a future game version, say) must not sink the caller it protects
                try { f = AccessTools.Field(t, name); } catch { f = null; }
                // A null is stored too, so a missing field is not looked up again.
                d[name] = f;
            }
            return f;
        }

        internal static object Obj(object o, string name)
        {
            if (o == null) return null;
            FieldInfo f = Field(o.GetType(), name);
            // A failing read returns null, the same as a missing field.
            try { return f != null ? f.GetValue(o) : null; } catch { return null; }
        }

        internal static object Static(Type t, string name)
        {
            FieldInfo f = Field(t, name);
            try { return f != null ? f.GetValue(null) : null; } catch { return null; }
        }

        internal static T Get<T>(object o, string name, T fallback)
        {
            object v = Obj(o, name);
            // No conversion is done: a null, or a float read as int, gives the fallback.
            return v is T ? (T)v : fallback;
        }
    }
}
