// Stand-in for BepInEx's logging API, written from the plug-in's callers.
using UnityEngine;

namespace BepInEx.Logging;

/// <summary>Writes through the engine's log, so that the host has one console log.</summary>
public class ManualLogSource(string sourceName)
{
    public void LogError(object data) => Debug.LogError($"{sourceName}: {data}");
}
