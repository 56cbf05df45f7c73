// Stand-in for the Unity engine: the frame loop (Engine.Frame), coroutines, Time and Debug (only what the plugin and game stand-in use).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

// Stand-in-only driver: the host calls Frame once per rendered frame.
public static class Engine
{
    internal static readonly List<MonoBehaviour> behaviours = new();
    internal static readonly List<Coroutine> coroutines = new();
    internal static readonly List<(Object obj, float due)> pendingDestroys = new();
    internal static bool inEndOfFrame;
    static readonly Dictionary<(Type, string), MethodInfo> methods = new();
    static readonly Dictionary<Type, int> orders = new();

    public static void Frame(float deltaTime)
    {
        Time.unscaledDeltaTime = deltaTime;
        // Any frame length passes through unchanged here, while Unity caps deltaTime at
        // Time.maximumDeltaTime.
        Time.deltaTime = deltaTime * Time.timeScale;
        Time.clock += Time.deltaTime;
        Time.realClock += deltaTime;
        Time.frameCount++;

        var list = behaviours.ToArray();
        Array.Sort(list, (a, b) => Order(a) != Order(b) ? Order(a).CompareTo(Order(b)) : a.id.CompareTo(b.id));
        foreach (var b in list)
            if (!b.destroyed && !b.started && b.isActiveAndEnabled)
            {
                b.started = true;
                if (Call(b, "Start") is IEnumerator e) b.StartCoroutine(e);
            }
        // Update and LateUpdate are called, but never FixedUpdate, which Unity calls on its own
        // fixed timestep.
        foreach (var b in list) if (!b.destroyed && b.started && b.isActiveAndEnabled) Call(b, "Update");
        foreach (var c in coroutines.ToArray()) if (c.ReadyNormal()) c.Step();
        foreach (var b in list) if (!b.destroyed && b.started && b.isActiveAndEnabled) Call(b, "LateUpdate");
        inEndOfFrame = true;
        foreach (var c in coroutines.ToArray()) if (c.waitEndOfFrame) { c.waitEndOfFrame = false; c.Step(); }
        inEndOfFrame = false;
        FlushDestroys();
    }

    // Destroys whose time has come take effect.
    static void FlushDestroys()
    {
        var due = pendingDestroys.Where(p => p.due <= Time.time).ToList();
        pendingDestroys.RemoveAll(p => p.due <= Time.time);
        foreach (var (obj, _) in due) Object.DestroyImmediate(obj);
    }

    static int Order(MonoBehaviour b)
    {
        var t = b.GetType();
        if (!orders.TryGetValue(t, out int o))
            orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
        return o;
    }

    // Calls a Unity message (Awake, Start, Update, ...) declared anywhere in the object's class chain; logs exceptions like Unity.
    internal static object Call(Object target, string message)
    {
        var t = target.GetType();
        if (!methods.TryGetValue((t, message), out var m))
        {
            for (Type x = t; x != null && m == null && x != typeof(MonoBehaviour) && x != typeof(ScriptableObject); x = x.BaseType)
                m = x.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[(t, message)] = m;
        }
        if (m == null) return null;
        try { return m.Invoke(target, null); }
        catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); return null; }
    }
}

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) { this.seconds = seconds; }
}

public sealed class WaitForEndOfFrame : YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    readonly MonoBehaviour owner;
    readonly Stack<IEnumerator> stack = new();
    internal bool done, waitEndOfFrame;
    int waitFrame;
    float waitUntil;
    Coroutine waitFor;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

    internal void Stop()
    {
        done = true;
        owner.coroutines.Remove(this);
        Engine.coroutines.Remove(this);
    }

    internal bool ReadyNormal() => !done && !waitEndOfFrame && Time.frameCount > waitFrame && Time.time >= waitUntil
        && (waitFor == null || waitFor.done);

    // Runs the routine to its next yield and files how long it waits.
    internal void Step()
    {
        if (done) return;
        if (owner.destroyed || !owner.gameObject.activeInHierarchy) { Stop(); return; }
        waitFor = null; waitUntil = 0;
        while (stack.Count > 0)
        {
            var top = stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception ex) { Debug.LogException(ex); Stop(); return; }
            if (done) return;
            if (!more) { stack.Pop(); continue; }
            waitFrame = Time.frameCount;
            switch (top.Current)
            {
                case IEnumerator nested: stack.Push(nested); continue;
                case WaitForSeconds w: waitUntil = Time.time + w.seconds; break;
                case WaitForEndOfFrame: waitEndOfFrame = true; if (Engine.inEndOfFrame) waitFrame = -1; break;
                case Coroutine c: waitFor = c; break;
            }
            return;
        }
        Stop();
    }
}

public static class Time
{
    public static float deltaTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    internal static double clock, realClock; // summed in double so that many frames do not drift
    public static float time => (float)clock;
    public static float unscaledTime => (float)realClock;
    public static int frameCount { get; internal set; }
    public static float timeScale = 1f;
}

public static class Debug
{
    /// <summary>
    /// Prints to standard output in this stub rather than to Unity's log.
    /// </summary>
    public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
    public static void LogException(Exception exception) => Console.WriteLine("[Exception] " + exception);
}
