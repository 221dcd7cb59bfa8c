namespace ElriRia.SensorTerminal.Models;

/// <summary>
/// One entry of the alert panel. Icon is a material symbol name, IconClass a CSS class for the
/// icon box.
/// </summary>
public class NotificationItem
{
    public Guid Id { get; set; }
    public Guid SensorId { get; set; }
    public string SensorName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string RelativeTime { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public string IconClass { get; set; } = string.Empty;
    public bool IsRead { get; set; }
}
