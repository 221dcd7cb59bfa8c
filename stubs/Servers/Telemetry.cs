// Stand-in for the enterprise telemetry server: login, the /API paths SensorService calls (bearer
// token), and the devices' side POST of a reading. Answers come from the data file and what is posted.
using System.Collections.Concurrent;
using System.Text.Json;

namespace ElriRia.SensorTerminal.StandIns;

public sealed record LoginRequest(string? Username, string? Password);
public sealed record ReadingRequest(string? MetricKey, double? Value);
public sealed record NoteRequest(string? Title, string? Detail, string? CreatedBy, string? UpdatedBy);

internal static class Telemetry
{
    public static void Map(WebApplication app, StandInStore store)
    {
        var floorPlans = new ConcurrentDictionary<Guid, byte[]>();
        var logo = store.Data.Enterprise?.LogoColor is { Length: > 0 } c ? "data:image/png;base64," + Convert.ToBase64String(Png.Logo(Png.Color(c))) : null;
        SensorData? Find(Guid id) => store.Data.Sensors.FirstOrDefault(s => s.Id == id);
        string User(HttpContext ctx) => (string)ctx.Items["user"]!;

        app.MapPost("/API/Authentication/Login", (LoginRequest req) =>
        {
            var user = store.Data.Users.FirstOrDefault(u => string.Equals(u.UserName, req.Username, StringComparison.OrdinalIgnoreCase) && u.Password == req.Password);
            if (user == null) return Results.Json(new { message = "Invalid username or password." }, statusCode: 401);
            var token = store.Sign("telemetry", user.UserName);
            Console.WriteLine($"[Telemetry] login {user.UserName}");
            return Results.Json(new { token, username = user.UserName, fullName = user.FullName, logo });
        });

        // Devices' side (no token): stores a reading at now.
        app.MapPost("/API/Telemetry/Sensors/{id:guid}/Readings", (Guid id, ReadingRequest req) =>
        {
            if (Find(id) == null) return Results.NotFound(new { message = "Unknown sensor." });
            if (string.IsNullOrWhiteSpace(req.MetricKey) || req.Value == null) return Results.BadRequest(new { message = "metricKey and value are required." });
            store.Post(id, req.MetricKey, req.Value.Value);
            Console.WriteLine($"[Telemetry] reading {id} {req.MetricKey}={req.Value}");
            return Results.Ok(new { SensorId = id, MetricKey = req.MetricKey, Value = req.Value, RecordUTCTime = StandInStore.Now });
        });

        var api = app.MapGroup("/API").AddEndpointFilter(async (ctx, next) =>
        {
            var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
            var user = auth.StartsWith("Bearer ") ? store.Verify("telemetry", auth[7..].Trim()) : null;
            if (user == null) return Results.Json(new { message = "Missing or invalid token." }, statusCode: 401);
            ctx.HttpContext.Items["user"] = user;
            return await next(ctx);
        });

        api.MapGet("/Telemetry/GenericSensors/All", () => store.Data.Sensors.Select(s => SensorJson(store, s, true)));
        api.MapGet("/Telemetry/Sensors/All", () => store.Data.Sensors.Select(s => SensorJson(store, s, false)));

        api.MapGet("/Telemetry/Sensors/{id:guid}/Datas/Chart", (Guid id, string? metricKey) =>
            Find(id) is { } s ? Results.Ok(History(store, s, metricKey, StandInStore.Now - 3600, StandInStore.Now)) : Results.NotFound());

        api.MapGet("/Telemetry/GenericSensors/{id:guid}/HistoryRange", (Guid id, string? metricKey, long? fromUtc, long? toUtc) =>
            Find(id) is { } s
                ? Results.Ok(History(store, s, metricKey, fromUtc ?? StandInStore.Now - 86400, toUtc ?? StandInStore.Now, 2000))
                : Results.NotFound());

        api.MapPost("/Operation/Notifications/Insert", async (HttpContext ctx) =>
        {
            var values = (await ctx.Request.ReadFormAsync())["values"].ToString();
            try { JsonDocument.Parse(values).Dispose(); }
            catch (JsonException) { return Results.BadRequest(new { message = "Form field \"values\" must hold JSON." }); }
            lock (store) store.Notifications.Add(values);
            Console.WriteLine($"[Telemetry] notification from {User(ctx)}: {values}");
            return Results.Ok(new { Id = Guid.NewGuid() });
        });

        api.MapGet("/Telemetry/Sensors/{id:guid}/LocationMap", (Guid id) =>
        {
            var s = Find(id);
            var loc = store.Data.Locations.FirstOrDefault(l => l.Id == s?.Location);
            if (s == null || loc == null)
                return Results.NotFound(new { message = "No location for this sensor." });
            // A location without a building config has no floor map: its name and the sensor's
            // position come back with an empty image URL and config.
            if (loc.Building is not { ValueKind: JsonValueKind.Object } building)
                return Results.Ok(new { MapImageUrl = "", LocationName = loc.Name, PositionX = s.X, PositionY = s.Y, BuildingConfigJson = "" });
            return Results.Ok(new
            {
                MapImageUrl = $"/API/Telemetry/Locations/{loc.Id}/FloorPlan.png",
                LocationName = loc.Name, PositionX = s.X, PositionY = s.Y,
                BuildingConfigJson = JsonSerializer.Serialize(building)
            });
        });

        api.MapGet("/Telemetry/Locations/{id:guid}/FloorPlan.png", (Guid id) =>
            store.Data.Locations.FirstOrDefault(l => l.Id == id)?.Building is { ValueKind: JsonValueKind.Object } b
                ? Results.File(floorPlans.GetOrAdd(id, _ => Png.FloorPlan(b)), "image/png")
                : Results.NotFound());

        api.MapGet("/Telemetry/Sensors/{id:guid}/Notes", (Guid id) =>
        {
            if (Find(id) == null) return Results.NotFound();
            lock (store) return Results.Ok(store.Notes.Where(n => n.SensorId == id).OrderByDescending(n => n.CreatedDate).ToList());
        });

        api.MapPost("/Telemetry/Sensors/{id:guid}/Notes", (Guid id, NoteRequest req, HttpContext ctx) =>
        {
            if (Find(id) == null) return Results.NotFound(new { message = "Unknown sensor." });
            if (string.IsNullOrWhiteSpace(req.Title)) return Results.BadRequest(new { message = "Title is required." });
            var note = new Note { SensorId = id, Title = req.Title, Detail = req.Detail ?? "", CreatedBy = string.IsNullOrWhiteSpace(req.CreatedBy) ? User(ctx) : req.CreatedBy };
            lock (store) store.Notes.Add(note);
            return Results.Created($"/API/Telemetry/SensorNotes/{note.Id}", note);
        });

        api.MapPut("/Telemetry/SensorNotes/{noteId:guid}", (Guid noteId, NoteRequest req, HttpContext ctx) =>
        {
            if (string.IsNullOrWhiteSpace(req.Title)) return Results.BadRequest(new { message = "Title is required." });
            lock (store)
            {
                var note = store.Notes.FirstOrDefault(n => n.Id == noteId);
                if (note == null) return Results.NotFound(new { message = "Unknown note." });
                (note.Title, note.Detail, note.UpdatedBy, note.UpdatedDate) = (req.Title, req.Detail ?? "", req.UpdatedBy ?? User(ctx), DateTime.Now);
                return Results.Ok(note);
            }
        });

        api.MapDelete("/Telemetry/SensorNotes/{noteId:guid}", (Guid noteId) =>
        {
            lock (store) return store.Notes.RemoveAll(n => n.Id == noteId) > 0 ? Results.NoContent() : Results.NotFound();
        });

        api.MapGet("/Telemetry/Sensors/{id:guid}/ResponsiblePersons", (Guid id) =>
            Find(id) is { } s
                ? Results.Ok(store.Data.Users.Where(u => (s.Responsible ?? []).Contains(u.UserName, StringComparer.OrdinalIgnoreCase))
                    .Select(u => new { u.UserName, u.FullName, u.Email, u.PhoneNumber }))
                : Results.NotFound());
    }

