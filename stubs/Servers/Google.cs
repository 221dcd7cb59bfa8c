// Stand-in for Google sign-in (OAuth 2.0 consent, token, userinfo) and the Gmail send API: accepts
// the client id/secret and account in the data file's "google" entry, prints and keeps sent mail.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ElriRia.SensorTerminal.StandIns;

/// <summary>
/// Serves imitations of Google's OAuth consent, token and userinfo endpoints and Gmail's send
/// endpoint from one web app, keeping authorization codes and sent mail in the shared store and
/// signing access and refresh tokens with it.
/// </summary>
public sealed record SendRequest(string? Raw);
public sealed record SentMail(string Id, string UserId, string? From, string? To, string? Subject, byte[] Raw);

internal static class Google
{
    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');

    public static void Map(WebApplication app, StandInStore store)
    {
        var g = store.Data.Google;
        IResult Error(int status, string error, string description) =>
            Results.Json(new Dictionary<string, string> { ["error"] = error, ["error_description"] = description }, statusCode: status);
        bool Authorized(HttpRequest r)
        {
            var auth = r.Headers.Authorization.ToString();
            return auth.StartsWith("Bearer ") && long.TryParse(store.Verify("google-access", auth[7..].Trim()), out var exp) && exp > StandInStore.Now;
        }
        IResult Issue(string? refresh)
        {
            var access = store.Sign("google-access", (StandInStore.Now + 3600).ToString());
            refresh ??= store.Sign("google-refresh", g.Account);
            return Results.Json(new { access_token = access, refresh_token = refresh, expires_in = 3600, token_type = "Bearer" });
        }

        // Consent: no page, the account in the data consents at once.
        app.MapGet("/o/oauth2/v2/auth", (string? client_id, string? redirect_uri, string? state) =>
        {
            if (!Uri.TryCreate(redirect_uri, UriKind.Absolute, out _)) return Results.BadRequest("redirect_uri is missing or invalid.");
            string query;
            // Google shows its own error page for an unknown client or an unregistered
            // redirect_uri; here any absolute redirect_uri is accepted and the error is sent back
            // to it.
            if (client_id != g.ClientId) query = "error=invalid_client";
            else
            {
                var code = NewToken();
                // Codes here stay valid until used, while Google's expire after a short time.
                lock (store) store.GoogleCodes[code] = redirect_uri!;
                query = "code=" + Uri.EscapeDataString(code);
            }
            if (state != null) query += "&state=" + Uri.EscapeDataString(state);
            Console.WriteLine($"[Google] consent for {client_id}: {query.Split('&')[0]}");
            return Results.Redirect(redirect_uri + (redirect_uri!.Contains('?') ? "&" : "?") + query);
        });

        app.MapPost("/token", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            if (f["client_id"] != g.ClientId || f["client_secret"] != g.ClientSecret) return Error(401, "invalid_client", "Unknown client id or wrong secret.");
            switch (f["grant_type"].ToString())
            {
                case "authorization_code":
                    string? redirect;
                    lock (store) if (store.GoogleCodes.Remove(f["code"].ToString(), out redirect) && redirect != f["redirect_uri"]) redirect = null;
                    return redirect == null ? Error(400, "invalid_grant", "Unknown, used or mismatched authorization code.") : Issue(null);
                case "refresh_token":
                    var refresh = f["refresh_token"].ToString();
                    // Google usually returns no new refresh token on a refresh grant; this one
                    // sends the same one back.
                    return store.Verify("google-refresh", refresh) != null ? Issue(refresh) : Error(400, "invalid_grant", "Unknown refresh token.");
                default:
                    return Error(400, "unsupported_grant_type", "Use authorization_code or refresh_token.");
            }
        });

        // Google's userinfo also returns fields such as sub; this one gives only the email and its
        // verified flag.
        app.MapGet("/oauth2/v3/userinfo", (HttpRequest r) =>
            Authorized(r) ? Results.Json(new { email = g.Account, email_verified = true }) : Error(401, "invalid_token", "Missing or invalid access token."));

        app.MapPost("/gmail/v1/users/{userId}/messages/send", (string userId, SendRequest body, HttpRequest r) =>
        {
            if (!Authorized(r)) return Error(401, "invalid_token", "Missing or invalid access token.");
            if (userId != "me" && !string.Equals(userId, g.Account, StringComparison.OrdinalIgnoreCase)) return Error(403, "forbidden", "Delegation denied for " + userId);
            byte[] raw;
            try
            {
                var b64 = (body.Raw ?? "").Replace('-', '+').Replace('_', '/');
                raw = Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
            }
            catch (FormatException) { return Error(400, "invalid_argument", "raw is not base64url."); }
            var text = Encoding.UTF8.GetString(raw).Replace("\r\n", "\n");
            int end = text.IndexOf("\n\n");
            var head = Regex.Replace(end >= 0 ? text[..end] : text, @"\n[ \t]+", " ");
            var headers = head.Split('\n').Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => Decode(x.First()[1].Trim()), StringComparer.OrdinalIgnoreCase);
            if (!headers.ContainsKey("To")) return Error(400, "invalid_argument", "Recipient address required.");
            var mail = new SentMail(Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(), userId,
                headers.GetValueOrDefault("From"), headers["To"], headers.GetValueOrDefault("Subject"), raw);
            lock (store) store.SentMails.Add(mail);
            Console.WriteLine($"[Gmail] sent {mail.Id} From: {mail.From} To: {mail.To} Subject: {mail.Subject} ({raw.Length} bytes)");
            return Results.Json(new { id = mail.Id, threadId = mail.Id, labelIds = new[] { "SENT" } });
        });
    }

    /// <summary>Decodes RFC 2047 encoded words (=?charset?B|Q?...?=) in a header value.</summary>
    private static string Decode(string value) =>
        Regex.Replace(Regex.Replace(value, @"\?=\s+=\?", "?==?"), @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m =>
        {
            try
            {
                var bytes = m.Groups[2].Value is "B" or "b"
                    ? Convert.FromBase64String(m.Groups[3].Value)
                    : Encoding.Latin1.GetBytes(Regex.Replace(m.Groups[3].Value.Replace('_', ' '), "=([0-9A-Fa-f]{2})", h => ((char)Convert.ToByte(h.Groups[1].Value, 16)).ToString()));
                return Encoding.GetEncoding(m.Groups[1].Value).GetString(bytes);
            }
            catch (Exception) { return m.Value; }
        });
}
