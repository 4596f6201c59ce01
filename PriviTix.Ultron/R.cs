// Reflection helpers. Every game access goes through member *names*.
//
// Resolution walks the type's BaseType chain explicitly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PriviTix.Ultron
{
    internal static class R
    {
        /// <summary>
        /// Static members are included so that Get, Set and Call also work when they are handed a
        /// Type instead of an instance.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private static readonly Dictionary<Type, Dictionary<string, MemberInfo>> members = new Dictionary<Type, Dictionary<string, MemberInfo>>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo[]>> methods = new Dictionary<Type, Dictionary<string, MethodInfo[]>>();
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        internal static Type Type(string name)
        {
            Type t;
            // Only hits are cached. An unknown name rescans every loaded assembly on each call,
            // and it must be namespace-qualified, as Assembly.GetType expects.
            if (types.TryGetValue(name, out t)) return t;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                t = a.GetType(name, false);
                if (t != null) { types[name] = t; return t; }
            }
            return null;
        }

        private static MemberInfo Member(Type t, string name)
        {
            Dictionary<string, MemberInfo> map;
            if (!members.TryGetValue(t, out map)) members[t] = map = new Dictionary<string, MemberInfo>();
            MemberInfo m;
            if (map.TryGetValue(name, out m)) return m;
            // GetField and GetProperty do not return private members declared on base classes, so
            // each level is asked in turn. The nearest level wins, and at one level a field wins
            // over a property.
            for (var c = t; c != null && m == null; c = c.BaseType)
                m = (MemberInfo)c.GetField(name, Flags) ?? c.GetProperty(name, Flags);
            // A miss is stored as null, so a member that is absent from a type is never searched
            // for again.
            map[name] = m;
            return m;
        }

        internal static object Get(object o, string name)
        {
            Prof.Reflect++;
            if (o == null) return null;
            // Passing a Type reads its static members, with a null target.
            var t = o as Type ?? o.GetType();
            var m = Member(t, name);
            var f = m as FieldInfo;
            if (f != null) return f.GetValue(o is Type ? null : o);
            var p = m as PropertyInfo;
            if (p != null && p.CanRead && p.GetIndexParameters().Length == 0) return p.GetValue(o is Type ? null : o, null);
            return null;
        }

        internal static T Get<T>(object o, string name, T fallback = default(T))
        {
            var v = Get(o, name);
            // Nothing is converted. A missing member, a null value, or a boxed int read as float
            // all return fallback.
            return v is T ? (T)v : fallback;
        }

        internal static bool Set(object o, string name, object value)
        {
            if (o == null) return false;
            var m = Member(o as Type ?? o.GetType(), name);
            var f = m as FieldInfo;
            // Readonly fields are refused, and the call returns false.
            if (f != null && !f.IsInitOnly) { f.SetValue(o is Type ? null : o, value); return true; }
            var p = m as PropertyInfo;
            if (p != null && p.CanWrite) { p.SetValue(o is Type ? null : o, value, null); return true; }
            return false;
        }

        internal static MethodInfo Method(Type type, string name, int count = -1)
        {
            if (type == null) return null;
            Dictionary<string, MethodInfo[]> map;
            if (!methods.TryGetValue(type, out map)) methods[type] = map = new Dictionary<string, MethodInfo[]>();
            MethodInfo[] cand;
            // Candidates are cached per type and name. With count -1 the first one in GetMethods
            // order is taken; otherwise it is the first with exactly count parameters, whatever
            // their types.
            if (!map.TryGetValue(name, out cand)) map[name] = cand = type.GetMethods(Flags).Where(m => m.Name == name).ToArray();
            for (int i = 0; i < cand.Length; i++)
                if (count < 0 || cand[i].GetParameters().Length == count) return cand[i];
            return null;
        }

        internal static object Call(object o, string name, params object[] args)
        {
            if (o == null) return null;
            var t = o as Type ?? o.GetType();
            // The overload is chosen by argument count alone.
            var m = Method(t, name, args.Length);
            return m == null ? null : m.Invoke(o is Type ? null : o, args);
        }

        internal static bool Any(object o)
        {
            // Tells whether an enumerable yields at least one item, without walking the rest.
            // Anything that is not enumerable counts as empty.
            var e = o as System.Collections.IEnumerable;
            if (e == null) return false;
            var it = e.GetEnumerator();
            try { return it.MoveNext(); }
            finally { (it as IDisposable)?.Dispose(); }
        }
    }
}