    private static IEnumerable<object> History(StandInStore store, SensorData s, string? metricKey, long from, long to, long max = long.MaxValue) =>
        (string.IsNullOrWhiteSpace(metricKey) ? store.MetricKeys(s) : [metricKey])
            .SelectMany(k => store.Range(s, k, from, to, max))
            .OrderBy(r => r.T)
            .Select(r => new { RecordUTCTime = r.T, r.Value, MetricKey = r.Metric });

    /// <summary>A sensor as the server lists it: flat current values, plus Metrics and last-hour Histories when generic.</summary>
    private static Dictionary<string, object?> SensorJson(StandInStore store, SensorData s, bool generic)
    {
        var latest = store.MetricKeys(s).Select(k => store.Latest(s, k)).OfType<Reading>().ToList();
        double? Current(string key) => latest.FirstOrDefault(r => r.Metric == key)?.Value;
        long? newest = latest.Count > 0 ? latest.Max(r => r.T) : null;
        var users = store.Data.Users.Where(u => (s.Responsible ?? []).Contains(u.UserName, StringComparer.OrdinalIgnoreCase)).ToList();
        var json = new Dictionary<string, object?>
        {
            ["Id"] = s.Id, ["Name"] = s.Name, ["MacAddress"] = s.MacAddress, ["Type"] = s.Type,
            ["Temperature"] = Current("Temperature"), ["Humidity"] = Current("Humidity"), ["Co2"] = Current("Co2"),
            ["Battery"] = Current("Battery") is double b ? (int)Math.Round(b) : null,
            ["Formaldehyde"] = Current("Formaldehyde"), ["Tvoc"] = Current("Tvoc"), ["Pm25"] = Current("Pm25"), ["Pm10"] = Current("Pm10"),
            ["IsActive"] = newest != null && StandInStore.Now - newest <= store.Data.OfflineAfterSeconds,
            ["LastSeenSecond"] = StandInStore.Now - newest,
            ["LastSeenString"] = newest is long t ? DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") : null,
            ["LocationName"] = store.Data.Locations.FirstOrDefault(l => l.Id == s.Location)?.Name,
            ["GroupNames"] = s.Groups ?? [],
            ["ResponsibleUsernames"] = users.Select(u => u.UserName), ["ResponsibleUserFullNames"] = users.Select(u => u.FullName),
            ["MinTemperature"] = s.MinTemperature, ["MaxTemperature"] = s.MaxTemperature,
            ["MinHumidity"] = s.MinHumidity, ["MaxHumidity"] = s.MaxHumidity,
        };
        if (generic)
        {
            json["Metrics"] = latest.Select(r => new { MetricKey = r.Metric, Name = store.Metric(r.Metric).Name ?? r.Metric, r.Value, Unit = store.Metric(r.Metric).Unit ?? "" });
            json["Histories"] = History(store, s, null, StandInStore.Now - 3600, StandInStore.Now);
        }
        return json;
    }
}
