// Stand-in for the Unity engine's MonoBehaviour, coroutines and player loop (UnityEngine.dll):
// the host calls EngineHost.Step for each frame; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class MonoBehaviour : Behaviour
{
    /// Every MonoBehaviour not yet destroyed, in the order they were added.
    internal static readonly List<MonoBehaviour> Live = new();
    [NonSerialized] internal bool _awoken, _started;

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var co = new Coroutine(this, routine);
        EngineHost.Coroutines.Add(co);
        co.Run();
        return co;
    }
    public void StopCoroutine(Coroutine co) { if (co != null) co.Done = true; }
    public void StopAllCoroutines()
    {
        foreach (Coroutine co in EngineHost.Coroutines) if (co.Owner == this) co.Done = true;
    }

    internal void Activate()
    {
        if (!_awoken) { _awoken = true; Call("Awake"); }
        if (enabled && !_destroyed && gameObject.activeInHierarchy) Call("OnEnable");
    }

    // The object left the active hierarchy: coroutines stop, OnDisable runs.
    internal void Deactivate()
    {
        StopAllCoroutines();
        if (_awoken && enabled) Call("OnDisable");
    }

    internal void Kill(bool wasActive)
    {
        if (wasActive) Deactivate();
        else StopAllCoroutines();
        if (_awoken) Call("OnDestroy");
        _destroyed = true;
        Live.Remove(this);
    }

    private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

    /// Runs the named engine message (Awake, Start, Update, ...) if the class declares one;
    /// an exception is logged, as the engine does, and does not stop the frame.
    internal object Call(string message)
    {
        Type type = GetType();
        if (!Methods.TryGetValue((type, message), out MethodInfo m))
        {
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            Methods[(type, message)] = m;
        }
        if (m == null) return null;
        try { return m.Invoke(this, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
    }
}

public class YieldInstruction { }

public sealed class WaitForSecondsRealtime : YieldInstruction
{
    internal readonly float Seconds;
    public WaitForSecondsRealtime(float seconds) { Seconds = seconds; }
}

public sealed class WaitForEndOfFrame : YieldInstruction { }

/// A running coroutine: a stack of enumerators, the innermost on top, and what it waits for.
public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour Owner;
    private readonly Stack<IEnumerator> _stack = new();
    internal bool Done;
    private int _frame;                 // frame of the last yield
    private float _untilReal = -1f;     // real time to wait for
    private bool _endOfFrame;
    private Coroutine _waitFor;
    private readonly List<Coroutine> _waiters = new();

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; _stack.Push(routine); }

    internal bool Ready(bool endOfFramePass)
    {
        if (Done || _waitFor != null) return false;
        if (endOfFramePass) return _endOfFrame && Time.frameCount >= _frame;
        if (_endOfFrame || Time.frameCount <= _frame) return false;
        if (_untilReal >= 0f) return Time.realtimeSinceStartup >= _untilReal;
        return true;
    }

    /// Runs until the next yield that has to wait.
    internal void Run()
    {
        _endOfFrame = false; _untilReal = -1f;
        while (!Done)
        {
            IEnumerator top = _stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); Finish(); return; }
            if (!more)
            {
                _stack.Pop();
                if (_stack.Count == 0) { Finish(); return; }
                continue;
            }
            object y = top.Current;
            if (y is IEnumerator nested) { _stack.Push(nested); continue; }
            if (y is Coroutine c)
            {
                if (c.Done) continue;
                _waitFor = c; c._waiters.Add(this);
                return;
            }
            _frame = Time.frameCount;
            if (y is WaitForSecondsRealtime wr) _untilReal = Time.realtimeSinceStartup + wr.Seconds;
            else if (y is WaitForEndOfFrame) _endOfFrame = true;
            return;
        }
    }

    private void Finish()
    {
        Done = true;
        foreach (Coroutine w in _waiters.ToArray())
        {
            w._waitFor = null;
            if (!w.Done) w.Run();
        }
        _waiters.Clear();
    }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float realtimeSinceStartup { get; internal set; }
    public static int frameCount { get; internal set; }
    /// 0 while the game is paused; the host sets it.
    public static float timeScale { get; set; } = 1f;
}

/// The host's side of the engine: the example and the tests step frames with it.
public static class EngineHost
{
    internal static readonly List<Coroutine> Coroutines = new();

    /// Raised at the very end of each Step.
    public static event Action AfterFrame;

    /// Set by Application.Quit().
    public static bool QuitRequested { get; set; }

    /// One frame: time moves on by deltaTime, Start (once) and Update run on every active and
    /// enabled MonoBehaviour, then LateUpdate, then the coroutines that are due, then those
    /// waiting for the end of the frame, then AfterFrame.
    public static void Step(float deltaTime = 0.05f)
    {
        Time.frameCount++;
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.unscaledTime += deltaTime;
        Time.realtimeSinceStartup += deltaTime;

        MonoBehaviour[] all = MonoBehaviour.Live.ToArray();
        foreach (MonoBehaviour mb in all)
            if (!mb._started && mb.isActiveAndEnabled)
            {
                mb._started = true;
                if (mb.Call("Start") is IEnumerator routine) mb.StartCoroutine(routine);
            }
        foreach (MonoBehaviour mb in all) if (mb._started && mb.isActiveAndEnabled) mb.Call("Update");
        foreach (MonoBehaviour mb in all) if (mb._started && mb.isActiveAndEnabled) mb.Call("LateUpdate");

        foreach (bool endOfFrame in new[] { false, true })
            foreach (Coroutine co in Coroutines.ToArray())
                if (co.Ready(endOfFrame)) co.Run();
        Coroutines.RemoveAll(c => c.Done);

        AfterFrame?.Invoke();
    }
}
