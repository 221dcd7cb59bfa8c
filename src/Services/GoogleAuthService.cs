/*
 * Runs Google's OAuth 2.0 authorization-code flow and sends mail through the Gmail API.
 * AuthenticateAsync starts a loopback HTTP listener, opens the consent page in the external
 * browser, waits for the redirect, exchanges the code for tokens and reads the account's e-mail
 * address. RefreshTokenAsync later swaps a stored refresh token for a new access token, and
 * SendGmailOAuth2Async posts a MIME message with that token. The service keeps no tokens itself;
 * callers store them and pass them back in. Endpoints resolve through BaseUrl on every call, so a
 * changed preference applies without a restart.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MimeKit;

namespace ElriRia.SensorTerminal.Services;

/// <summary>
/// Google sign-in (OAuth 2.0 with a loopback redirect) and sending through the Gmail API.
/// Google's endpoints are used unless the "Google_ServerUrl" preference names another base.
/// </summary>
public class GoogleAuthService
{
    private const string PrefGoogleServerUrlKey = "Google_ServerUrl";
    /// <summary>
    /// Space-separated scope list: permission to send mail, plus the identity scopes used to read
    /// the account's e-mail from the user-info endpoint.
    /// </summary>
    private const string Scopes = "https://www.googleapis.com/auth/gmail.send email openid";
    /// <summary>
    /// Upper bound on how long AuthenticateAsync waits for the browser to come back before giving
    /// up.
    /// </summary>
    private static readonly TimeSpan ConsentTimeout = TimeSpan.FromMinutes(5);
    private readonly HttpClient _http;

    public GoogleAuthService(HttpClient httpClient)
    {
        _http = httpClient;
    }

    /// <summary>
    /// Read fresh from Preferences on every access. Blank means the default Google hosts, and a
    /// trailing slash is trimmed so that paths join cleanly.
    /// </summary>
    private static string? BaseUrl
    {
        get
        {
            var url = Preferences.Get(PrefGoogleServerUrlKey, string.Empty);
            return string.IsNullOrWhiteSpace(url) ? null : url.TrimEnd('/');
        }
    }

    private static string AuthEndpoint => BaseUrl is { } b ? b + "/o/oauth2/v2/auth" : "https://accounts.google.com/o/oauth2/v2/auth";
    private static string TokenEndpoint => BaseUrl is { } b ? b + "/token" : "https://oauth2.googleapis.com/token";
    private static string UserInfoEndpoint => BaseUrl is { } b ? b + "/oauth2/v3/userinfo" : "https://www.googleapis.com/oauth2/v3/userinfo";
    /// <summary>
    /// The user id is escaped because an e-mail address goes into the path, so "@" becomes %40.
    /// </summary>
    private static string GmailSendEndpoint(string userId) =>
        (BaseUrl ?? "https://gmail.googleapis.com") + $"/gmail/v1/users/{Uri.EscapeDataString(userId)}/messages/send";

    /// <summary>
    /// Opens the consent page in the system browser and waits for Google to redirect back to a
    /// listener on 127.0.0.1. Every failure comes back as (false, ..., message).
    /// </summary>
    public async Task<(bool Success, string Email, string AccessToken, string RefreshToken, int ExpiresInSeconds, string ErrorMessage)>
        AuthenticateAsync(string clientId, string clientSecret)
    {
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            return Fail("Google Client ID and Client Secret are required.");

        try
        {
            // This exact redirect URI string is sent again in the token exchange below, because
            // OAuth requires the two to match.
            var redirectUri = $"http://127.0.0.1:{GetFreePort()}/";
            // A random value that Google echoes back; comparing it below ties the redirect to this
            // request.
            var state = Guid.NewGuid().ToString("N");
            using var listener = new HttpListener();
            listener.Prefixes.Add(redirectUri);
            listener.Start();

            // Offline access with a forced consent prompt asks Google to issue a refresh token,
            // not only a short-lived access token.
            var consentUrl = AuthEndpoint + "?response_type=code"
                + "&client_id=" + Uri.EscapeDataString(clientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&scope=" + Uri.EscapeDataString(Scopes)
                + "&access_type=offline&prompt=consent"
                + "&state=" + state;
            await Browser.Default.OpenAsync(new Uri(consentUrl), BrowserLaunchMode.External);

            var contextTask = listener.GetContextAsync();
            // WhenAny returns whichever task finishes first. When that is the delay, the using
            // statement disposes the listener on return.
            if (await Task.WhenAny(contextTask, Task.Delay(ConsentTimeout)) != contextTask)
                return Fail("Timed out waiting for Google sign-in.");

            var context = await contextTask;
            var query = context.Request.QueryString;
            var code = query["code"];
            var error = query["error"];
            // The browser gets its page before the checks below, so the user sees a result even
            // when the answer is then rejected.
            await RespondAsync(context.Response, error == null && !string.IsNullOrEmpty(code)
                ? "Sign-in complete. You can close this window and return to ESensors Terminal."
                : "Sign-in was not completed. You can close this window.");

            // The state check runs first, so an answer not tied to this request is refused
            // whatever code or error it carries.
            if (query["state"] != state) return Fail("Sign-in answer did not match the request (state mismatch).");
            if (error == "access_denied") return Fail("Access was denied on the Google consent screen.");
            if (error != null) return Fail($"Google sign-in error: {error}");
            if (string.IsNullOrEmpty(code)) return Fail("No authorization code was returned.");

            using var tokenResponse = await _http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["redirect_uri"] = redirectUri,
                ["grant_type"] = "authorization_code"
            }));
            var tokenBody = await tokenResponse.Content.ReadAsStringAsync();
            if (!tokenResponse.IsSuccessStatusCode)
                return Fail($"Token exchange failed ({(int)tokenResponse.StatusCode}): {tokenBody}");

            using var tokenDoc = JsonDocument.Parse(tokenBody);
            var accessToken = GetString(tokenDoc.RootElement, "access_token");
            // refresh_token may be absent, in which case GetString yields an empty string;
            // expires_in falls back to 0 the same way.
            var refreshToken = GetString(tokenDoc.RootElement, "refresh_token");
            var expiresIn = GetInt(tokenDoc.RootElement, "expires_in");
            if (string.IsNullOrEmpty(accessToken)) return Fail("Token exchange returned no access token.");

            // The new access token is used at once to learn which account signed in; that address
            // later acts as both sender and Gmail user id.
            using var infoRequest = new HttpRequestMessage(HttpMethod.Get, UserInfoEndpoint);
            infoRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var infoResponse = await _http.SendAsync(infoRequest);
            var infoBody = await infoResponse.Content.ReadAsStringAsync();
            if (!infoResponse.IsSuccessStatusCode)
                return Fail($"Could not read the Google account ({(int)infoResponse.StatusCode}): {infoBody}");

            using var infoDoc = JsonDocument.Parse(infoBody);
            var email = GetString(infoDoc.RootElement, "email");
            if (string.IsNullOrEmpty(email)) return Fail("The Google account has no e-mail address.");

            return (true, email, accessToken, refreshToken, expiresIn, string.Empty);
        }
        catch (Exception ex)
        {
            // Any thrown failure, including listener, browser, network or JSON errors, is folded
            // into the same failure tuple.
            return Fail($"Google sign-in failed: {ex.Message}");
        }
    }

    public async Task<(bool Success, string AccessToken, int ExpiresInSeconds, string ErrorMessage)>
        RefreshTokenAsync(string clientId, string clientSecret, string refreshToken)
    {
        // Without a refresh token no request is made, and the caller gets a failure with an empty
        // token and zero expiry.
        if (string.IsNullOrWhiteSpace(refreshToken)) return (false, string.Empty, 0, "No refresh token is stored.");
        try
        {
            using var response = await _http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["refresh_token"] = refreshToken,
                ["grant_type"] = "refresh_token"
            }));
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return (false, string.Empty, 0, $"{(int)response.StatusCode}: {body}");

            using var doc = JsonDocument.Parse(body);
            var accessToken = GetString(doc.RootElement, "access_token");
            // A success response without access_token still counts as a failure; expiry is 0 when
            // that field is missing.
            return string.IsNullOrEmpty(accessToken)
                ? (false, string.Empty, 0, "Refresh returned no access token.")
                : (true, accessToken, GetInt(doc.RootElement, "expires_in"), string.Empty);
        }
        catch (Exception ex)
        {
            return (false, string.Empty, 0, ex.Message);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when Gmail refuses, so the caller can report it.
    /// </summary>
    public async Task SendGmailOAuth2Async(string accessToken, string senderName, string userEmail,
        List<string> recipients, string subject, string htmlBody)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(senderName, userEmail));
        // MailboxAddress.Parse throws on an unparsable address, which aborts the send before any
        // request is made.
        foreach (var recipient in recipients) message.To.Add(MailboxAddress.Parse(recipient));
        message.Subject = subject;
        message.Body = new BodyBuilder { HtmlBody = htmlBody }.ToMessageBody();

        using var stream = new MemoryStream();
        await message.WriteToAsync(stream);
        // Converts standard Base64 to unpadded base64url, the form the Gmail API takes in the raw
        // field: "+" becomes "-", "/" becomes "_" and trailing "=" are dropped.
        var raw = Convert.ToBase64String(stream.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        using var request = new HttpRequestMessage(HttpMethod.Post, GmailSendEndpoint(userEmail))
        {
            Content = JsonContent.Create(new { raw })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"Gmail API error {(int)response.StatusCode}: {body}");
        }
    }

    /// <summary>
    /// Fills the six-part AuthenticateAsync result with empty strings and a zero expiry beside the
    /// message.
    /// </summary>
    private static (bool, string, string, string, int, string) Fail(string message) =>
        (false, string.Empty, string.Empty, string.Empty, 0, message);

    private static int GetFreePort()
    {
        // Binding to port 0 makes the OS pick a free loopback port; the probe is stopped so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task RespondAsync(HttpListenerResponse response, string text)
    {
        // The text is HTML-encoded. ContentLength64 is set before writing, and Close ends the
        // response so the browser stops waiting.
        var html = Encoding.UTF8.GetBytes($"<html><body style=\"font-family:sans-serif\"><p>{WebUtility.HtmlEncode(text)}</p></body></html>");
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = html.Length;
        await response.OutputStream.WriteAsync(html);
        response.Close();
    }

    private static string GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Non-numeric values, numbers outside Int32 range and a missing property all yield 0.
    /// </summary>
    private static int GetInt(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
}
