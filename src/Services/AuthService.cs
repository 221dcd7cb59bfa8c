using System.Net.Http.Json;
using System.Text.Json;

namespace ElriRia.SensorTerminal.Services;

/// <summary>
/// Signs in to the telemetry server. Server URL, user name and token live in Preferences, so a
/// kiosk stays signed in across restarts.
/// </summary>
public class AuthService
{
    private const string PrefServerUrlKey = "Auth_ServerUrl";
    private const string PrefUsernameKey = "Auth_Username";
    private const string PrefTokenKey = "Auth_Token";
    private const string PrefLogoKey = "CachedCustomLogo";
    private readonly HttpClient _http;

    public AuthService(HttpClient httpClient)
    {
        _http = httpClient;
    }

    public string ServerUrl
    {
        get => Preferences.Get(PrefServerUrlKey, string.Empty);
        set => Preferences.Set(PrefServerUrlKey, (value ?? string.Empty).TrimEnd('/'));
    }

    public string Username
    {
        get => Preferences.Get(PrefUsernameKey, string.Empty);
        private set => Preferences.Set(PrefUsernameKey, value);
    }

    public string Token
    {
        get => Preferences.Get(PrefTokenKey, string.Empty);
        private set => Preferences.Set(PrefTokenKey, value);
    }

    public bool IsLoggedIn => !string.IsNullOrWhiteSpace(Token);

    /// <summary>
    /// "john.doe" gives "JD", "admin" gives "AD"; an empty name gives "?".
    /// </summary>
    public string UserInitials
    {
        get
        {
            var parts = Username.Split(new[] { ' ', '.', '_', '-', '@' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "?";
            var initials = parts.Length > 1 ? $"{parts[0][0]}{parts[1][0]}" : parts[0][..Math.Min(2, parts[0].Length)];
            return initials.ToUpperInvariant();
        }
    }

    public string? GetCachedCustomLogo()
    {
        var logo = Preferences.Get(PrefLogoKey, string.Empty);
        return string.IsNullOrWhiteSpace(logo) ? null : logo;
    }

    /// <summary>
    /// Errors come back as (false, message); nothing is thrown to the caller.
    /// </summary>
    public async Task<(bool Success, string Message)> LoginAsync(string username, string password)
    {
        try
        {
            var response = await _http.PostAsJsonAsync(ServerUrl + "/API/Authentication/Login",
                new { Username = username, Password = password }, JsonSerializerOptions.Default);
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                var message = ReadString(body, "message");
                return (false, string.IsNullOrWhiteSpace(message)
                    ? $"Login failed ({(int)response.StatusCode} {response.ReasonPhrase})."
                    : message);
            }

            var token = ReadString(body, "token");
            if (string.IsNullOrWhiteSpace(token))
                return (false, "The server answered without a token.");

            Token = token;
            Username = ReadString(body, "username") is { Length: > 0 } name ? name : username;

            var logo = ReadString(body, "logo");
            if (string.IsNullOrWhiteSpace(logo)) Preferences.Remove(PrefLogoKey);
            else Preferences.Set(PrefLogoKey, logo);

            return (true, string.Empty);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Drops only the token; server URL and user name stay to pre-fill the login form.
    /// </summary>
    public void Logout() => Preferences.Remove(PrefTokenKey);

    /// <summary>
    /// Reads a top-level string property, ignoring case; null when the body is not JSON.
    /// </summary>
    private static string? ReadString(string json, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var prop in doc.RootElement.EnumerateObject())
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase) && prop.Value.ValueKind == JsonValueKind.String)
                    return prop.Value.GetString();
        }
        catch (JsonException) { }
        return null;
    }
}
