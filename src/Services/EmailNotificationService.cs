/*
 * Sends sensor alert emails and test emails, going either through the Gmail API via
 * GoogleAuthService or through a MailKit SMTP connection, depending on the settings' ProviderType.
 * Settings are stored as one JSON string in MAUI Preferences and mirrored in a cached object.
 * LoadSettings or SaveSettings must run before EvaluateAndDispatchAsync sees stored settings. Each
 * status change passed to EvaluateAndDispatchAsync goes through scope, event and per-sensor
 * cooldown filters before HTML is built and handed to DispatchMessageAsync. A Google token refresh
 * during a send writes the new token into the settings object it was given and persists it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using ElriRia.SensorTerminal.Models;

namespace ElriRia.SensorTerminal.Services;

/// <summary>
/// Cooldown times are kept only in memory on the instance, so a new instance starts with no sensor
/// on cooldown.
/// </summary>
public class EmailNotificationService
{
    /// <summary>
    /// Preferences key under which the whole settings object is stored as a single JSON string;
    /// LoadSettings and SaveSettings both use it.
    /// </summary>
    private const string PrefKey = "ElriRia_EmailAlertSettings_v1";
    private readonly GoogleAuthService _googleAuth;

    // Per-sensor timestamp tracker for cooldown enforcement: SensorId -> Last Sent Time (UTC)
    private readonly Dictionary<Guid, DateTime> _lastSentTimes = new();

    // Cached settings used by the polling loops
    private EmailAlertSettingsModel _cachedSettings = new();

    /// <summary>
    /// The supplied GoogleAuthService handles both token refresh and Gmail sends.
    /// </summary>
    public EmailNotificationService(GoogleAuthService googleAuthService)
    {
        _googleAuth = googleAuthService;
    }

    /// <summary>
    /// The parameterless form builds its own GoogleAuthService over a new HttpClient.
    /// </summary>
    public EmailNotificationService()
    {
        _googleAuth = new GoogleAuthService(new System.Net.Http.HttpClient());
    }

    // --- 1. CONFIGURATION STORAGE & SYNC RETRIEVALS ---

    public EmailAlertSettingsModel GetSettings() => _cachedSettings;

    /// <summary>
    /// Reads the JSON from Preferences and replaces the cache with the parsed model. An empty or
    /// whitespace value, a null deserialization result, or any exception such as malformed JSON
    /// falls through to a fresh default model. That model also replaces the cache, so previously
    /// cached settings are discarded in those cases.
    /// </summary>
    public EmailAlertSettingsModel LoadSettings()
    {
        try
        {
            var json = Preferences.Default.Get<string>(PrefKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var parsed = JsonSerializer.Deserialize<EmailAlertSettingsModel>(json);
                if (parsed != null)
                {
                    _cachedSettings = parsed;
                    return parsed;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[EmailNotificationService] LoadSettings error: {ex.Message}");
        }

        _cachedSettings = new EmailAlertSettingsModel();
        return _cachedSettings;
    }

    /// <summary>
    /// The cache is updated first, so new settings take effect for alert evaluation even if
    /// serialization or the Preferences write fails; such failures are only logged to the console.
    /// </summary>
    public void SaveSettings(EmailAlertSettingsModel settings)
    {
        _cachedSettings = settings;
        try
        {
            var json = JsonSerializer.Serialize(settings);
            Preferences.Default.Set(PrefKey, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[EmailNotificationService] SaveSettings error: {ex.Message}");
        }
    }

    // --- 2. SMTP & GOOGLE CONNECTIVITY VERIFICATION ---

    public async Task<(bool Success, string Message)> SendTestEmailAsync(EmailAlertSettingsModel settings)
    {
        // Works from the settings passed in rather than the cache, so an unsaved configuration can
        // be tested. With the google provider, though, a token refresh calls SaveSettings, which
        // stores these settings and makes them the cache.
        var recipients = settings.GetParsedRecipients();
        if (recipients.Count == 0)
        {
            return (false, "Please provide at least one valid recipient email address.");
        }

        string subject = "✅ [TEST] ESensors Terminal Email Notification Test";
        string htmlBody = BuildTestEmailHtml(settings);

        // Any dispatch exception, including a missing Google connection, a failed token refresh or
        // an SMTP error, becomes a false result carrying the exception message instead of
        // propagating.
        try
        {
            await DispatchMessageAsync(settings, recipients, subject, htmlBody);
            return (true, $"Test email sent successfully to {string.Join(", ", recipients)}!");
        }
        catch (Exception ex)
        {
            return (false, $"Dispatch Error: {ex.Message}");
        }
    }

    // --- 3. EVENT EVALUATION & DISPATCH ENGINE ---

    public async Task EvaluateAndDispatchAsync(
        SensorModel sensor,
        SensorStatus prev,
        SensorStatus curr,
        bool isAssignedToCurrentUser)
    {
        // The cache is read once, so every check below and the dispatch itself use the same
        // settings object.
        var config = _cachedSettings;
        if (!config.IsEnabled || curr == prev) return; // No email dispatch if disabled or status unchanged

        // 1. Scope Exclusion: "My Assigned Sensors Only" => Skip sensors not explicitly linked to active user
        if (!IsScopeMatched(config, isAssignedToCurrentUser)) return;

        // 2. Event Trigger & Title Discrimination Evaluation
        if (!IsEventMatched(config, sensor, prev, curr, out var alertTitle, out var badgeColor)) return;

        // 3. Cool-down Active Debounce Suppression (Anti-Spam Check)
        if (IsCooldownActive(sensor.Id, config.CooldownMinutes)) return;

        // 4. Build Distributor Recipient Listing
        var recipients = config.GetParsedRecipients();
        // An empty recipient list returns before the send time is recorded, so it does not start a
        // cooldown.
        if (recipients.Count == 0) return;

        // Record the send time before dispatching
        _lastSentTimes[sensor.Id] = DateTime.UtcNow;

        // For a sensor named Lab 1 whose only breach is a tab named Temp above its max, this gives
        // the subject 🚨 [HIGH TEMP ALERT] Lab 1 - ESensors Alert.
        string subject = $"🚨 [{alertTitle}] {sensor.Name} - ESensors Alert";
        string htmlBody = BuildAlertEmailHtml(sensor, alertTitle, badgeColor, curr);

        // Failures are logged and swallowed. Because the send time was already recorded, a failed
        // alert still holds back further alerts for that sensor until the cooldown passes.
        try
        {
            await DispatchMessageAsync(config, recipients, subject, htmlBody);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[EmailNotificationService] Alert email failed ({sensor.Name}): {ex.Message}");
        }
    }

    // --- 4. INTERNAL COMPUTING ROUTERS ---

    private async Task DispatchMessageAsync(EmailAlertSettingsModel config, List<string> recipients, string subject, string htmlBody)
    {
        // Any ProviderType other than the exact, case-sensitive string google, null included, goes
        // to SMTP.
        if (config.ProviderType == "google")
        {
            await DispatchViaGoogleApiAsync(config, recipients, subject, htmlBody);
        }
        else
        {
            await DispatchMailKitMessageAsync(config, recipients, subject, htmlBody);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when Google is not connected or the refresh fails; both
    /// public callers catch these.
    /// </summary>
    private async Task DispatchViaGoogleApiAsync(EmailAlertSettingsModel config, List<string> recipients, string subject, string htmlBody)
    {
        if (!config.IsGoogleConnected)
        {
            throw new InvalidOperationException("Google account is not connected. Please Sign in with Google first.");
        }

        var accessToken = config.GoogleAccessToken;

        // Refresh the token if it expires within the next 2 minutes
        if (config.GoogleTokenExpiry.HasValue && config.GoogleTokenExpiry.Value <= DateTime.UtcNow.AddMinutes(2))
        {
            // The refresh uses the stored client id, secret and refresh token. When no expiry is
            // stored, refresh is skipped entirely and the stored access token is used as is.
            var (success, newAccessToken, expiresIn, errorMessage) = await _googleAuth.RefreshTokenAsync(config.GoogleClientId, config.GoogleClientSecret, config.GoogleRefreshToken);
            if (!success)
            {
                throw new InvalidOperationException($"Token refresh failed: {errorMessage}");
            }

            accessToken = newAccessToken;
            // The new token and expiry are written into the passed settings object and persisted
            // through SaveSettings, which also makes that object the cache. Example: an expiresIn
            // of 3600 sets expiry one hour ahead, so the next refresh happens after about 58
            // minutes because of the two-minute margin.
            config.GoogleAccessToken = newAccessToken;
            config.GoogleTokenExpiry = DateTime.UtcNow.AddSeconds(expiresIn);
            SaveSettings(config);
        }

        // Send via Gmail API REST endpoints
        var userEmail = !string.IsNullOrWhiteSpace(config.GoogleUserEmail) ? config.GoogleUserEmail : "me";
        // When no user email is stored, the value me is passed as the account for the Gmail call.
        await _googleAuth.SendGmailOAuth2Async(
            accessToken,
            config.SenderName,
            userEmail,
            recipients,
            subject,
            htmlBody);
    }

    /// <summary>
    /// Only the scope value my restricts delivery; any other value, including null, lets every
    /// sensor through.
    /// </summary>
    private static bool IsScopeMatched(EmailAlertSettingsModel config, bool isAssigned)
    {
        if (config.Scope == "my" && !isAssigned)
        {
            return false; // Scope restricted: 'Assigned to Me' and sensor is NOT assigned to the active user
        }
        return true;
    }

    /// <summary>
    /// Each branch tests a different current status, so at most one can match. High and low
    /// warnings match whenever their toggle is on. Offline and Normal also require prev to be a
    /// different status. Every other current status returns false.
    /// </summary>
    private static bool IsEventMatched(
        EmailAlertSettingsModel config,
        SensorModel sensor,
        SensorStatus prev,
        SensorStatus curr,
        out string alertTitle,
        out string badgeColor)
    {
        // Defaults are set up front because out parameters must be assigned on every path,
        // including the false return.
        alertTitle = string.Empty;
        badgeColor = "#ef4444";

        if (curr == SensorStatus.HighTempWarning && config.NotifyOnHighTemp)
        {
            alertTitle = ResolveAlertTitle(sensor, curr);
            badgeColor = "#ef4444";
            return true;
        }

        if (curr == SensorStatus.LowTempWarning && config.NotifyOnLowTemp)
        {
            alertTitle = ResolveAlertTitle(sensor, curr);
            badgeColor = "#3b82f6";
            return true;
        }

        if (curr == SensorStatus.Offline && prev != SensorStatus.Offline && config.NotifyOnOffline)
        {
            alertTitle = "SENSOR DISCONNECTED";
            badgeColor = "#f59e0b";
            return true;
        }

        if (curr == SensorStatus.Normal && prev != SensorStatus.Normal && config.NotifyOnResolved)
        {
            alertTitle = "SENSOR RESOLVED / NORMAL";
            badgeColor = "#10b981";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Example: a single tab named Humidity above its MaxLimit gives HIGH HUMIDITY ALERT, and below
    /// its MinLimit gives LOW HUMIDITY ALERT. Two or more breaches give the generic environmental
    /// title. No breaches fall back to a title chosen from the current warning status.
    /// </summary>
    private static string ResolveAlertTitle(SensorModel sensor, SensorStatus curr)
    {
        var breachedMetrics = GetBreachedMetrics(sensor);
        if (breachedMetrics.Count == 1)
        {
            var breach = breachedMetrics[0];
            // The direction comes from the label GetBreachedMetrics assigns, either Max Limit or
            // Min Limit.
            string direction = breach.LimitLabel.StartsWith("Max", StringComparison.OrdinalIgnoreCase) ? "HIGH" : "LOW";
            return $"{direction} {breach.Name.ToUpperInvariant()} ALERT";
        }

        if (breachedMetrics.Count > 1)
        {
            return "ENVIRONMENTAL THRESHOLD ALERT";
        }

        // Output fallback
        return curr == SensorStatus.HighTempWarning ? "HIGH THRESHOLD ALERT" : "LOW THRESHOLD ALERT";
    }

    /// <summary>
    /// Walks every metric tab of the sensor and skips tabs without a reading. A tab is added at
    /// most once: the max test runs first, and the min test only runs when the max test does not
    /// match. Comparisons are strict, so a reading equal to a limit is not a breach. Example: value
    /// 31.2 with MaxLimit 30 adds (name, 31.2, unit, Max Limit, 30).
    /// </summary>
    private static List<(string Name, double Value, string Unit, string LimitLabel, double Limit)> GetBreachedMetrics(SensorModel sensor)
    {
        var list = new List<(string, double, string, string, double)>();
        var tabs = sensor.GetAvailableMetricTabs();

        foreach (var tab in tabs)
        {
            if (tab.Value == null) continue;
            double val = tab.Value.Value;

            if (tab.MaxLimit != null && val > tab.MaxLimit.Value)
            {
                list.Add((tab.Name, val, tab.Unit, "Max Limit", tab.MaxLimit.Value));
            }
            else if (tab.MinLimit != null && val < tab.MinLimit.Value)
            {
                list.Add((tab.Name, val, tab.Unit, "Min Limit", tab.MinLimit.Value));
            }
        }

        return list;
    }

    /// <summary>
    /// A zero or negative cooldown turns suppression off, and a sensor with no recorded send is
    /// never suppressed. Example: with a 15-minute cooldown and a last send 10 minutes ago, 10 &lt;
    /// 15, so the alert is held back; at exactly 15 minutes it goes out.
    /// </summary>
    private bool IsCooldownActive(Guid sensorId, int cooldownMinutes)
    {
        if (cooldownMinutes <= 0) return false;

        if (_lastSentTimes.TryGetValue(sensorId, out var lastSent))
        {
            var elapsed = DateTime.UtcNow - lastSent;
            return elapsed < TimeSpan.FromMinutes(cooldownMinutes);
        }

        return false;
    }

    /// <summary>
    /// Builds an HTML-only MIME message. MailboxAddress.Parse throws on a recipient it cannot
    /// parse, before any connection is opened.
    /// </summary>
    private static async Task DispatchMailKitMessageAsync(EmailAlertSettingsModel config, List<string> recipients, string subject, string htmlBody)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(config.SenderName, config.SenderEmail));
        
        foreach (var r in recipients)
        {
            message.To.Add(MailboxAddress.Parse(r));
        }
        
        message.Subject = subject;

        var bodyBuilder = new BodyBuilder { HtmlBody = htmlBody };
        message.Body = bodyBuilder.ToMessageBody();

        var client = new SmtpClient();
        try
        {
            // With UseSsl, MailKit chooses between implicit TLS and STARTTLS based on the port and
            // server; without it, the connection stays unencrypted.
            var socketOptions = config.UseSsl ? SecureSocketOptions.Auto : SecureSocketOptions.None;
            await client.ConnectAsync(config.SmtpHost, config.SmtpPort, socketOptions);

            // Authentication is skipped unless both username and password are non-blank.
            if (!string.IsNullOrWhiteSpace(config.Username) && !string.IsNullOrWhiteSpace(config.Password))
            {
                await client.AuthenticateAsync(config.Username, config.Password);
            }

            await client.SendAsync(message);
            await client.DisconnectAsync(true);
        }
        finally
        {
            // The client is disposed even when connect, authenticate or send throws; the exception
            // still reaches the caller.
            client.Dispose();
        }
    }

    // --- 5. RICH HTML POST GENERATION TEMPLATES ---

    private static string BuildAlertEmailHtml(SensorModel sensor, string alertTitle, string badgeColor, SensorStatus status)
    {
        // Combines the incident summary, one row per metric tab and a last-seen string into a
        // single inline-styled HTML block.
        var breachedSummary = BuildBreachSummaryHtml(sensor, status);
        var metricsTableRows = BuildMetricsTableRows(sensor);
        // When the sensor has no last-seen text, the current local time is shown instead.
        var lastSeenStr = !string.IsNullOrWhiteSpace(sensor.LastSeenString) ? sensor.LastSeenString : $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}";

        // badgeColor gets two extra hex digits (22 and 55) to form 8-digit CSS colors, which give
        // translucent background and border versions of the same hue.
        return $@"
        <div style='font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif; max-width: 600px; margin: 0 auto; background: #0f172a; color: #f8fafc; border-radius: 16px; overflow: hidden; border: 1px solid #334155;'>
            <div style='background: #1e293b; padding: 24px; border-bottom: 1px solid #334155; text-align: center;'>
                <div style='display: inline-block; background: {badgeColor}22; color: {badgeColor}; border: 1px solid {badgeColor}55; padding: 6px 14px; border-radius: 999px; font-size: 12px; font-weight: 700; text-transform: uppercase; margin-bottom: 10px;'>
                    {alertTitle}
                </div>
                <h1 style='margin: 0; font-size: 22px; font-weight: 800; color: #ffffff;'>{sensor.Name}</h1>
                <p style='margin: 6px 0 0 0; font-size: 13px; color: #94a3b8;'>Location: {(string.IsNullOrWhiteSpace(sensor.LocationName) ? "Unassigned" : sensor.LocationName)} | MAC: {sensor.MacAddress}</p>
            </div>
            <div style='padding: 24px;'>
                <!-- Triggered Anomaly Summary Box -->
                <div style='background: #1e293b; border-radius: 12px; padding: 16px; margin-bottom: 20px; border-left: 4px solid {badgeColor};'>
                    <div style='font-size: 12px; font-weight: 700; text-transform: uppercase; color: #94a3b8; margin-bottom: 8px;'>Incident Summary</div>
                    {breachedSummary}
                </div>

                <!-- Complete Live Telemetry Table -->
                <div style='background: #1e293b; border-radius: 12px; padding: 18px; margin-bottom: 20px; border: 1px solid #334155;'>
                    <div style='font-size: 13px; font-weight: 700; color: #f8fafc; margin-bottom: 12px; display: flex; justify-content: space-between;'>
                        <span>📊 Live Sensor Metrics</span>
                        <span style='color: #94a3b8; font-size: 11px; font-weight: normal;'>Last: {lastSeenStr}</span>
                    </div>
                    <table style='width: 100%; border-collapse: collapse; font-size: 13px;'>
                        <thead>
                            <tr style='border-bottom: 1px solid rgba(255,255,255,0.1); text-align: left; color: #94a3b8; font-size: 11px;'>
                                <th style='padding: 6px 6px;'>Metric</th>
                                <th style='padding: 6px 6px; text-align: right;'>Reading</th>
                                <th style='padding: 6px 6px; text-align: right;'>Threshold (Min/Max)</th>
                            </tr>
                        </thead>
                        <tbody>
                            {metricsTableRows}
                        </tbody>
                    </table>
                </div>

                <div style='text-align: center; color: #64748b; font-size: 11px;'>
                    <span>Alert Dispatch Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}</span>
                </div>
            </div>
        </div>";
    }

    /// <summary>
    /// Offline and Normal get fixed messages without reading any metrics. Otherwise each breached
    /// tab becomes one list item. If a warning status has no breached tab, a single line shows the
    /// sensor's Temperature to one decimal.
    /// </summary>
    private static string BuildBreachSummaryHtml(SensorModel sensor, SensorStatus status)
    {
        if (status == SensorStatus.Offline)
        {
            return "<div style='color: #f59e0b; font-size: 13px; font-weight: 600;'>🔌 Device stopped sending telemetry packets (> 120s)</div>";
        }
        if (status == SensorStatus.Normal)
        {
            return "<div style='color: #10b981; font-size: 13px; font-weight: 600;'>✅ All sensor readings returned to normal operating range</div>";
        }

        var breaches = GetBreachedMetrics(sensor);
        if (breaches.Count == 0)
        {
            return $"<div style='color: #ef4444; font-size: 13px; font-weight: 600;'>🚨 Metric threshold breached (Temperature: {sensor.Temperature:F1} °C)</div>";
        }

        var items = breaches.Select(b => 
            $"<li style='margin-bottom: 4px;'><strong>{b.Name}</strong>: <span style='color: #ef4444; font-weight: 700;'>{b.Value:F1} {b.Unit}</span> ({b.LimitLabel}: {b.Limit:F1} {b.Unit})</li>");

        return $"<ul style='margin: 0; padding-left: 18px; color: #f8fafc; font-size: 13px;'>{string.Join("", items)}</ul>";
    }

    /// <summary>
    /// Lists every tab, including those without a reading, which show --. A reading is highlighted
    /// using the same strict limit test as GetBreachedMetrics. Example: MinLimit 2, MaxLimit 8 and
    /// unit °C give the limit cell 2.0 / 8.0 °C, while a max of 8 alone gives — / 8.0 °C.
    /// </summary>
    private static string BuildMetricsTableRows(SensorModel sensor)
    {
        var tabs = sensor.GetAvailableMetricTabs();
        var sb = new StringBuilder();
        
        foreach (var tab in tabs)
        {
            string val = tab.Value.HasValue ? $"{tab.Value.Value:F1} {tab.Unit}" : "--";
            
            bool isBreached = false;
            if (tab.Value != null)
            {
                if (tab.MaxLimit != null && tab.Value.Value > tab.MaxLimit.Value) isBreached = true;
                else if (tab.MinLimit != null && tab.Value.Value < tab.MinLimit.Value) isBreached = true;
            }

            string valColor = isBreached ? "#ef4444" : "#f8fafc";
            string limitCell = tab.MinLimit == null && tab.MaxLimit == null ? "—" : $"{(tab.MinLimit.HasValue ? $"{tab.MinLimit:F1}" : "—")} / {(tab.MaxLimit.HasValue ? $"{tab.MaxLimit:F1} {tab.Unit}" : "—")}";

            sb.Append($@"
            <tr style='border-bottom: 1px solid rgba(255,255,255,0.06);'>
                <td style='padding: 8px 6px; color: #cbd5e1; font-weight: 500;'>{tab.Name}</td>
                <td style='padding: 8px 6px; color: {valColor}; font-weight: 700; text-align: right;'>{val}</td>
                <td style='padding: 8px 6px; color: #94a3b8; font-size: 12px; text-align: right;'>{limitCell}</td>
            </tr>");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Shows which dispatcher the settings select, plus scope and cooldown. A cooldown of 0 is
    /// shown as realtime, matching IsCooldownActive, which treats non-positive values as no
    /// cooldown.
    /// </summary>
    private static string BuildTestEmailHtml(EmailAlertSettingsModel settings)
    {
        var dispatcherType = settings.ProviderType == "google" 
            ? "Google Account (<code>" + settings.GoogleUserEmail + "</code> via Gmail API)" 
            : $"SMTP Server (<code>{settings.SmtpHost}:{settings.SmtpPort}</code>)";

        return $@"
        <div style='font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif; max-width: 600px; margin: 0 auto; background: #0f172a; color: #f8fafc; border-radius: 16px; overflow: hidden; border: 1px solid #334155;'>
            <div style='background: #1e293b; padding: 24px; border-bottom: 1px solid #334155; text-align: center;'>
                <div style='display: inline-block; background: #10b98122; color: #10b981; border: 1px solid #10b98155; padding: 6px 14px; border-radius: 999px; font-size: 12px; font-weight: 700; text-transform: uppercase; margin-bottom: 10px;'>
                    TEST NOTIFICATION SUCCESSFUL
                </div>
                <h1 style='margin: 0; font-size: 22px; font-weight: 800; color: #ffffff;'>Email Dispatcher Verified</h1>
            </div>
            <div style='padding: 24px; text-align: center;'>
                <p style='font-size: 14px; color: #cbd5e1; line-height: 1.6;'>
                    Congratulations! Your <strong>ESensors Terminal Email Alert System</strong> is properly configured and successfully communicating with {dispatcherType}.
                </p>
                <div style='background: #1e293b; border-radius: 10px; padding: 12px; margin: 16px 0; font-size: 12px; color: #94a3b8; text-align: left;'>
                    <div>&bull; Scope: <strong>{(settings.Scope == "my" ? "My Assigned Sensors Only" : "All Sensors")}</strong></div>
                    <div>&bull; Cooldown: <strong>{(settings.CooldownMinutes == 0 ? "Realtime (0m)" : $"{settings.CooldownMinutes} Minutes")}</strong></div>
                </div>
                <p style='font-size: 11px; color: #64748b; margin-top: 20px;'>
                    Sent at {DateTime.Now:yyyy-MM-dd HH:mm:ss} by ESensors Terminal.
                </p>
            </div>
        </div>";
    }
}
