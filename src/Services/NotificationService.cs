using ElriRia.SensorTerminal.Models;

namespace ElriRia.SensorTerminal.Services;

/// <summary>
/// Keeps the in-memory alert list. Each evaluation compares every sensor's status with the one
/// seen last time; a change adds an item, logs it to the server and hands it to the e-mail engine.
/// The list and the last-seen statuses are lost when the app closes.
/// </summary>
public class NotificationService
{
    private readonly SensorService _sensorService;
    private readonly EmailNotificationService _emailService;
    private readonly AuthService _authService;
    private readonly List<NotificationItem> _notifications = new();
    private readonly Dictionary<Guid, SensorStatus> _lastStatuses = new();

    public NotificationService(SensorService sensorService, EmailNotificationService emailService, AuthService authService)
    {
        _sensorService = sensorService;
        _emailService = emailService;
        _authService = authService;
    }

    /// <summary>
    /// Newest first.
    /// </summary>
    public IReadOnlyList<NotificationItem> Notifications => _notifications;

    /// <summary>
    /// The server log and e-mail run in the background and are returned so a test can await
    /// them; Home does not. A sensor seen for the first time counts as coming from Normal.
    /// </summary>
    public Task EvaluateAlerts(IEnumerable<SensorModel> sensors)
    {
        var pending = new List<Task>();
        foreach (var sensor in sensors)
        {
            var curr = sensor.Status;
            var prev = _lastStatuses.TryGetValue(sensor.Id, out var seen) ? seen : SensorStatus.Normal;
            _lastStatuses[sensor.Id] = curr;
            if (curr == prev) continue;

            var (message, icon, iconClass) = Describe(curr);
            var now = DateTime.Now;
            _notifications.Insert(0, new NotificationItem
            {
                Id = Guid.NewGuid(),
                SensorId = sensor.Id,
                SensorName = sensor.Name,
                Message = message,
                RelativeTime = now.ToString("HH:mm"),
                Icon = icon,
                IconClass = iconClass,
                IsRead = false
            });

            bool assigned = sensor.ResponsibleUsernames != null
                && sensor.ResponsibleUsernames.Any(u => string.Equals(u, _authService.Username, StringComparison.OrdinalIgnoreCase));

            pending.Add(_sensorService.PostNotificationToDbAsync(new
            {
                SensorId = sensor.Id,
                SensorName = sensor.Name,
                Message = message,
                Status = curr.ToString(),
                PreviousStatus = prev.ToString(),
                Time = now.ToUniversalTime()
            }));
            pending.Add(_emailService.EvaluateAndDispatchAsync(sensor, prev, curr, assigned));
        }
        return Task.WhenAll(pending);
    }

    public void MarkAsRead(Guid id)
    {
        var item = _notifications.FirstOrDefault(n => n.Id == id);
        if (item != null) item.IsRead = true;
    }

    public void MarkAllAsRead() => _notifications.ForEach(n => n.IsRead = true);

    public void ClearAll() => _notifications.Clear();

    private static (string Message, string Icon, string IconClass) Describe(SensorStatus status) => status switch
    {
        SensorStatus.HighTempWarning => ("High threshold exceeded", "thermostat", "noti-icon-high"),
        SensorStatus.LowTempWarning => ("Below low threshold", "ac_unit", "noti-icon-low"),
        SensorStatus.Offline => ("Went offline", "wifi_off", "noti-icon-offline"),
        _ => ("Back to normal", "check_circle", "noti-icon-normal")
    };
}
