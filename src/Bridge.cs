/*
 * Bridges mod code to game types loaded through MelonLoader and Il2CppInterop, using reflection by
 * name. Types() scans the loaded assemblies once and caches the result, and the finders and
 * Instances/InstancesAll build on that cache, wrapping live Unity objects as interop proxies. Get,
 * Set, Call and CallBest then reach members by name and convert arguments. CallNet and IsHost pick
 * which prefixed RPC variant to try first. PlayerType must be assigned by a caller before
 * OwnerPlayer and IsLocal can find players, and CallBest reports through the shared LastErr and
 * LastRet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;

namespace FunctionalShotgun;

internal static class Bridge
{
    /// <summary>
    /// Without DeclaredOnly, lookups with these flags also see inherited public instance members,
    /// but .NET reflection does not return private members of base types this way.
    /// </summary>
    internal const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Stays null until the first Types() call and is never rebuilt, so assemblies loaded after
    /// that are not searched.
    /// </summary>
    private static List<Type> _types;
    /// <summary>
    /// LastErr and LastRet are written only by CallBest and are overwritten on every call, so read
    /// them right after it.
    /// </summary>
    public static string LastErr = "";
    public static object LastRet;

    // lazily-collected game types (framework and loader assemblies skipped)
    private static IEnumerable<Type> Types()
    {
        if (_types != null) return _types;
        _types = new List<Type>();
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            string n = asm.GetName().Name;
            if (n.StartsWith("System") || n.StartsWith("Microsoft") || n.StartsWith("Mono.")
             || n.StartsWith("MelonLoader") || n.StartsWith("0Harmony") || n.StartsWith("Il2CppInterop"))
                continue;
            // A partial load keeps the types that did load, and any other failure skips the whole
            // assembly.
            try { _types.AddRange(asm.GetTypes()); }
            catch (ReflectionTypeLoadException e) { _types.AddRange(e.Types.Where(t => t != null)); }
            catch { }
        }
        return _types;
    }

    public static List<Type> TypesWhere(Func<Type, bool> pred)
    {
        var r = new List<Type>();
        // A predicate that throws counts as no match rather than aborting the scan.
        foreach (var t in Types()) { try { if (pred(t)) r.Add(t); } catch { } }
        return r;
    }

    /// <summary>
    /// While this is null, OwnerPlayer returns null and IsLocal falls back to the object's own
    /// IsOwner.
    /// </summary>
    public static Type PlayerType;

    /// <summary>
    /// Names are tried in order, and the first name that any interop type declares itself wins.
    /// Because of DeclaredOnly, a subclass that only inherits the member is not returned.
    /// </summary>
    public static Type FindTypeByMember(params string[] memberNames)
    {
        foreach (var m in memberNames)
        {
            Type t = Types().FirstOrDefault(tt =>
                typeof(Il2CppSystem.Object).IsAssignableFrom(tt) &&
                tt.GetMember(m, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly).Length > 0);
            if (t != null) return t;
        }
        return null;
    }
    /// <summary>
    /// Namespaces are ignored, so with duplicate simple names the first type in assembly
    /// enumeration order is returned.
    /// </summary>
    public static Type FindTypeByName(string simpleName)
        => Types().FirstOrDefault(t => t.Name == simpleName && typeof(Il2CppSystem.Object).IsAssignableFrom(t));
    /// <summary>
    /// Unlike FindTypeByName, this also returns non-interop types; IsHost uses it.
    /// </summary>
    public static Type FindTypeAny(string simpleName)
        => Types().FirstOrDefault(t => t.Name == simpleName);

    public static List<object> Instances(Type t)
    {
        var r = new List<object>();
        if (t == null) return r;
        try
        {
            // Each Unity object is rebuilt as type t from its native pointer, which needs t to
            // have a constructor taking that pointer. If an exception occurs, it is logged and the
            // items gathered so far are returned.
            foreach (UnityEngine.Object u in UnityEngine.Object.FindObjectsOfType(Il2CppType.From(t)))
                if (u != null) r.Add(Activator.CreateInstance(t, u.Pointer));
        }
        catch (Exception e) { Core.Log("Instances(" + t.Name + "): " + e.Message); }
        return r;
    }

    // Includes inactive / pooled / editor instances that FindObjectsOfType misses.
    public static List<object> InstancesAll(Type t)
    {
        var r = new List<object>();
        if (t == null) return r;
        try
        {
            foreach (UnityEngine.Object u in UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.From(t)))
                if (u != null) r.Add(Activator.CreateInstance(t, u.Pointer));
        }
        catch (Exception e) { Core.Log("InstancesAll(" + t.Name + "): " + e.Message); }
        return r;
    }

    /// <summary>
    /// Returns null when the type is unknown or has no active instance.
    /// </summary>
    public static object First(string typeName)
        => Instances(FindTypeByName(typeName)).FirstOrDefault();

    // ---- member access ----
    public static object Get(object o, string name)
    {
        if (o == null) return null;
        try
        {
            Type t = o.GetType();
            // A property is preferred over a field; a property without a getter falls through to
            // the field lookup. A missing member, a failure and a null value all return null.
            var p = t.GetProperty(name, All);
            if (p != null && p.CanRead) return p.GetValue(o);
            var f = t.GetField(name, All);
            if (f != null) return f.GetValue(o);
        }
        catch { }
        return null;
    }

    public static bool Set(object o, string name, object v)
    {
        // Unlike Get, this has no try, so conversion and setter exceptions reach the caller.
        if (o == null) return false;
        Type t = o.GetType();
        var p = t.GetProperty(name, All);
        if (p != null && p.CanWrite) { p.SetValue(o, To(v, p.PropertyType)); return true; }
        var f = t.GetField(name, All);
        if (f != null) { f.SetValue(o, To(v, f.FieldType)); return true; }
        return false;
    }

    // Converted as Call's arguments are, so an enum member takes a number and a member a value of
    // a type derived from its own.
    static object To(object v, Type type) => v == null ? Convert.ChangeType(v, type) : ConvertArg(v, type);

    public static bool Has(object o, string name)
    {
        if (o == null) return false;
        Type t = o.GetType();
        try
        {
            // Any overload with the name counts, whatever its parameters.
            return t.GetProperty(name, All) != null || t.GetField(name, All) != null ||
                   t.GetMethods(All).Any(m => m.Name == name);
        }
        catch { return false; }
    }

    public static string Str(object o) { try { return o?.ToString() ?? ""; } catch { return ""; } }

    public static bool TryPos(object o, out Vector3 pos)
    {
        pos = Vector3.zero;
        // The null test uses Unity's equality, so destroyed components and objects are rejected
        // too.
        if (o is Component c && c != null) { pos = c.transform.position; return true; }
        if (o is GameObject g && g != null) { pos = g.transform.position; return true; }
        return false;
    }

    public static bool Call(object o, string name, params object[] args)
    {
        if (o == null) return false;
        Type t = o.GetType();
        // Takes the first method with this name in GetMethods order, not the best overload.
        // Missing or null arguments become the default value or null, and extra arguments are
        // ignored; Call(o, "Fire", 3) on Fire(int, bool) invokes Fire(3, false).
        MethodInfo m = t.GetMethods(All).FirstOrDefault(x => x.Name == name);
        if (m == null) return false;
        try
        {
            ParameterInfo[] ps = m.GetParameters();
            var full = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                if (i < args.Length && args[i] != null) full[i] = ConvertArg(args[i], pt);
                else full[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
            }
            // A static method is invoked without a target.
            m.Invoke(m.IsStatic ? null : o, full);
            return true;
        }
        catch (Exception e) { Core.Log("Call " + name + " failed: " + (e.InnerException ?? e).Message); return false; }
    }

    static object ConvertArg(object v, Type t)
    {
        // A string is parsed as an enum member name and a number goes through ToObject. Otherwise
        // an assignable value passes through and the rest go to ChangeType, which throws for
        // values that cannot be converted.
        if (t.IsEnum)
        {
            if (v is string s) return Enum.Parse(t, s);
            return Enum.ToObject(t, v);
        }
        if (t.IsAssignableFrom(v.GetType())) return v;
        return Convert.ChangeType(v, t);
    }

    // --- generic method invocation ---
    // Try EVERY overload with the given name, scoring how many params we could
    // supply from the candidate pool.
    sealed class Cand
    {
        public MethodInfo M;
        public object[] Args;
        /// <summary>
        /// Counts the parameters filled from the pool; the rest hold defaults.
        /// </summary>
        public int Matched;
    }

    // build one argument array: try to satisfy every param from the pool
    static Cand Build(MethodInfo m, object[] pool)
    {
        // Each parameter first takes the earliest unused pool item that is an instance of its
        // type, then falls back to a primitive. For Fire(float dmg, bool crit) with pool {5,
        // true}, dmg takes 5 converted to 5f and crit takes true, so Matched is 2.
        ParameterInfo[] ps = m.GetParameters();
        var args = new object[ps.Length];
        bool[] used = new bool[pool.Length];   // a pool item is used at most once
        int matched = 0;
        for (int i = 0; i < ps.Length; i++)
        {
            Type pt = ps[i].ParameterType;
            // Ref and out parameters are matched against their element type.
            if (pt.IsByRef) pt = pt.GetElementType();
            // In the fallback test, a bool slot accepts only a bool and a non-bool slot only a
            // non-bool primitive.
            int pick = -1;
            for (int t = 0; t < pool.Length && pick < 0; t++)
                if (!used[t] && pool[t] != null && pt.IsInstanceOfType(pool[t])) pick = t;
            // primitive fallback: any other non-bool primitive fits a non-bool primitive slot
            for (int t = 0; t < pool.Length && pick < 0; t++)
                if (!used[t] && pool[t] != null && pt.IsPrimitive && pool[t].GetType().IsPrimitive
                    && pt == typeof(bool) == (pool[t] is bool))
                    pick = t;
            if (pick >= 0)
            {
                used[pick] = true; matched++;
                // ChangeType can throw here, for instance on overflow; CallBest records that and
                // moves on to the next overload.
                args[i] = pt.IsInstanceOfType(pool[pick]) ? pool[pick] : Convert.ChangeType(pool[pick], pt);
                continue;
            }
            // no match: defaults / null
            if (ps[i].HasDefaultValue && ps[i].DefaultValue != null && !(ps[i].DefaultValue is DBNull))
                args[i] = ps[i].DefaultValue;
            else
                args[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
        }
        return new Cand { M = m, Args = args, Matched = matched };
    }

    public static bool CallBest(object o, string name, params object[] pool)
    {
        LastErr = "";
        LastRet = null;
        // A null pool is treated as empty.
        if (pool == null) pool = new object[0];
        if (o == null) { LastErr = "no target"; return false; }
        var cands = new List<Cand>();
        foreach (var m in o.GetType().GetMethods(All))
        {
            // Open generic methods are skipped because they cannot be invoked without type
            // arguments.
            if (m.Name != name || m.ContainsGenericParameters) continue;
            try { cands.Add(Build(m, pool)); }
            catch (Exception e) { LastErr = name + ": " + e.Message; }
        }
        if (cands.Count == 0) { if (LastErr == "") LastErr = "no method " + name; return false; }

        // best first: most parameters satisfied from the pool, then fewest params
        int poolCount = pool.Count(x => x != null);
        // With pool {player}, Hit(Player, int) has Matched 1 and runs before Hit(), which has
        // Matched 0. Ties go to the shorter parameter list.
        foreach (var c in cands.OrderByDescending(x => x.Matched).ThenBy(x => x.Args.Length))
        {
            // When the pool has values, an overload that uses none of them is skipped unless it
            // takes no parameters.
            if (poolCount > 0 && c.Matched == 0 && c.Args.Length > 0) continue;
            try
            {
                // A failed invocation falls through to the next candidate, so LastErr keeps the
                // last failure.
                LastRet = c.M.Invoke(c.M.IsStatic ? null : o, c.Args);
                return true;
            }
            catch (Exception e) { LastErr = name + ": " + (e.InnerException ?? e).Message; }
        }
        if (LastErr == "") LastErr = name + ": no matching overload";
        return false;
    }

    public static bool CallAny(object[] targets, string name, params object[] pool)
    {
        // Null targets are skipped; LastErr describes only the last attempt.
        foreach (var t in targets)
            if (t != null && CallBest(t, name, pool)) return true;
        return false;
    }

    /// <summary>
    /// Call the first variant of an RPC that succeeds: svr_ first when we host,
    /// echo_ first when we are a client, then the plain name.
    /// </summary>
    public static string CallNet(object[] targets, string baseName, params object[] pool)
    {
        // On a host with baseName "Shoot", the order is svr_Shoot, echo_Shoot, Shoot. Every
        // variant is tried on one target before the next target.
        string[] prefixes = IsHost()
            ? new[] { "svr_" + baseName, "echo_" + baseName, baseName }
            : new[] { "echo_" + baseName, "svr_" + baseName, baseName };
        foreach (var t in targets)
        {
            if (t == null) continue;
            foreach (var p in prefixes)
                if (CallBest(t, p, pool)) return p;   // returns which variant ran
        }
        return null;
    }

    /// <summary>True if we are hosting (server started).</summary>
    public static bool IsHost()
    {
        // Reports host if any of the three static properties reads true. A missing type, missing
        // properties or a property that throws on read all lead to false.
        var fi = FindTypeAny("InstanceFinder");
        if (fi == null) return false;
        foreach (var pn in new[] { "IsServerStarted", "IsServer", "IsHostStarted" })
        {
            try
            {
                var pr = fi.GetProperty(pn, All);
                if (pr != null) { object v = pr.GetValue(null); if (v is bool b && b) return true; }
            }
            catch { }
        }
        return false;
    }

    public static bool IsOwner(object o)
    {
        // Only a boolean true counts; a missing member reads as not owned.
        var v = Get(o, "IsOwner");
        return v is bool b && b;
    }

    /// <summary>First LOCAL instance of a type (IsOwner), or the only instance.</summary>
    public static object LocalOf(Type t)
    {
        // Only active instances are searched; with no owned instance and several candidates, the
        // result is null.
        var all = Instances(t);
        var owned = all.FirstOrDefault(IsOwner);
        if (owned != null) return owned;
        return all.Count == 1 ? all[0] : null;
    }

    /// <summary>Find a component of type T on an object, searching its children or its parents.</summary>
    public static object Comp(object owner, Type t, bool inChildren)
    {
        Component root = owner as Component;
        // A GameObject is replaced by its transform so both searches use the Component API;
        // Unity's searches include the object itself.
        if (root == null && owner is GameObject g) root = g.transform;
        if (root == null || t == null) return null;
        try
        {
            // The child search includes inactive objects; the parent search uses Unity's default.
            Component c = inChildren
                ? root.GetComponentInChildren(Il2CppType.From(t), true)
                : root.GetComponentInParent(Il2CppType.From(t));
            return c == null ? null : Activator.CreateInstance(t, c.Pointer);
        }
        catch (Exception e) { Core.Log("Comp(" + t.Name + "): " + e.Message); return null; }
    }

    /// <summary>Walk an Il2Cpp / .NET collection into a List, any shape.</summary>
    public static List<object> Enumerate(object list)
    {
        var r = new List<object>();
        if (list == null) return r;
        try
        {
            // Plain enumeration is used when available; otherwise a Count or Length property and a
            // get_Item indexer are used. If neither exists, the failure is logged and the list
            // comes back empty, or partial if the indexer fails midway.
            if (list is System.Collections.IEnumerable en) { foreach (var x in en) r.Add(x); return r; }
            Type t = list.GetType();
            PropertyInfo cnt = t.GetProperty("Count") ?? t.GetProperty("Length");
            MethodInfo idx = t.GetMethod("get_Item");
            int n = Convert.ToInt32(cnt.GetValue(list));
            for (int i = 0; i < n; i++) r.Add(idx.Invoke(list, new object[] { i }));
        }
        catch (Exception e) { Core.Log("Enumerate: " + e.Message); }
        return r;
    }

    /// <summary>The player that owns this object (if any): the object itself if it is
    /// a player, otherwise a player component on it or its parents.</summary>
    public static object OwnerPlayer(object o)
    {
        if (o == null || PlayerType == null) return null;
        if (PlayerType.IsInstanceOfType(o)) return o;
        return Comp(o, PlayerType, false);
    }

    /// <summary>True if this object is ours (directly or via its owner).</summary>
    public static bool IsLocal(object o)
    {
        if (o == null) return false;
        if (IsOwner(o)) return true;
        // Comp returns null when PlayerType is null, so the result then rests on IsOwner alone.
        var p = Comp(o, PlayerType, false);
        return p != null && IsOwner(p);
    }

    public static string Sig(MethodInfo m)
    {
        try
        {
            // Produces text like "Gun.Fire(Single dmg, Boolean crit) -> Void"; if reading the
            // signature fails, only the method name is returned.
            return (m.DeclaringType != null ? m.DeclaringType.Name : "?") + "." + m.Name + "(" +
                   string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) +
                   ") -> " + m.ReturnType.Name;
        }
        catch { return m.Name; }
    }
}
