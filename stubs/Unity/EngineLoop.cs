// Stand-in for Unity's player loop, Time, coroutines, Resources and Debug: the host steps frames of 1/60 s, each with
// its fixed steps of 0.02 s (FixedUpdate, then physics, then WaitForFixedUpdate), then Update, coroutines, LateUpdate
// and the deferred destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class EngineLoop
{
    public const float FrameTime = 1f / 60f;
    internal static readonly List<Object> PendingDestroy = [];
    private static readonly List<Coroutine> Coroutines = [];
    private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
    private static float _frameTime;

    /// <summary>Runs whole frames until the given game time has passed.</summary>
    public static void Run(float seconds)
    {
        for (int i = Mathf.RoundToInt(seconds / FrameTime); i > 0; i--)
        {
            Step();
        }
    }

    public static void Step()
    {
        Time.frameCount++;
        _frameTime += FrameTime;
        while (Time.fixedTime + Time.fixedDeltaTime <= _frameTime + 1e-5f)
        {
            Time.fixedTime += Time.fixedDeltaTime;
            Time.time = Time.fixedTime;
            Broadcast("FixedUpdate");
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
            {
                body.Simulate(Time.fixedDeltaTime);
            }
            Resume(c => c.fixedWait);
        }
        // realtimeSinceStartup follows game time in this stub, advancing exactly 1/60 s a frame,
        // whereas Unity's measures real elapsed time.
        Time.time = Time.realtimeSinceStartup = _frameTime;
        Broadcast("Update");
        Resume(c => !c.fixedWait && c.frame < Time.frameCount && Time.time >= c.resumeAt - 1e-5f);
        Broadcast("LateUpdate");
        while (PendingDestroy.Count > 0)
        {
            Object obj = PendingDestroy[0];
            PendingDestroy.RemoveAt(0);
            Object.DestroyImmediate(obj);
        }
    }

    /// <summary>Awakes the components of every object below this one that has become active in the hierarchy.</summary>
    internal static void Wake(GameObject root)
    {
        foreach (MonoBehaviour behaviour in root.Subtree().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray())
        {
            if (!behaviour.awoken && !behaviour.destroyed)
            {
                behaviour.awoken = true;
                Call(behaviour, "Awake");
            }
        }
    }

    private static void Broadcast(string message)
    {
        foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!behaviour.started && behaviour.isActiveAndEnabled && !behaviour.destroyed)
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
        }
        foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (behaviour.isActiveAndEnabled && !behaviour.destroyed)
            {
                Call(behaviour, message);
            }
        }
    }

    /// <summary>Calls a message method, public or private, declared on the behaviour's class or a base class; an
    /// exception is logged and the loop goes on, as in Unity.</summary>
    internal static void Call(MonoBehaviour behaviour, string message)
    {
        Type type = behaviour.GetType();
        if (!Methods.TryGetValue((type, message), out MethodInfo method))
        {
            for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            Methods[(type, message)] = method;
        }
        try
        {
            method?.Invoke(behaviour, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException);
        }
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        Coroutine coroutine = new() { owner = owner, routine = routine };
        if (Advance(coroutine))
        {
            Coroutines.Add(coroutine);
        }
        return coroutine;
    }

    private static bool Advance(Coroutine coroutine)
    {
        if (!coroutine.routine.MoveNext())
        {
            return false;
        }
        coroutine.frame = Time.frameCount;
        coroutine.fixedWait = coroutine.routine.Current is WaitForFixedUpdate;
        coroutine.resumeAt = Time.time + (coroutine.routine.Current is WaitForSeconds wait ? wait.seconds : 0f);
        return true;
    }

    private static void Resume(Func<Coroutine, bool> due)
    {
        foreach (Coroutine coroutine in Coroutines.ToArray())
        {
            // A coroutine is dropped here once its owner is destroyed, inactive in the hierarchy
            // or only disabled; Unity keeps running a behaviour's coroutines when just its enabled
            // flag is cleared, and stops them on deactivation or destruction.
            if (coroutine.owner == null || !coroutine.owner.isActiveAndEnabled)
            {
                Coroutines.Remove(coroutine);
            }
            else if (due(coroutine))
            {
                try
                {
                    if (!Advance(coroutine))
                    {
                        Coroutines.Remove(coroutine);
                    }
                }
                catch (Exception e)
                {
                    Coroutines.Remove(coroutine);
                    Debug.LogException(e);
                }
            }
        }
    }
}

public sealed class Coroutine
{
    internal MonoBehaviour owner;
    internal IEnumerator routine;
    internal int frame;
    internal float resumeAt;
    internal bool fixedWait;
}

public sealed class WaitForSeconds(float seconds)
{
    internal readonly float seconds = seconds;
}

public sealed class WaitForFixedUpdate
{
}

public static class Time
{
    public static float time { get; internal set; }

    public static float fixedTime { get; internal set; }

    public static float realtimeSinceStartup { get; internal set; }

    public static int frameCount { get; internal set; }

    /// <summary>
    /// Always one frame of 1/60 s in this stub; Unity reports the measured duration of the last
    /// frame.
    /// </summary>
    public static float unscaledDeltaTime => EngineLoop.FrameTime;

    /// <summary>
    /// Fixed at 0.02 s and read-only in this stub; in Unity 0.02 is only the default and the
    /// property can be set.
    /// </summary>
    public static float fixedDeltaTime { get; } = 0.02f;
}

public static class Resources
{
    private static readonly Dictionary<string, Object> Assets = new();

    /// <summary>Stand-in only: the game registers its prefabs under their Resources paths.</summary>
    public static void Add(string path, Object asset) => Assets[path] = asset;

    public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out Object asset) ? asset as T : null;
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);

    public static void LogError(object message) => Console.WriteLine("Error: " + message);

    public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
}
