/*
 * Models one sensor's readings and derives its state and display text on demand. Status asks
 * GetAvailableMetricTabs for tabs built by CreateTab, which fills in canonical details from
 * KnownMetrics and attaches temperature or humidity limits, then compares values with those
 * limits. StatusText and StatusBadgeClass map that status to a label and CSS class. Nothing is
 * cached, so each read walks the metrics again.
 */
namespace ElriRia.SensorTerminal.Models;

/// <summary>
/// The two warning values are chosen from any metric tab that carries limits, and CreateTab gives
/// limits only to temperature and humidity.
/// </summary>
public enum SensorStatus
{
    Normal,
    HighTempWarning,
    LowTempWarning,
    Offline
}

/// <summary>
/// One sensor as read from the telemetry server. Status and the display strings are computed from
/// the readings, so they follow every refresh.
/// </summary>
public class SensorModel
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public double? Temperature { get; set; }
    public double? Humidity { get; set; }
    public double? Co2 { get; set; }
    public int? BatteryLevel { get; set; }
    public double? Formaldehyde { get; set; }
    public double? Tvoc { get; set; }
    public double? Pm25 { get; set; }
    public double? Pm10 { get; set; }
    public bool IsDisconnected { get; set; }
    public string LastSeenString { get; set; } = string.Empty;
    public double LastSeenSecond { get; set; }
    public string LocationName { get; set; } = string.Empty;
    public DateTime LastUpdated { get; set; }
    public Guid? SensorLevelId { get; set; }
    public string SensorLevelName { get; set; } = string.Empty;
    public List<Guid> SensorGroupIds { get; set; } = new();
    public string GroupName { get; set; } = string.Empty;
    public List<string> GroupNames { get; set; } = new();
    public List<string> ResponsibleUsernames { get; set; } = new();
    public List<Guid> ResponsibleUserIds { get; set; } = new();
    public List<string> ResponsibleUserFullNames { get; set; } = new();
    public double? MinTemperature { get; set; }
    public double? MaxTemperature { get; set; }
    public double? MinHumidity { get; set; }
    public double? MaxHumidity { get; set; }
    public List<SensorMetricItem> Metrics { get; set; } = new();
    public List<SensorHistoryPoint> HistoryPoints { get; set; } = new();

    /// <summary>
    /// Offline wins over any reading. Otherwise a value above its max beats one below its min.
    /// </summary>
    public SensorStatus Status
    {
        get
        {
            // Offline when flagged or when last seen more than 120 seconds ago; exactly 120 still
            // counts as online.
            if (IsDisconnected || LastSeenSecond > 120) return SensorStatus.Offline;
            var tabs = GetAvailableMetricTabs();
            // Lifted comparisons with a null value or a null limit are false, so a metric without
            // limits or without a reading raises no warning. For example, 31.5 against a MaxLimit
            // of 30 gives HighTempWarning.
            if (tabs.Any(t => t.Value > t.MaxLimit)) return SensorStatus.HighTempWarning;
            if (tabs.Any(t => t.Value < t.MinLimit)) return SensorStatus.LowTempWarning;
            return SensorStatus.Normal;
        }
    }

    public string StatusText => Status switch
    {
        SensorStatus.HighTempWarning => "High Alert",
        SensorStatus.LowTempWarning => "Low Alert",
        SensorStatus.Offline => "Offline",
        _ => "Normal"
    };

    public string StatusBadgeClass => Status switch
    {
        SensorStatus.HighTempWarning or SensorStatus.LowTempWarning => "badge-alert",
        SensorStatus.Offline => "badge-offline",
        _ => "badge-normal"
    };

    /// <summary>
    /// Largest whole unit only, e.g. 90 seconds gives "1m". The UI adds "ago".
    /// </summary>
    public string FormattedLastUpdate
    {
        get
        {
            // Negative ages clamp to zero and integer division drops fractions: -5 gives "0s",
            // 7200 gives "2h", 200000 gives "2d".
            long s = (long)Math.Max(0, LastSeenSecond);
            if (s < 60) return $"{s}s";
            if (s < 3600) return $"{s / 60}m";
            if (s < 86400) return $"{s / 3600}h";
            return $"{s / 86400}d";
        }
    }

    /// <summary>
    /// F1 rounds to one decimal, so 21.46 gives "21.5 °C"; no reading gives "-- °C".
    /// </summary>
    public string FormattedTemperature => Temperature.HasValue ? $"{Temperature.Value:F1} °C" : "-- °C";

    /// <summary>
    /// One tab per server metric when the sensor reports any, else one per legacy field that holds
    /// a value. Known keys are returned in their canonical spelling.
    /// </summary>
    public List<MetricTab> GetAvailableMetricTabs()
    {
        // Server metrics take precedence: once any is present, the legacy fields are ignored even
        // when they hold values.
        if (Metrics.Count > 0)
            return Metrics.Select(m => CreateTab(m.MetricKey, m.Value, m.Name, m.Unit)).ToList();

        // This fixed order decides the tab order; BatteryLevel is an int and widens to double?
        // here.
        var legacy = new (string Key, double? Value)[]
        {
            ("Temperature", Temperature), ("Humidity", Humidity), ("Co2", Co2), ("Pm25", Pm25),
            ("Pm10", Pm10), ("Battery", BatteryLevel), ("Tvoc", Tvoc), ("Formaldehyde", Formaldehyde)
        };
        return legacy.Where(l => l.Value.HasValue).Select(l => CreateTab(l.Key, l.Value, null, null)).ToList();
    }

    /// <summary>
    /// Maps each known key to its canonical spelling, display name, unit and material icon name.
    /// </summary>
    private static readonly Dictionary<string, (string Key, string Name, string Unit, string Icon)> KnownMetrics =
        new (string Key, string Name, string Unit, string Icon)[]
        {
            ("Temperature", "Temperature", "°C", "thermostat"),
            ("Humidity", "Humidity", "%", "water_drop"),
            ("Co2", "CO₂", "ppm", "co2"),
            ("Pm25", "PM2.5", "μg/m³", "blur_on"),
            ("Pm10", "PM10", "μg/m³", "grain"),
            ("Battery", "Battery", "%", "battery_full"),
            ("Tvoc", "TVOC", "mg/m³", "air"),
            ("Formaldehyde", "Formaldehyde", "mg/m³", "science"),
        }.ToDictionary(m => m.Key, StringComparer.OrdinalIgnoreCase);

    private MetricTab CreateTab(string key, double? value, string? name, string? unit)
    {
        // Unknown keys keep the server's name (or the key when there is none) and unit, with the
        // default icon. For example, key "Noise" with no name gets the name "Noise" and an empty
        // unit.
        var tab = new MetricTab { Key = key, Name = name ?? key, Unit = unit ?? string.Empty, Value = value };
        if (KnownMetrics.TryGetValue(key, out var known))
        {
            // The lookup ignores case, so "temperature" becomes "Temperature".
            tab.Key = known.Key;
            // A name that merely echoes the key is replaced, so key and name "co2" both become
            // "CO₂"; any other server name is kept.
            if (string.IsNullOrWhiteSpace(name) || name == key) tab.Name = known.Name;
            if (string.IsNullOrWhiteSpace(unit)) tab.Unit = known.Unit;
            tab.Icon = known.Icon;
        }

        // Runs on the canonical key, so a server key "temperature" still picks up MinTemperature
        // and MaxTemperature; no other metric gets limits.
        if (tab.Key == "Temperature") { tab.MinLimit = MinTemperature; tab.MaxLimit = MaxTemperature; }
        else if (tab.Key == "Humidity") { tab.MinLimit = MinHumidity; tab.MaxLimit = MaxHumidity; }
        return tab;
    }
}
