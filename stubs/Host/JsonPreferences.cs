// Stand-in for MAUI's platform Preferences (Microsoft.Maui.Storage.IPreferences) on a system MAUI
// does not support: every value lives in one JSON file, written through on each change.
using System.Text.Json;

namespace ElriRia.SensorTerminal.Host;

/// <summary>
/// Keeps preferences in one JSON file. The shared name is ignored: the app keeps one set.
/// </summary>
public class JsonPreferences : IPreferences
{
    private readonly string _path;
    private readonly Dictionary<string, JsonElement> _values;
    private readonly object _gate = new();

    public JsonPreferences(string path)
    {
        _path = path;
        _values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? new()
            : new();
    }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_gate) return _values.ContainsKey(key);
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_gate) { if (_values.Remove(key)) Save(); }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_gate) { _values.Clear(); Save(); }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_gate)
        {
            if (value is null) _values.Remove(key);
            else _values[key] = JsonSerializer.SerializeToElement(value);
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_gate)
        {
            if (!_values.TryGetValue(key, out var element)) return defaultValue;
            try { return element.Deserialize<T>() ?? defaultValue; }
            catch (JsonException) { return defaultValue; }
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
    }
}
