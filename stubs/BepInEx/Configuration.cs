// Stand-in for BepInEx's configuration API, written from the plug-in's callers. The file holds only what is read
// back: a [section] line, then its "key = value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();
    private Dictionary<(string, string), string> _values;
    private bool _reloading;

    /// <summary>The file is written as entries are bound, so saveOnInit (false from the plug-in base) adds nothing.</summary>
    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        _values = Read();
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!_entries.TryGetValue((section, key), out var entry))
        {
            _values.TryGetValue((section, key), out var text);
            _entries[(section, key)] = entry = new ConfigEntry<T>(this, defaultValue, configDescription ?? new ConfigDescription(""), text);
            Save();
        }
        return (ConfigEntry<T>)entry;
    }

    public void Save() => File.WriteAllLines(ConfigFilePath, _entries.GroupBy(p => p.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal)
        .SelectMany(g => g.OrderBy(p => p.Key.Item2, StringComparer.Ordinal).Select(p => $"{p.Key.Item2} = {p.Value.Text}")
            .Prepend($"[{g.Key}]").Append("")));

    // Does not write the file; entries missing from it keep their value.
    public void Reload()
    {
        _values = Read();
        _reloading = true;
        try
        {
            foreach (var p in _entries.Where(p => _values.ContainsKey(p.Key)))
            {
                p.Value.SetText(_values[p.Key]);
            }
        }
        finally
        {
            _reloading = false;
        }
    }

    internal void OnSet()
    {
        if (!_reloading)
        {
            Save();
        }
    }

    private Dictionary<(string, string), string> Read()
    {
        var values = new Dictionary<(string, string), string>();
        var section = "";
        foreach (var line in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()) : new string[0])
        {
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line[1..^1].Trim();
            }
            else if (!line.StartsWith("#") && line.IndexOf('=') is var i and > 0)
            {
                values[(section, line[..i].Trim())] = line[(i + 1)..].Trim();
            }
        }
        return values;
    }
}

public abstract class ConfigEntryBase
{
    internal abstract void SetText(string text);
    internal abstract string Text { get; }

    internal static string ToText(object value) =>
        value is bool b ? (b ? "true" : "false") : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : $"{value}";
}

public class ConfigEntry<T> : ConfigEntryBase
{
    private readonly ConfigFile _file;
    private T _value;

    internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description, string text)
    {
        _file = file;
        DefaultValue = defaultValue;
        Description = description;
        _value = Clamp(text != null && TryParse(text, out var v) ? v : defaultValue);
    }

    public event EventHandler SettingChanged;

    public T DefaultValue { get; }
    public ConfigDescription Description { get; }

    public T Value
    {
        get => _value;
        set
        {
            value = Clamp(value);
            if (!EqualityComparer<T>.Default.Equals(value, _value))
            {
                _value = value;
                _file.OnSet();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

    private static bool TryParse(string text, out T value)
    {
        try
        {
            var t = typeof(T);
            value = (T)(t.IsEnum ? Enum.Parse(t, text, true) : Convert.ChangeType(text, t, CultureInfo.InvariantCulture));
            return true;
        }
        catch
        {
            value = default;
            return false;
        }
    }

    internal override void SetText(string text)
    {
        if (TryParse(text, out var v))
        {
            Value = v;
        }
    }

    internal override string Text => ToText(_value);
}

public class ConfigDescription
{
    /// <summary>The description is for people reading the file, which the stand-in's file leaves out; the range
    /// clamps the value.</summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => AcceptableValues = acceptableValues;

    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

/// <summary>
/// Any pair of bounds is accepted here, whereas BepInEx's own AcceptableValueRange throws an
/// ArgumentException when minValue is not lower than maxValue.
/// </summary>
public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; } = minValue;
    public T MaxValue { get; } = maxValue;

    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
}
