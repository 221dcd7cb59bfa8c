using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElriRia.SensorTerminal.Models;
using ElriRia.SensorTerminal.Services;

namespace ElriRia.SensorTerminal.Tests;

/// <summary>
/// E-mail alerts: status changes mailed through the Gmail API (after a real Google connect against the
/// stand-in) or through SMTP (Debian's aiosmtpd), by scope and cooldown.
/// </summary>
[Collection("app")]
public class EmailAlertTests(AppFixture fixture)
{
    /// <summary>
    /// The names come from the sample data file. The mail count must match exactly, so an extra
    /// alert for a sensor out of scope fails the test as well as a missing one.
    /// </summary>
    [Theory]
    [InlineData("all", new[] { "Cold Room 2 (Produce)", "Kitchen Hot Zone", "Loading Dock", "Storeroom (new)" })]
    [InlineData("my", new[] { "Kitchen Hot Zone", "Loading Dock" })] // Cold Room 2 is napat's
    public async Task Status_changes_mail_alerts_through_gmail_for_the_sensors_in_scope(string scope, string[] expected)
    {
        // Mails filters the store's SentMails by this address, so only this run's alerts are
        // counted.
        var recipient = $"ops-{Guid.NewGuid():N}@example.com";
        // The setup app is disposed once the settings are saved. They stay in the preferences
        // file, which the next app reads because it is built with MauiProgram.CreateMauiApp rather
        // than fixture.NewApp, and NewApp would clear them.
        using (var setup = await fixture.SignedInAppAsync())
            await SaveGoogleSettingsAsync(setup, scope, 15, recipient);

        // A restart on the same preferences: the stored settings apply before the tab is opened.
        using var app = MauiProgram.CreateMauiApp();
        var sensors = await app.Services.GetRequiredService<SensorService>().GetSensorsAsync();
        await app.Services.GetRequiredService<NotificationService>().EvaluateAlerts(sensors);

        var subjects = Mails(recipient).Select(m => m.Subject!).ToList();
        Assert.Equal(expected.Length, subjects.Count);
        Assert.All(expected, name => Assert.Contains(subjects, s => s.Contains(name)));
    }

    /// <summary>
    /// With a 15-minute cooldown, the return to Normal right after the warning is held back, giving
    /// 1 mail. With 0, both changes are mailed, giving 2.
    /// </summary>
    [Theory]
    [InlineData(15, 1)]
    [InlineData(0, 2)]
    public async Task Cooldown_holds_back_a_second_alert_for_the_same_sensor(int cooldown, int expectedMails)
    {
        var recipient = $"ops-{Guid.NewGuid():N}@example.com";
        using var app = await fixture.SignedInAppAsync();
        var email = await SaveGoogleSettingsAsync(app, "all", cooldown, recipient);
        var kitchen = (await app.Services.GetRequiredService<SensorService>().GetSensorsAsync()).Single(s => s.Id == AppFixture.HighSensor);

        await email.EvaluateAndDispatchAsync(kitchen, SensorStatus.Normal, SensorStatus.HighTempWarning, true);
        await email.EvaluateAndDispatchAsync(kitchen, SensorStatus.HighTempWarning, SensorStatus.Normal, true);

        Assert.Equal(expectedMails, Mails(recipient).Count);
    }

    [Fact]
    public async Task Smtp_settings_send_the_alert_through_a_real_smtp_server()
    {
        // The free port is found before aiosmtpd starts, so it can be handed to it on the command
        // line.
        int port = FreePort();
        var python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3"; // Debian's, where apt puts aiosmtpd
        // -u keeps Python's output unbuffered, so each printed message reaches OutputDataReceived
        // without waiting for a buffer to fill.
        using var smtp = Process.Start(new ProcessStartInfo(python, $"-u -m aiosmtpd -n -l 127.0.0.1:{port}")
        { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = new StringBuilder();
        smtp.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        smtp.BeginOutputReadLine();
        try
        {
            // Waits until aiosmtpd accepts TCP connections before the alert is sent; UntilAsync
            // fails the test after 10 seconds.
            await UntilAsync(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } });
            using var app = await fixture.SignedInAppAsync();
            var email = app.Services.GetRequiredService<EmailNotificationService>();
            email.SaveSettings(new EmailAlertSettingsModel
            {
                IsEnabled = true, ProviderType = "smtp", SmtpHost = "127.0.0.1", SmtpPort = port, UseSsl = false,
                SenderEmail = "kiosk@example.com", RecipientEmails = "smtp-ops@example.com"
            });
            var kitchen = (await app.Services.GetRequiredService<SensorService>().GetSensorsAsync()).Single(s => s.Id == AppFixture.HighSensor);

            await email.EvaluateAndDispatchAsync(kitchen, SensorStatus.Normal, SensorStatus.HighTempWarning, true);

            // aiosmtpd's default handler prints each message it receives.
            await UntilAsync(() => { lock (output) return output.ToString().Contains("END MESSAGE"); });
            lock (output) Assert.Contains("To: smtp-ops@example.com", output.ToString());
            lock (output) Assert.Contains("[HIGH TEMPERATURE ALERT] Kitchen Hot Zone", output.ToString());
        }
        finally
        {
            // Killed in finally so the SMTP process does not outlive a failed assertion.
            smtp.Kill();
        }
    }

    /// <summary>
    /// Connects the stand-in's Google account the way the e-mail tab does and stores the settings.
    /// </summary>
    private async Task<EmailNotificationService> SaveGoogleSettingsAsync(MauiApp app, string scope, int cooldown, string recipient)
    {
        var google = fixture.Store.Data.Google;
        var (ok, account, access, refresh, expiresIn, error) =
            await app.Services.GetRequiredService<GoogleAuthService>().AuthenticateAsync(google.ClientId, google.ClientSecret);
        Assert.True(ok, error);
        var email = app.Services.GetRequiredService<EmailNotificationService>();
        // The expiry is now plus expiresIn seconds.
        email.SaveSettings(new EmailAlertSettingsModel
        {
            IsEnabled = true, ProviderType = "google", Scope = scope, CooldownMinutes = cooldown, RecipientEmails = recipient,
            GoogleClientId = google.ClientId, GoogleClientSecret = google.ClientSecret, GoogleUserEmail = account,
            GoogleAccessToken = access, GoogleRefreshToken = refresh, GoogleTokenExpiry = DateTime.UtcNow.AddSeconds(expiresIn)
        });
        return email;
    }

    private List<StandIns.SentMail> Mails(string recipient)
    {
        // Locks on the store, the object the store's own methods lock on while the servers run.
        lock (fixture.Store) return fixture.Store.SentMails.Where(m => m.To!.Contains(recipient)).ToList();
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port; stopping the listener releases it for
        // the caller.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task UntilAsync(Func<bool> condition)
    {
        // Polls every 100 ms; an assertion fails once 10 seconds pass without the condition
        // holding.
        for (var end = DateTime.UtcNow.AddSeconds(10); !condition(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }
}
