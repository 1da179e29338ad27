// Stand-in for the Unity engine's logging, application, physics, layers and key codes
// (UnityEngine.dll): logs go to the console, no collider is simulated, so rays hit nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum LogType { Error, Assert, Warning, Log, Exception }

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;
    public static bool runInBackground { get; set; }
    /// <summary>
    /// Quit only sets EngineHost.QuitRequested and returns, whereas Unity's Application.Quit ends
    /// the player.
    /// </summary>
    public static void Quit() => EngineHost.QuitRequested = true;
    internal static void Raise(string condition, string stackTrace, LogType type)
        => logMessageReceived?.Invoke(condition, stackTrace, type);
}

/// Prints each message to the console and hands it to Application.logMessageReceived.
public static class Debug
{
    /// <summary>
    /// Log and LogWarning give Application.logMessageReceived an empty stack trace, whereas Unity
    /// by default passes the caller's stack trace.
    /// </summary>
    public static void Log(object message) => Write(message?.ToString(), "", LogType.Log);
    public static void LogWarning(object message) => Write(message?.ToString(), "", LogType.Warning);
    public static void LogError(object message) => Write(message?.ToString(), Environment.StackTrace, LogType.Error);
    public static void LogException(Exception e) => Write(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);

    private static void Write(string text, string stack, LogType type)
    {
        Console.WriteLine(type == LogType.Log ? text : $"[{type}] {text}");
        Application.Raise(text, stack, type);
    }
}

public struct LayerMask
{
    // The layer names src uses, at fixed numbers.
    private static readonly string[] Names = BuildNames();
    private static string[] BuildNames()
    {
        var n = new string[32];
        n[0] = "Default"; n[8] = "item"; n[9] = "piece"; n[10] = "static_solid"; n[11] = "terrain";
        return n;
    }

    public int value;
    public static implicit operator int(LayerMask m) => m.value;
    public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    public static int NameToLayer(string name) => Array.IndexOf(Names, name);
    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
    public static int GetMask(params string[] names)
    {
        int mask = 0;
        foreach (string s in names) { int l = NameToLayer(s); if (l >= 0) mask |= 1 << l; }
        return mask;
    }
}

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
}

public static class Physics
{
    /// No colliders are simulated: a ray hits nothing.
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
    {
        hitInfo = default;
        return false;
    }
}

public class Rigidbody : Component
{
    /// <summary>
    /// Nothing in this stub moves the body by linearVelocity or by gravity, and the value is only
    /// stored, unlike Unity's physics step.
    /// </summary>
    public Vector3 linearVelocity;
    public bool isKinematic;
    public Vector3 position { get => transform.position; set => transform.position = value; }
}

public class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

    /// The world box around the collider: its local box taken through the transform.
    public Bounds bounds
    {
        get
        {
            LocalBox(out Vector3 c, out Vector3 e);
            var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }
    internal virtual void LocalBox(out Vector3 center, out Vector3 extents) { center = Vector3.zero; extents = Vector3.zero; }
}

public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;
    internal override void LocalBox(out Vector3 c, out Vector3 e) { c = center; e = size * 0.5f; }
}

public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    internal override void LocalBox(out Vector3 c, out Vector3 e) { c = center; e = Vector3.one * radius; }
}

public class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    public float height = 2f;
    /// The long axis: 0 x, 1 y, 2 z.
    public int direction = 1;
    internal override void LocalBox(out Vector3 c, out Vector3 e)
    {
        c = center;
        float half = Math.Max(radius, height * 0.5f);
        e = new Vector3(direction == 0 ? half : radius, direction == 1 ? half : radius, direction == 2 ? half : radius);
    }
}

/// <summary>
/// Members here are numbered from 0 in order, unlike Unity, whose KeyCode values follow character
/// codes (A is 97), so numbers cast to or from KeyCode differ from Unity's.
/// </summary>
public enum KeyCode
{
    None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
    UpArrow, DownArrow, LeftArrow, RightArrow,
    Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
    Mouse0, Mouse1, Mouse2,
}
