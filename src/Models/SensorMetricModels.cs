namespace ElriRia.SensorTerminal.Models;

/// <summary>
/// One metric as shown in tabs, cards and e-mails. The defaults render as an empty tab.
/// </summary>
public class MetricTab
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string Icon { get; set; } = "sensors";
    public double? Value { get; set; }
    public double? MinLimit { get; set; }
    public double? MaxLimit { get; set; }
}

/// <summary>
/// A current value from the sensor's "Metrics" array.
/// </summary>
public class SensorMetricItem
{
    public string MetricKey { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public double? Value { get; set; }
    public string Unit { get; set; } = string.Empty;
}

public class SensorHistoryPoint
{
    /// <summary>Unix seconds (UTC).</summary>
    public long RecordUTCTime { get; set; }
    public double Value { get; set; }
    public string MetricKey { get; set; } = string.Empty;

    public DateTime FormattedTime => DateTimeOffset.FromUnixTimeSeconds(RecordUTCTime).LocalDateTime;
}
