/*
 * Keeps this terminal's identity, trial window and pairing state with an enterprise server in app
 * Preferences so they survive restarts. The constructor loads or creates the terminal UID and
 * trial start, then starts a timer that posts a heartbeat every three minutes.
 * EnrollWithPairingCodeAsync stores the pairing code, enterprise details and approval status once
 * the server accepts it. Heartbeats contact the server only after that, refreshing status,
 * location and enterprise name. Unpair clears the pairing state, and OnStatusChanged fires after
 * each of these changes.
 */
using System.Net.Http.Json;
using ElriRia.SensorTerminal.Models;

namespace ElriRia.SensorTerminal.Services;

public class TerminalDeviceService
{
    /// <summary>
    /// One HttpClient with a 15-second timeout serves both enrollment and heartbeat requests.
    /// </summary>
    private readonly HttpClient _http;
    private const string PrefTerminalUidKey = "ElriRia_Terminal_UID";
    private const string PrefPairingCodeKey = "ETerminal_PairingCode";
    private const string PrefEnterpriseNameKey = "ETerminal_EnterpriseName";
    private const string PrefEnterpriseIdKey = "ETerminal_EnterpriseId";
    private const string PrefETerminalServerUrlKey = "ETerminal_ServerUrl";
    private const string DefaultETerminalServerUrl = "https://pairing-server.example";
    private readonly System.Timers.Timer _heartbeatTimer;
    
    private const string PrefStatusKey = "ETerminal_Status";
    
    /// <summary>
    /// Persisted in Preferences and read as "Pending" when never set; this class writes only
    /// "Pending", "Approved" or "Blocked".
    /// </summary>
    public string Status 
    { 
        get => Preferences.Get(PrefStatusKey, "Pending"); 
        private set => Preferences.Set(PrefStatusKey, value); 
    }
    
    public bool IsApproved => string.Equals(Status, "Approved", StringComparison.OrdinalIgnoreCase);
    public bool IsBlocked => string.Equals(Status, "Blocked", StringComparison.OrdinalIgnoreCase);
    
    public Guid? AssignedLocationId { get; private set; }
    /// <summary>
    /// Held only in memory and filled by a successful heartbeat, so it is null after a restart
    /// until then.
    /// </summary>
    public string? AssignedLocationName { get; private set; }
    
    public string TerminalUid { get; private set; } = string.Empty;
    
    public string ETerminalServerUrl
    {
        get => Preferences.Get(PrefETerminalServerUrlKey, DefaultETerminalServerUrl);
        set => Preferences.Set(PrefETerminalServerUrlKey, string.IsNullOrWhiteSpace(value) ? DefaultETerminalServerUrl : value.TrimEnd('/'));
    }
    public string PairingCode
    {
        get => Preferences.Get(PrefPairingCodeKey, string.Empty);
        private set => Preferences.Set(PrefPairingCodeKey, value);
    }
    public string EnterpriseName
    {
        get => Preferences.Get(PrefEnterpriseNameKey, string.Empty);
        private set => Preferences.Set(PrefEnterpriseNameKey, value);
    }
    public string EnterpriseId
    {
        get => Preferences.Get(PrefEnterpriseIdKey, string.Empty);
        private set => Preferences.Set(PrefEnterpriseIdKey, value);
    }
    /// <summary>
    /// Enrollment depends only on a stored non-blank pairing code; approval is tracked separately
    /// in Status.
    /// </summary>
    public bool IsEnrolled => !string.IsNullOrWhiteSpace(PairingCode);
    
    private const string PrefTrialStartDateKey = "ElriRia_TrialStartDate";
    public DateTime TrialExpiresAt { get; private set; }
    /// <summary>
    /// When approved, both trial flags are false; otherwise exactly one of them is true.
    /// </summary>
    public bool IsTrialActive => !IsApproved && DateTime.UtcNow < TrialExpiresAt;
    public bool IsTrialExpired => !IsApproved && DateTime.UtcNow >= TrialExpiresAt;
    public string TrialRemainingText => FormatTrialRemaining();
    
    public event Action? OnStatusChanged;
    
