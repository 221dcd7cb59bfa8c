using System.Net.Mail;
using System.Text.Json.Serialization;

namespace ElriRia.SensorTerminal.Models;

/// <summary>
/// E-mail alert settings, stored as JSON in Preferences by EmailNotificationService.
/// </summary>
public class EmailAlertSettingsModel
{
    public bool IsEnabled { get; set; } = false;
    /// <summary>"google" sends through the Gmail API; anything else through SMTP.</summary>
    public string ProviderType { get; set; } = "google";
    /// <summary>"all" or "my" (sensors assigned to the signed-in user).</summary>
    public string Scope { get; set; } = "all";
    public int CooldownMinutes { get; set; } = 15;
    public bool NotifyOnHighTemp { get; set; } = true;
    public bool NotifyOnLowTemp { get; set; } = true;
    public bool NotifyOnOffline { get; set; } = true;
    public bool NotifyOnResolved { get; set; } = true;
    /// <summary>Addresses separated by "," or ";".</summary>
    public string RecipientEmails { get; set; } = string.Empty;

    public string SenderName { get; set; } = "ESensors Terminal";
    public string SenderEmail { get; set; } = string.Empty;
    public string SmtpHost { get; set; } = string.Empty;
    public int SmtpPort { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    public string GoogleClientId { get; set; } = string.Empty;
    public string GoogleClientSecret { get; set; } = string.Empty;
    public string GoogleUserEmail { get; set; } = string.Empty;
    public string GoogleAccessToken { get; set; } = string.Empty;
    public string GoogleRefreshToken { get; set; } = string.Empty;
    public DateTime? GoogleTokenExpiry { get; set; }

    [JsonIgnore]
    public bool IsGoogleConnected => !string.IsNullOrWhiteSpace(GoogleUserEmail);

    /// <summary>
    /// Plain addresses only: "a@x.com; bad, b@y.com" gives a@x.com and b@y.com.
    /// </summary>
    public List<string> GetParsedRecipients() =>
        (RecipientEmails ?? string.Empty)
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(r => MailAddress.TryCreate(r, out var address) && address.Address == r)
            .ToList();
}
