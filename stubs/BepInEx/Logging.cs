// Stand-in for BepInEx's logging API, written from the plug-in's callers.
using System;

namespace BepInEx.Logging;

public class ManualLogSource(string sourceName)
{
    public void LogError(object data) => Log("Error", data);

    private void Log(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{sourceName}] {data}");
}