    public string StatusMessage { get; private set; } = string.Empty;
    public int RefreshIntervalSeconds { get; private set; } = 10;
    public bool AllowExport { get; private set; } = true;
    
    /// <summary>
    /// Captured when the service is built, so uptime counts service lifetime, truncated to whole
    /// seconds (90.7 s gives 90).
    /// </summary>
    private readonly DateTime _startTime = DateTime.UtcNow;
    public int UptimeSeconds => (int)(DateTime.UtcNow - _startTime).TotalSeconds;

    public TerminalDeviceService()
    {
        var handler = new HttpClientHandler();
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        
        // These run before the timer starts, so every heartbeat sees a UID and an expiry.
        InitTerminalUid();
        InitTrialState();

        // The first heartbeat fires three minutes after construction, not immediately.
        _heartbeatTimer = new System.Timers.Timer(180000); // 3 Minutes
        // Elapsed is raised on a thread-pool thread, so OnStatusChanged handlers called from
        // heartbeats run off the UI thread.
        _heartbeatTimer.Elapsed += async (s, e) => await SendHeartbeatAsync();
        _heartbeatTimer.AutoReset = true;
        _heartbeatTimer.Start();
    }

    private void InitTrialState()
    {
        var saved = Preferences.Get(PrefTrialStartDateKey, string.Empty);
        // RoundtripKind keeps the UTC kind written with the "O" format below, so expiry compares
        // correctly with DateTime.UtcNow.
        if (DateTime.TryParse(saved, null, System.Globalization.DateTimeStyles.RoundtripKind, out var startDate))
        {
            TrialExpiresAt = startDate.AddDays(3);
        }
        else
        {
            // A missing or unparsable start value begins a fresh three-day trial from now and
            // persists it.
            var now = DateTime.UtcNow;
            Preferences.Set(PrefTrialStartDateKey, now.ToString("O"));
            TrialExpiresAt = now.AddDays(3);
        }
    }

    private string FormatTrialRemaining()
    {
        // For example, 1 day 5 h 20 m left gives "1d 5h left", 2 h 30 m gives "2h 30m left", and
        // 40 s gives "1m left" via Math.Max.
        var rem = TrialExpiresAt - DateTime.UtcNow;
        if (rem <= TimeSpan.Zero) return "Expired";
        if (rem.TotalDays >= 1) return $"{(int)rem.TotalDays}d {rem.Hours}h left";
        if (rem.TotalHours >= 1) return $"{rem.Hours}h {rem.Minutes}m left";
        return $"{Math.Max(1, rem.Minutes)}m left";
    }

    private void InitTerminalUid()
    {
        var saved = Preferences.Get(PrefTerminalUidKey, string.Empty);
        if (string.IsNullOrWhiteSpace(saved))
        {
            // The "N" format yields 32 hex digits without dashes, upper-cased here; the UID is
            // persisted so the terminal keeps it across restarts.
            saved = Guid.NewGuid().ToString("N").ToUpperInvariant();
            Preferences.Set(PrefTerminalUidKey, saved);
        }
        TerminalUid = saved;
    }

