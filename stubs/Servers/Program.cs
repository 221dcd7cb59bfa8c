// Stand-in servers, not the real ones: one ASP.NET Core process playing the enterprise telemetry
// server (Telemetry.cs), the ETerminal pairing licence server (below, always refuses) and Google
// sign-in and Gmail (Google.cs), for local runs and tests. Args: --urls <url> --data <file>.
//
// Data file (JSON; default sample-data.json beside the binary). Times count back from the start:
// { "enterprise": { "name", "logoColor": "#rrggbb" },   login logo: a small PNG in that colour (null: none)
//   "offlineAfterSeconds": 120,                         IsActive = newest reading at most this old
//   "metrics": { "Temperature": { "name", "unit", "decimals" }, ... },
//   "users": [ { "userName", "password", "fullName", "email", "phoneNumber" } ],
//   "locations": [ { "id": guid, "name", "building": building config, or null for a location without a map } ],
//   "sensors": [ { "id": guid, "name", "macAddress", "type", "location": location id, "x", "y": metres on the plan,
//       "groups": [names], "responsible": [userNames], "minTemperature", "maxTemperature", "minHumidity", "maxHumidity",
//       "series": [ { "metric", "base", "wave", "everySeconds", "hours", "untilSecondsAgo" } ],
//       "readings": [ { "metric", "secondsAgo", "value" } ],
//       "notes": [ { "title", "detail", "createdBy", "secondsAgo" } ] } ],
//   "google": { "clientId", "clientSecret", "account": the e-mail of the signed-in account },
//   "tokenSecret": the key that signs the tokens the stand-ins issue, so a restarted stand-in still accepts them }
// A series gives a reading every everySeconds (default 60) from `hours` (default 24) before the start:
// base + wave * (sin(2πt/3600) + 0.3 sin(2πt/420)) / 1.3 at Unix time t, up to now (a live device) or,
// with untilSecondsAgo, up to that long before the start (a device gone silent). "readings" are single
// readings. A reading POSTed for a metric (the devices' side) ends that metric's series, so posted values stay.
// Building config (sent as BuildingConfigJson, drawn into the floor-plan PNG); metres, origin at the
// plan's top-left corner, x to the right, y down (the frame of the sensors' x/y):
// { "width": 40, "height": 24,                                  plan size; the image spans it (20 px/m)
//   "rooms": [ { "name", "x", "y", "w", "h", "height", "color": "#rrggbb" } ],   h = depth on the plan
//   "walls": [ { "x1", "y1", "x2", "y2", "thickness", "height" } ] }
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElriRia.SensorTerminal.StandIns;

public static class StandInServers
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var dataPath = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "sample-data.json");
        var store = new StandInStore(JsonSerializer.Deserialize<StandInData>(File.ReadAllText(dataPath), StandInStore.DataJson)!);
        builder.Services.AddSingleton(store);

        var app = builder.Build();
        Telemetry.Map(app, store);
        Google.Map(app, store);
        // ETerminal pairing: a licence server, so it never approves a terminal.
        app.MapPost("/api/v1/terminals/enroll", (HttpRequest r) => Refuse(r, "Pairing code not recognised by this licence server."));
        app.MapPost("/api/v1/terminals/heartbeat", (HttpRequest r) => Refuse(r, "Terminal is not paired with this licence server."));
        Console.WriteLine($"[StandIns] {dataPath}: {store.Data.Users.Count} users, {store.Data.Locations.Count} locations, {store.Data.Sensors.Count} sensors");
        return app;
    }

    private static async Task<IResult> Refuse(HttpRequest request, string message)
    {
        var body = await new StreamReader(request.Body).ReadToEndAsync();
        Console.WriteLine($"[Pairing] {request.Path} {body} -> 403 {message}");
        return Results.Text(message, statusCode: 403);
    }
}

public sealed record StandInData(EnterpriseData? Enterprise, int OfflineAfterSeconds, Dictionary<string, MetricData>? Metrics,
    List<UserData> Users, List<LocationData> Locations, List<SensorData> Sensors, GoogleData Google, string TokenSecret);
public sealed record EnterpriseData(string? Name, string? LogoColor);
public sealed record MetricData(string? Name, string? Unit, int Decimals = 1);
public sealed record UserData(string UserName, string Password, string FullName, string? Email, string? PhoneNumber);
public sealed record LocationData(Guid Id, string Name, JsonElement? Building);
public sealed record SensorData(Guid Id, string Name, string? MacAddress, string? Type, Guid? Location, double X, double Y,
    List<string>? Groups, List<string>? Responsible, double? MinTemperature, double? MaxTemperature, double? MinHumidity,
    double? MaxHumidity, List<SeriesData>? Series, List<ReadingData>? Readings, List<NoteData>? Notes);
public sealed record SeriesData(string Metric, double Base, double Wave, int EverySeconds = 60, double Hours = 24, int? UntilSecondsAgo = null);
public sealed record ReadingData(string Metric, int SecondsAgo, double Value);
public sealed record NoteData(string Title, string? Detail, string? CreatedBy, int SecondsAgo);
public sealed record GoogleData(string ClientId, string ClientSecret, string Account);

public sealed record Reading(string Metric, long T, double Value);

public sealed class Note
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid SensorId { get; init; }
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string? CreatedBy { get; init; }
    public DateTime CreatedDate { get; init; } = DateTime.Now;
    public string? UpdatedBy { get; set; }
    public DateTime? UpdatedDate { get; set; }
}

