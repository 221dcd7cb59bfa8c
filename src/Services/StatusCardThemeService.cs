/*
 * Holds nine color strings for normal, alert and offline status cards and persists them as one
 * JSON string under a single preference key. The constructor calls Load, which replaces the
 * defaults with any stored values. Callers change the properties, then call Save, which writes the
 * JSON and raises OnThemeChanged. GetCssVariables turns the current values into CSS custom
 * property declarations.
 */
namespace ElriRia.SensorTerminal.Services;
using System.Text.Json;


/// <summary>
/// Service for managing customizable status card color themes.
/// Persists theme preferences via MAUI Preferences.
/// </summary>
public class StatusCardThemeService
{
    /// <summary>
    /// The whole theme is stored under this one key as serialized StatusCardThemeData, so changing
    /// the key leaves themes saved under the old key unread.
    /// </summary>
    private const string PrefKey = "SensorCardCustomTheme";
    
    /// <summary>
    /// Only Save raises this, after the preference write succeeds; Load and direct property sets do
    /// not.
    /// </summary>
    public event Action? OnThemeChanged;
    
    // Default Theme Values (Light - Green Accent)
    public string NormalBackground { get; set; } = "#ffffff";
    public string NormalAccent { get; set; } = "#456749";
    public string NormalText { get; set; } = "#0f172a";

    public string AlertBackground { get; set; } = "#fee2e2";
    public string AlertAccent { get; set; } = "#dc2626";
    public string AlertText { get; set; } = "#7f1d1d";

    public string OfflineBackground { get; set; } = "#f8fafc";
    public string OfflineAccent { get; set; } = "#94a3b8";
    public string OfflineText { get; set; } = "#64748b";

    /// <summary>
    /// Because Load runs here, the properties already hold the saved theme, or the initializer
    /// defaults, before any caller reads them.
    /// </summary>
    public StatusCardThemeService()
    {
        Load();
    }

    public void Load()
    {
        // Any exception, such as malformed JSON, is swallowed and leaves the current property
        // values unchanged.
        try
        {
            // A missing key returns the empty default, which skips deserialization, so the
            // defaults stand.
            var json = Preferences.Get(PrefKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var data = JsonSerializer.Deserialize<StatusCardThemeData>(json);
                if (data != null)
                {
                    ApplyData(data);
                }
            }
        }
        catch { /* Swallow corrupted preference */ }
    }

    private void ApplyData(StatusCardThemeData d)
    {
        NormalBackground = d.NormalBackground ?? "#ffffff";
        // On the other lines only null falls back to the default, and an empty string is kept. The
        // normal accent also falls back to #456749 when it is empty or exactly #10b981.
        NormalAccent = (d.NormalAccent == "#10b981" || string.IsNullOrEmpty(d.NormalAccent)) ? "#456749" : d.NormalAccent;
        NormalText = d.NormalText ?? "#0f172a";

        AlertBackground = d.AlertBackground ?? "#fee2e2";
        AlertAccent = d.AlertAccent ?? "#dc2626";
        AlertText = d.AlertText ?? "#7f1d1d";

        OfflineBackground = d.OfflineBackground ?? "#f8fafc";
        OfflineAccent = d.OfflineAccent ?? "#94a3b8";
        OfflineText = d.OfflineText ?? "#64748b";
    }

    public void Save()
    {
        try
        {
            var data = new StatusCardThemeData(
                NormalBackground, NormalAccent, NormalText,
                AlertBackground, AlertAccent, AlertText,
                OfflineBackground, OfflineAccent, OfflineText
            );
            
            var json = JsonSerializer.Serialize(data);
            Preferences.Set(PrefKey, json);
            
            // This runs after Preferences.Set. If serialization or the write throws, the catch
            // swallows the exception and no listener is notified.
            OnThemeChanged?.Invoke();
        }
        catch { }
    }

    /// <summary>
    /// These match the property initializers, and the Save call both persists them and notifies
    /// listeners.
    /// </summary>
    public void ResetToDefaults()
    {
        NormalBackground = "#ffffff";
        NormalAccent = "#456749";
        NormalText = "#0f172a";

        AlertBackground = "#fee2e2";
        AlertAccent = "#dc2626";
        AlertText = "#7f1d1d";

        OfflineBackground = "#f8fafc";
        OfflineAccent = "#94a3b8";
        OfflineText = "#64748b";

        Save();
    }

    // Converts the service state directly to CSS properties for the WebView
    public string GetCssVariables()
    {
        // Values are inserted verbatim and with no selector around them, so NormalBackground
        // "#ffffff" yields "--card-normal-bg: #ffffff;".
        return $@"
            --card-normal-bg: {NormalBackground};
            --card-normal-accent: {NormalAccent};
            --card-normal-text: {NormalText};
            --card-alert-bg: {AlertBackground};
            --card-alert-accent: {AlertAccent};
            --card-alert-text: {AlertText};
            --card-offline-bg: {OfflineBackground};
            --card-offline-accent: {OfflineAccent};
            --card-offline-text: {OfflineText};
        ";
    }
}

/// <summary>
/// DTO for serializing theme config to preferences
/// </summary>
public record StatusCardThemeData(
    string NormalBackground, string NormalAccent, string NormalText,
    string AlertBackground, string AlertAccent, string AlertText,
    string OfflineBackground, string OfflineAccent, string OfflineText
);
