namespace DynamiteLauncher;

/// <summary>
/// The plug-in's identity, as BepInEx.PluginInfoProps generates it from the project: the GUID also names the config
/// file and the Harmony instance.
/// </summary>
public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "DynamiteLauncher";
    public const string PLUGIN_NAME = "DynamiteLauncher";
    public const string PLUGIN_VERSION = "1.0.0";
}