/// <summary>Everything the stand-ins hold; a singleton in the app's services, so tests can look in.</summary>
public sealed class StandInStore
{
    public static readonly JsonSerializerOptions DataJson = new(JsonSerializerDefaults.Web);
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public StandInData Data { get; }
    public long Start { get; } = Now;
    public Dictionary<Guid, List<Reading>> Readings { get; } = new();
    /// <summary>Time of the first posted reading per sensor and metric: that metric's series ends there.</summary>
    public Dictionary<(Guid, string), long> PostedFrom { get; } = new();
    public List<Note> Notes { get; } = new();
    public List<string> Notifications { get; } = new();                   // "values" JSON as posted
    public List<SentMail> SentMails { get; } = new();
    public Dictionary<string, string> GoogleCodes { get; } = new();       // code -> redirect_uri

    public StandInStore(StandInData data)
    {
        Data = data;
        foreach (var s in data.Sensors)
        {
            Readings[s.Id] = (s.Readings ?? []).Select(r => new Reading(r.Metric, Start - r.SecondsAgo, r.Value)).ToList();
            Notes.AddRange((s.Notes ?? []).Select(n => new Note
            {
                SensorId = s.Id, Title = n.Title, Detail = n.Detail ?? "", CreatedBy = n.CreatedBy,
                CreatedDate = DateTime.Now.AddSeconds(-n.SecondsAgo)
            }));
        }
    }

    /// <summary>
    /// A token of one kind that carries its value (a user name, an expiry), signed with the data file's
    /// secret: Verify checks it without memory, so tokens outlive a restart as a real server's do.
    /// </summary>
    public string Sign(string kind, string value) =>
        Signed(kind, Base64Url.EncodeToString(Encoding.UTF8.GetBytes(value)) + "." + Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(12)));

    /// <summary>The value a token of this kind carries, or null when this stand-in did not sign it as that kind.</summary>
    public string? Verify(string kind, string? token)
    {
        var at = token?.LastIndexOf('.') ?? -1;
        if (at < 0 || Signed(kind, token![..at]) != token) return null;
        return Encoding.UTF8.GetString(Base64Url.DecodeFromChars(token.Split('.')[0]));
    }

    private string Signed(string kind, string body) =>
        body + "." + Base64Url.EncodeToString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Data.TokenSecret), Encoding.UTF8.GetBytes(kind + "." + body)));

    public MetricData Metric(string key) =>
        Data.Metrics != null && Data.Metrics.TryGetValue(key, out var m) ? m : new MetricData(key, "");

    public IEnumerable<string> MetricKeys(SensorData s)
    {
        lock (this) return (s.Series ?? []).Select(x => x.Metric).Concat(Readings[s.Id].Select(r => r.Metric)).Distinct().ToList();
    }

    public void Post(Guid sensorId, string metric, double value)
    {
        lock (this)
        {
            Readings[sensorId].Add(new Reading(metric, Now, value));
            PostedFrom.TryAdd((sensorId, metric), Now);
        }
    }

    /// <summary>Readings of one metric between from and to (Unix s), oldest first; series samples thinned to about maxSamples.</summary>
    public List<Reading> Range(SensorData s, string metric, long from, long to, long maxSamples = long.MaxValue)
    {
        List<Reading> list;
        lock (this) list = Readings[s.Id].Where(r => r.Metric == metric && r.T >= from && r.T <= Math.Min(to, Now)).ToList();
        foreach (var se in (s.Series ?? []).Where(x => x.Metric == metric))
        {
            var (first, last, step) = Span(s, se);
            last = Math.Min(last, to);
            if (last < from || last < first) continue;
            long k0 = Math.Max(0, (from - first + step - 1) / step), kLast = (last - first) / step;
            long stride = Math.Max(1, (kLast - k0 + maxSamples) / maxSamples);
            for (long k = kLast; k >= k0; k -= stride) // from the newest back, so thinning keeps it
                list.Add(new Reading(metric, first + k * step, Sample(se, first + k * step)));
        }
        return list.OrderBy(r => r.T).ToList();
    }

    public Reading? Latest(SensorData s, string metric)
    {
        Reading? best;
        lock (this) best = Readings[s.Id].Where(r => r.Metric == metric && r.T <= Now).MaxBy(r => r.T);
        foreach (var se in (s.Series ?? []).Where(x => x.Metric == metric))
        {
            var (first, last, step) = Span(s, se);
            if (last < first) continue;
            long t = first + (last - first) / step * step;
            if (best == null || t > best.T) best = new Reading(metric, t, Sample(se, t));
        }
        return best;
    }

    private (long first, long last, long step) Span(SensorData s, SeriesData se)
    {
        long last = se.UntilSecondsAgo is int u ? Math.Min(Now, Start - u) : Now;
        lock (this) if (PostedFrom.TryGetValue((s.Id, se.Metric), out var p)) last = Math.Min(last, p - 1);
        return (Start - (long)(se.Hours * 3600), last, Math.Max(1, se.EverySeconds));
    }

    private double Sample(SeriesData se, long t) => Math.Round(
        se.Base + se.Wave * (Math.Sin(2 * Math.PI * t / 3600) + 0.3 * Math.Sin(2 * Math.PI * t / 420)) / 1.3,
        Metric(se.Metric).Decimals);
}