    /// <summary>
    /// Failures come back as (false, message) rather than exceptions.
    /// </summary>
    public async Task<(bool Success, string Message)> EnrollWithPairingCodeAsync(string pairingCode, string? customETerminalUrl = null)
    {
        if (string.IsNullOrWhiteSpace(pairingCode))
            return (false, "Pairing Code is required.");

        // The custom URL is saved before the request, so it stays even if enrollment fails.
        if (!string.IsNullOrWhiteSpace(customETerminalUrl))
            ETerminalServerUrl = customETerminalUrl;

        try
        {
            var url = $"{ETerminalServerUrl.TrimEnd('/')}/api/v1/terminals/enroll";
            var request = new ETerminalEnrollRequest
            {
                PairingCode = pairingCode.Trim().ToUpperInvariant(),
                TerminalUid = TerminalUid,
                DeviceName = DeviceInfo.Name + " (" + DeviceInfo.Model + ")",
                Platform = DeviceInfo.Platform.ToString(),
                AppVersion = AppInfo.VersionString,
                IpAddress = GetLocalLanIpAddress()
            };

            var resp = await _http.PostAsJsonAsync(url, request);
            // A non-success status returns the response body text inside the message.
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                return (false, $"Enrollment failed ({resp.StatusCode}): {err}");
            }

            var result = await resp.Content.ReadFromJsonAsync<ETerminalEnrollResponse>();
            // Covers an empty body or a server-side refusal, preferring the server's message when
            // present.
            if (result == null || !result.Success)
                return (false, result?.Message ?? "Failed to enroll with enterprise.");

            // Pairing state is written only after the server accepts; enterprise name falls back
            // to "Enterprise" and id to empty.
            PairingCode = pairingCode.Trim().ToUpperInvariant();
            EnterpriseName = result.EnterpriseName ?? "Enterprise";
            EnterpriseId = result.EnterpriseId?.ToString() ?? string.Empty;
            // Enrollment sets only Approved or Pending; Blocked comes only from heartbeats.
            Status = result.IsApproved ? "Approved" : "Pending";

            OnStatusChanged?.Invoke();
            return (true, result.Message);
        }
        catch (Exception ex)
        {
            // Catches network failures, timeouts and JSON parse errors alike.
            return (false, $"Connection error to ETerminal server ({ETerminalServerUrl}): {ex.Message}");
        }
    }
    
    public static string GetLocalLanIpAddress()
    {
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up))
            {
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                
                foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(ip.Address))
                    {
                        return ip.Address.ToString();
                    }
                }
            }
        }
        catch { }
        return "127.0.0.1";
    }

    public async Task<TerminalDeviceHeartbeatResponse> SendHeartbeatAsync()
    {
        // When not enrolled, no request is made and the local snapshot below is returned.
        if (IsEnrolled)
        {
            try
            {
                var url = $"{ETerminalServerUrl.TrimEnd('/')}/api/v1/terminals/heartbeat";
                var reqBody = new ETerminalHeartbeatRequest
                {
                    TerminalUid = TerminalUid,
                    UptimeSeconds = UptimeSeconds,
                    IpAddress = GetLocalLanIpAddress()
                };
                var resp = await _http.PostAsJsonAsync(url, reqBody);

                if (resp.IsSuccessStatusCode)
                {
                    var eterminalResult = await resp.Content.ReadFromJsonAsync<ETerminalHeartbeatResponse>();
                    if (eterminalResult != null && eterminalResult.Success)
                    {
                        // Blocked takes precedence over Approved.
                        Status = eterminalResult.IsBlocked ? "Blocked" : (eterminalResult.IsApproved ? "Approved" : "Pending");
                        // Location is overwritten even with null, while the enterprise name keeps
                        // its previous value when the server sends none.
                        AssignedLocationName = eterminalResult.Location;
                        EnterpriseName = eterminalResult.EnterpriseName ?? EnterpriseName;
                        
                        OnStatusChanged?.Invoke();
                        
                        return new TerminalDeviceHeartbeatResponse {
                            Status = Status,
                            TerminalName = eterminalResult.Name ?? "Terminal",
                            AssignedLocationName = eterminalResult.Location,
                            Message = Status
                        };
                    }
                }
            }
            catch { }
        }
        
        // Reached when not enrolled, on HTTP or server failure, or after a swallowed exception;
        // TerminalName here is the enterprise name, not the server's terminal name.
        return new TerminalDeviceHeartbeatResponse { Status = this.Status, TerminalName = EnterpriseName, AssignedLocationName = AssignedLocationName, Message = Status };
    }

    public void Unpair()
    {
        PairingCode = string.Empty;
        EnterpriseName = string.Empty;
        EnterpriseId = string.Empty;
        Status = "Pending";
        
        // After removal the getters fall back to their defaults (empty, or "Pending" for status).
        // The UID, trial start and server URL remain, so re-pairing reuses the same UID without
        // restarting the trial. AssignedLocationName is not cleared.
        Preferences.Remove(PrefPairingCodeKey);
        Preferences.Remove(PrefEnterpriseNameKey);
        Preferences.Remove(PrefEnterpriseIdKey);
        Preferences.Remove(PrefStatusKey);
        
        OnStatusChanged?.Invoke();
    }
}
