/*
 * Covers the model rules behind the jobs, plus one NotificationService check. By the InlineData
 * cases, offline (last seen over 120 s, or disconnected) outranks a high reading, high outranks
 * low, and humidity has its own limits, with a null humidity ignored. Metric tabs come from
 * Metrics when there are any and from the legacy fields otherwise, and Status follows whichever
 * source is used. Notifications are raised per change of a sensor's status, not per evaluation.
 */
using ElriRia.SensorTerminal.Models;
using ElriRia.SensorTerminal.Services;

namespace ElriRia.SensorTerminal.Tests;

/// <summary>
/// The rules the jobs rest on: sensor status, metric tabs and their limits, recipient parsing and
/// when a notification is raised.
/// </summary>
[Collection("app")]
public class RuleTests(AppFixture fixture)
{
    [Theory]
    [InlineData(121, false, 22.0, 45.0, SensorStatus.Offline)]
    [InlineData(120, false, 22.0, 45.0, SensorStatus.Normal)]
    [InlineData(5, true, 40.0, 45.0, SensorStatus.Offline)]          // disconnected beats a high reading
    [InlineData(5, false, 28.5, 45.0, SensorStatus.HighTempWarning)]
    [InlineData(5, false, 28.5, 10.0, SensorStatus.HighTempWarning)] // high beats low
    [InlineData(5, false, 17.5, 45.0, SensorStatus.LowTempWarning)]
    [InlineData(5, false, 22.0, 61.0, SensorStatus.HighTempWarning)] // humidity has its own limits
    [InlineData(5, false, 22.0, 29.0, SensorStatus.LowTempWarning)]
    [InlineData(5, false, 22.0, null, SensorStatus.Normal)]
    public void Status_follows_last_seen_disconnection_and_the_limits(double lastSeen, bool disconnected, double temperature, double? humidity, SensorStatus expected)
    {
        // The same limits hold for every case: 18–28 °C and 30–60 % humidity.
        var sensor = new SensorModel
        {
            LastSeenSecond = lastSeen, IsDisconnected = disconnected, Temperature = temperature, Humidity = humidity,
            MinTemperature = 18, MaxTemperature = 28, MinHumidity = 30, MaxHumidity = 60
        };
        Assert.Equal(expected, sensor.Status);
    }

    [Fact]
    public void Metric_tabs_come_from_Metrics_before_the_legacy_fields_and_carry_the_limits()
    {
        var sensor = new SensorModel
        {
            Temperature = 22, BatteryLevel = 80, MinTemperature = 18, MaxTemperature = 28,
            Metrics = [new() { MetricKey = "temperature", Value = 30 }, new() { MetricKey = "Co2", Value = 5000 }]
        };
        var tabs = sensor.GetAvailableMetricTabs();
        Assert.Equal(["Temperature", "Co2"], tabs.Select(t => t.Key));
        Assert.Equal((18.0, 28.0), (tabs[0].MinLimit, tabs[0].MaxLimit));
        Assert.Null(tabs[1].MaxLimit);
        Assert.Equal(SensorStatus.HighTempWarning, sensor.Status);

        // With Metrics empty, the tabs come from Temperature and BatteryLevel, and Status uses 22,
        // which is Normal.
        sensor.Metrics.Clear();
        Assert.Equal(["Temperature", "Battery"], sensor.GetAvailableMetricTabs().Select(t => t.Key));
        Assert.Equal(SensorStatus.Normal, sensor.Status);
    }

    [Theory]
    [InlineData(" a@x.com ; bad, ;b@y.com;", "a@x.com|b@y.com")]
    [InlineData("Ops <a@x.com>", "")]
    [InlineData("", "")]
    public void Recipients_split_on_comma_and_semicolon_trim_and_drop_invalid(string text, string expected)
    {
        var settings = new EmailAlertSettingsModel { RecipientEmails = text };
        Assert.Equal(expected, string.Join("|", settings.GetParsedRecipients()));
    }

    [Fact]
    public async Task A_first_seen_alert_raises_one_item_and_a_repeated_status_raises_none()
    {
        using var app = fixture.NewApp();
        var service = app.Services.GetRequiredService<NotificationService>();
        var normal = new SensorModel { Id = Guid.NewGuid(), Name = "Calm", Temperature = 22, MaxTemperature = 28 };
        var hot = new SensorModel { Id = Guid.NewGuid(), Name = "Hot", Temperature = 35, MaxTemperature = 28 };

        // Two identical evaluations raise a single item for the hot sensor, and nothing for the
        // sensor within its limits.
        await service.EvaluateAlerts([normal, hot]);
        await service.EvaluateAlerts([normal, hot]);

        var item = Assert.Single(service.Notifications);
        Assert.Equal((hot.Id, "High threshold exceeded", false), (item.SensorId, item.Message, item.IsRead));

        // Cooling to 22 raises "Back to normal", listed ahead of the older alert, so newest comes
        // first.
        hot.Temperature = 22;
        await service.EvaluateAlerts([normal, hot]);
        Assert.Equal(["Back to normal", "High threshold exceeded"], service.Notifications.Select(n => n.Message));
    }
}
