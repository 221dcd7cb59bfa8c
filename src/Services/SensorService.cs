/*
 * Reads sensor data, history, location maps, notes and responsible users from a telemetry server
 * over HTTP, and posts notifications and note changes back to it. Every request goes through
 * SetAuthHeader, which reads the token and terminal id from the injected services at send time.
 * The server base URL is also read from the auth service on each call. Sensor lists are parsed by
 * hand from JsonDocument through a chain of small property readers that try several name spellings
 * in turn and fall back to defaults, so a missing or oddly typed field usually yields a default
 * instead of an error. Failures are mostly swallowed: list methods return empty lists, lookups
 * return null and note edits return a false flag with a message.
 */
using ElriRia.SensorTerminal.Models;
using System.Linq;
using System.Net.Http.Json;

namespace ElriRia.SensorTerminal.Services
{
    /// <summary>
    /// Holds no cached sensor data between calls: each public method issues fresh requests, so
    /// repeated calls repeat the network work.
    /// </summary>
    public class SensorService
    {
        /// <summary>
        /// Shared client for every request; per-request headers are set on each HttpRequestMessage
        /// in SetAuthHeader and never on this client.
        /// </summary>
        private readonly HttpClient httpClient;
        /// <summary>
        /// Supplies ServerUrl and Token, both read fresh on each call, so a changed login or server
        /// takes effect on the next request.
        /// </summary>
        private readonly AuthService authService;
        private readonly TerminalDeviceService terminalService;

        /// <summary>
        /// Stores the collaborators as given, with no null checks.
        /// </summary>
        public SensorService(HttpClient httpClient, AuthService authService, TerminalDeviceService terminalService)
        {
            this.httpClient = httpClient;
            this.authService = authService;
            this.terminalService = terminalService;
        }

        /// <summary>
        /// Builds the full sensor list in up to three stages. FetchSensorsFromEndpointAsync returns
        /// an empty list for an HTTP error, an exception or unparseable JSON, so any of these on
        /// the generic endpoint triggers the legacy request, and so does a genuinely empty generic
        /// list.
        /// </summary>
        public async Task<List<SensorModel>> GetSensorsAsync()
        {
            // Try the GenericSensors endpoint first
            string url = authService.ServerUrl + "/API/Telemetry/GenericSensors/All";
            var sensors = await FetchSensorsFromEndpointAsync(url);

            // Fall back to legacy endpoint if generic returned empty
            if (sensors.Count == 0)
            {
                string legacyUrl = authService.ServerUrl + "/API/Telemetry/Sensors/All";
                sensors = await FetchSensorsFromEndpointAsync(legacyUrl);
            }

            // For any sensors without embedded histories, try to fetch them individually
            await FetchMissingSensorHistoriesAsync(sensors);

            // HistoryPoints on the returned sensors come from one of three places: the embedded
            // Histories array, the per-sensor chart request, or an empty list when both gave
            // nothing.
            return sensors;
        }

        /// <summary>
        /// Runs the whole GetSensorsAsync pipeline, including per-sensor history requests, and only
        /// then searches it. With 20 sensors lacking embedded history, one lookup can cost up to 22
        /// requests. A sensor whose JSON had no readable Id got a fresh random Guid from
        /// GetGuidProp, so its Id changes on every fetch and it cannot be found by an id seen
        /// earlier.
        /// </summary>
        public async Task<SensorModel?> GetSensorByIdAsync(Guid id)
        {
            var sensors = await GetSensorsAsync();
            return sensors.FirstOrDefault(s => s.Id == id);
        }

        /// <summary>
        /// Fills HistoryPoints in place on the sensor objects passed in, which are the same objects
        /// GetSensorsAsync returns.
        /// </summary>
        private async Task FetchMissingSensorHistoriesAsync(List<SensorModel> sensors)
        {
            // Null and empty lists are treated alike. ParseEmbeddedHistories returns an empty list
            // when a sensor had no Histories or when all its points were older than an hour, so
            // those sensors are fetched here as well.
            var sensorsNeedingHistory = sensors.Where(s => s.HistoryPoints == null || s.HistoryPoints.Count == 0).ToList();
            if (!sensorsNeedingHistory.Any())
                return;

            // Starts one request per sensor at once and waits for all of them. Each lambda writes
            // only its own sensor, so no two tasks touch the same object. The metric key is always
            // Temperature, whatever the sensor's Type.
            await Task.WhenAll(sensorsNeedingHistory.Select(async sensor =>
            {
                try
                {
                    sensor.HistoryPoints = await FetchSensorHistoryAsync(sensor.Id, "Temperature");
                }
                catch
                {
                    // Keeps HistoryPoints non-null even if the fetch throws, so one failing sensor
                    // does not fault Task.WhenAll for the rest.
                    sensor.HistoryPoints = new List<SensorHistoryPoint>();
                }
            }));
        }

        /// <summary>
        /// Returns the last hour of points for one metric from the chart endpoint, oldest first.
        /// The one-hour window is applied while parsing, not in the query. A non-success status or
        /// any exception gives an empty list, so callers cannot tell a failure from no data.
        /// </summary>
        public async Task<List<SensorHistoryPoint>> FetchSensorHistoryAsync(Guid sensorId, string metricKey)
        {
            try
            {
                string url = $"{authService.ServerUrl}/API/Telemetry/Sensors/{sensorId}/Datas/Chart?metricKey={metricKey}";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                SetAuthHeader(request);

                var response = await httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                    return new List<SensorHistoryPoint>();

                string json = await response.Content.ReadAsStringAsync();
                return ParseHistoryJson(json, metricKey);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SensorService] FetchHistory error ({sensorId}): {ex.Message}");
                return new List<SensorHistoryPoint>();
            }
        }

        /// <summary>
        /// Converts both bounds to UTC and then to Unix seconds. ToUniversalTime treats a DateTime
        /// of Kind Unspecified as local, so 12:00 in a zone one hour behind UTC is sent as 13:00
        /// UTC.
        /// </summary>
        public async Task<List<SensorHistoryPoint>> FetchSensorHistoryRangeAsync(Guid sensorId, string metricKey, DateTime from, DateTime to)
        {
            try
            {
                long fromUtc = new DateTimeOffset(from.ToUniversalTime()).ToUnixTimeSeconds();
                long toUtc = new DateTimeOffset(to.ToUniversalTime()).ToUnixTimeSeconds();
                
                string url = $"{authService.ServerUrl}/API/Telemetry/GenericSensors/{sensorId}/HistoryRange?metricKey={metricKey}&fromUtc={fromUtc}&toUtc={toUtc}";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                SetAuthHeader(request);

                var response = await httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                    return new List<SensorHistoryPoint>();

                string json = await response.Content.ReadAsStringAsync();
                // Only the lower bound is checked while parsing. toUtc is sent in the query, but
                // points after it are not filtered out here.
                return ParseHistoryJsonRange(json, metricKey, fromUtc);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SensorService] FetchHistoryRange error ({sensorId}): {ex.Message}");
                return new List<SensorHistoryPoint>();
            }
        }

        /// <summary>
        /// Parses like ParseHistoryJson but with a cutoff 100 seconds before fromUtc, so points
        /// just before the requested start are kept. With fromUtc 5000 the cutoff is 4900: a point
        /// at 4950 is kept and one at 4899 is dropped. Any JSON error returns an empty list,
        /// discarding points already parsed.
        /// </summary>
        private static List<SensorHistoryPoint> ParseHistoryJsonRange(string json, string metricKey, long fromUtc)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;
                var points = new List<SensorHistoryPoint>();

                var items = ExtractArrayFromRoot(root);

                foreach (var item in items)
                {
                    var point = ParseHistoryItem(item, metricKey, fromUtc - 100);
                    if (point != null)
                        points.Add(point);
                }

                // Sorts by time ascending. Items with no readable time have RecordUTCTime 0 and so
                // sort first.
                return points.OrderBy(p => p.RecordUTCTime).ToList();
            }
            catch
            {
                return new List<SensorHistoryPoint>();
            }
        }

        /// <summary>
        /// The cutoff is computed from the clock at parse time, so a point is kept if it is at most
        /// 3600 seconds old when the response arrives. With now at 10000 the cutoff is 6400, and a
        /// point at 6399 is dropped.
        /// </summary>
        private static List<SensorHistoryPoint> ParseHistoryJson(string json, string metricKey)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;
                var points = new List<SensorHistoryPoint>();

                // The chart endpoint might return an array directly or wrapped in a "data" property
                var items = ExtractArrayFromRoot(root);

                long cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 3600; // last 1 hour
                foreach (var item in items)
                {
                    var point = ParseHistoryItem(item, metricKey, cutoff);
                    if (point != null)
                        points.Add(point);
                }

                return points.OrderBy(p => p.RecordUTCTime).ToList();
            }
            catch
            {
                return new List<SensorHistoryPoint>();
            }
        }

        /// <summary>
        /// Returns null to drop an item. A time of 0, from a missing or unreadable time field,
        /// skips the age check, so undated points are kept; a negative time is kept too. An item
        /// without a numeric or numeric-string Value is always dropped. The item's own MetricKey
        /// wins over the default unless it is missing or empty.
        /// </summary>
        private static SensorHistoryPoint? ParseHistoryItem(System.Text.Json.JsonElement item, string defaultMetricKey, long cutoff)
        {
            long t = GetLongProp(item, "RecordUTCTime", "recordUTCTime", "RecordTime", "recordTime");
            if (t > 0 && t < cutoff) return null; // older than cutoff

            string? mk = GetStringProp(item, "MetricKey", "metricKey");
            string finalKey = !string.IsNullOrEmpty(mk) ? mk : defaultMetricKey;

            double? v = GetDoubleProp(item, "Value", "value");
            if (v == null) return null;

            return new SensorHistoryPoint
            {
                RecordUTCTime = t,
                Value = v.Value,
                MetricKey = finalKey,
            };
        }

        /// <summary>
        /// Extracts a JSON array from either a direct array or a wrapped {"data": [...]} response.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Text.Json.JsonElement> ExtractArrayFromRoot(
            System.Text.Json.JsonElement root)
        {
            // Direct array: [{...}, {...}]
            if (root.ValueKind == System.Text.Json.JsonValueKind.Array)
                return root.EnumerateArray();

            // Wrapped: {"data": [{...}, {...}]}
            if (root.TryGetProperty("data", out var dataEl) &&
                dataEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                return dataEl.EnumerateArray();

            // Empty / unrecognized format
            return Enumerable.Empty<System.Text.Json.JsonElement>();
        }

        /// <summary>
        /// Every failure path ends in an empty list: an HTTP error status, an exception, or bad
        /// JSON inside ParseSensorsJson. Only exceptions are logged, together with the URL.
        /// </summary>
        private async Task<List<SensorModel>> FetchSensorsFromEndpointAsync(string requestUrl)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                SetAuthHeader(request);

                var response = await httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                    return new List<SensorModel>();

                string json = await response.Content.ReadAsStringAsync();
                return ParseSensorsJson(json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SensorService] FetchSensors error ({requestUrl}): {ex.Message}");
                return new List<SensorModel>();
            }
        }

        /// <summary>
        /// Must be called on each new request message, since headers are set per message and not on
        /// the shared HttpClient. Blank token or terminal id values add no header at all.
        /// </summary>
        private void SetAuthHeader(HttpRequestMessage request)
        {
            if (!string.IsNullOrWhiteSpace(authService.Token))
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authService.Token);

            if (!string.IsNullOrWhiteSpace(terminalService.TerminalUid))
                request.Headers.TryAddWithoutValidation("X-Terminal-Uid", terminalService.TerminalUid);
        }

        /// <summary>
        /// Elements that fail mapping are skipped one by one, but a JSON parse error discards the
        /// whole list. For the generic endpoint, GetSensorsAsync then reads that empty list as a
        /// reason to try the legacy endpoint.
        /// </summary>
        private static List<SensorModel> ParseSensorsJson(string json)
        {
            var list = new List<SensorModel>();
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Direct array or wrapped {"data": [...]}
                var items = ExtractArrayFromRoot(root);

                foreach (var item in items)
                {
                    var sensor = MapJsonToSensorModel(item);
                    if (sensor != null)
                        list.Add(sensor);
                }
            }
            catch { return new List<SensorModel>(); /* return empty on parse failure */ }

            return list;
        }

        /// <summary>
        /// Any exception while building one sensor drops only that element by returning null;
        /// ParseSensorsJson filters the nulls out.
        /// </summary>
        private static SensorModel? MapJsonToSensorModel(System.Text.Json.JsonElement el)
        {
            try
            {
                var sensor = CreateBaseSensorModel(el);
                sensor.HistoryPoints = ParseEmbeddedHistories(el);
                return sensor;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds the scalar fields and the metrics list; histories are attached separately in
        /// MapJsonToSensorModel.
        /// </summary>
        private static SensorModel CreateBaseSensorModel(System.Text.Json.JsonElement el)
        {
            var model = BuildCoreSensorModel(el);
            model.Metrics = ParseEmbeddedMetrics(el);
            return model;
        }

        /// <summary>
        /// Each field tries its listed property names in order, and the first usable one wins.
        /// JsonElement property lookup is case-sensitive, hence the paired spellings. Missing text
        /// fields become empty strings or a fixed default, and missing numbers stay null.
        /// </summary>
        private static SensorModel BuildCoreSensorModel(System.Text.Json.JsonElement el)
        {
            // GetBoolProp returns false when none of these names holds a JSON true or false, so a
            // sensor without any activity flag is marked disconnected below.
            bool isActive = GetBoolProp(el, "IsActive", "isActive", "isOnline", "IsOnline");
            string singleGroupName = GetStringProp(el, "GroupName", "groupName") ?? "";
            var groupNamesList = GetStringListProp(el, "GroupNames", "groupNames");
            // The list form wins when it has entries. Otherwise the single name is split on commas
            // with blanks trimmed and dropped, so "Lab, Cold room,," gives ["Lab", "Cold room"].
            // An empty GroupNames array counts as no list.
            if (groupNamesList.Count == 0 && !string.IsNullOrWhiteSpace(singleGroupName))
                groupNamesList = singleGroupName.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

            // LastSeenSecond defaults to 9999 when absent, and LastUpdated records the local time
            // of parsing. Id falls back to a new random Guid when no valid one is present.
            // BatteryLevel accepts only whole numbers: a JSON 87.5 fails TryGetInt32, and the next
            // name is tried.
            return new SensorModel
            {
                Id                        = GetGuidProp(el, "Id", "id"),
                Name                      = GetStringProp(el, "Name", "name") ?? "Sensor",
                MacAddress                = GetStringProp(el, "MacAddress", "macAddress", "mac") ?? "",
                Type                      = GetStringProp(el, "Type", "type") ?? "Temperature",
                Temperature               = GetDoubleProp(el, "Temperature", "temperature", "temperatureC", "TemperatureC"),
                Humidity                  = GetDoubleProp(el, "Humidity", "humidity"),
                Co2                       = GetDoubleProp(el, "Co2", "co2"),
                BatteryLevel              = GetIntProp(el, "Battery", "battery", "BatteryLevel", "batteryLevel"),
                Formaldehyde              = GetDoubleProp(el, "Formaldehyde", "formaldehyde"),
                Tvoc                      = GetDoubleProp(el, "Tvoc", "tvoc"),
                Pm25                      = GetDoubleProp(el, "Pm25", "pm25"),
                Pm10                      = GetDoubleProp(el, "Pm10", "pm10"),
                IsDisconnected            = !isActive,
                LastSeenString            = GetStringProp(el, "LastSeenString", "lastSeenString") ?? "",
                LastSeenSecond            = GetDoubleProp(el, "LastSeenSecond", "lastSeenSecond") ?? 9999,
                LocationName              = GetStringProp(el, "LocationName", "locationName", "floorName") ?? "",
                LastUpdated               = DateTime.Now,
                SensorLevelId             = GetNullableGuidProp(el, "SensorLevelId", "sensorLevelId"),
                SensorLevelName           = GetStringProp(el, "SensorLevelName", "sensorLevelName", "LevelName", "levelName") ?? "",
                SensorGroupIds            = GetGuidListProp(el, "SensorGroupIds", "sensorGroupIds"),
                GroupName                 = singleGroupName,
                GroupNames                = groupNamesList,
                ResponsibleUsernames      = GetStringListProp(el, "ResponsibleUsernames", "responsibleUsernames"),
                ResponsibleUserIds        = GetGuidListProp(el, "ResponsibleUserIds", "responsibleUserIds"),
                ResponsibleUserFullNames  = GetStringListProp(el, "ResponsibleUserFullNames", "responsibleUserFullNames"),
                MinTemperature            = GetDoubleProp(el, "MinTemperature", "minTemperature"),
                MaxTemperature            = GetDoubleProp(el, "MaxTemperature", "maxTemperature"),
                MinHumidity               = GetDoubleProp(el, "MinHumidity", "minHumidity"),
                MaxHumidity               = GetDoubleProp(el, "MaxHumidity", "maxHumidity"),
            };
        }

        /// <summary>
        /// Reads Metrics, or metrics only when Metrics is absent; a missing or non-array value
        /// gives an empty list, never null. Entries without a MetricKey are skipped, Name falls
        /// back to the key, and Value stays null when unreadable.
        /// </summary>
        private static List<SensorMetricItem> ParseEmbeddedMetrics(System.Text.Json.JsonElement el)
        {
            if (!el.TryGetProperty("Metrics", out var metricsEl) &&
                !el.TryGetProperty("metrics", out metricsEl))
                return new List<SensorMetricItem>();

            if (metricsEl.ValueKind != System.Text.Json.JsonValueKind.Array)
                return new List<SensorMetricItem>();

            var list = new List<SensorMetricItem>();
            foreach (var mEl in metricsEl.EnumerateArray())
            {
                string metricKey = GetStringProp(mEl, "MetricKey", "metricKey") ?? "";
                if (string.IsNullOrEmpty(metricKey))
                    continue;
                list.Add(new SensorMetricItem
                {
                    MetricKey = metricKey,
                    Name      = GetStringProp(mEl, "Name", "name") ?? metricKey,
                    Value     = GetDoubleProp(mEl, "Value", "value"),
                    Unit      = GetStringProp(mEl, "Unit", "unit") ?? ""
                });
            }
            return list;
        }

        /// <summary>
        /// Keeps only points from the last hour, as ParseHistoryJson does, sorted oldest first. The
        /// Temperature default applies only to entries with no MetricKey, since ParseHistoryItem
        /// reads the same property again and falls back to the value passed here.
        /// </summary>
        private static List<SensorHistoryPoint> ParseEmbeddedHistories(System.Text.Json.JsonElement el)
        {
            if (!el.TryGetProperty("Histories", out var histEl) &&
                !el.TryGetProperty("histories", out histEl))
                return new List<SensorHistoryPoint>();

            if (histEl.ValueKind != System.Text.Json.JsonValueKind.Array)
                return new List<SensorHistoryPoint>();

            long cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 3600;
            var list = new List<SensorHistoryPoint>();
            foreach (var hEl in histEl.EnumerateArray())
            {
                string metricKey = GetStringProp(hEl, "MetricKey", "metricKey") ?? "Temperature";
                var point = ParseHistoryItem(hEl, metricKey, cutoff);
                if (point != null)
                    list.Add(point);
            }
            return list.OrderBy(p => p.RecordUTCTime).ToList();
        }


        /// <summary>
        /// Tries the names in order; a string that is not a valid Guid moves on to the next name.
        /// </summary>
        private static Guid GetGuidProp(System.Text.Json.JsonElement el, params string[] names)
        {
            foreach (var n in names)
                if (el.TryGetProperty(n, out var v) && v.TryGetGuid(out var g)) return g;
            // Falls back to a new random Guid on each call, so an id-less sensor gets a different
            // Id on every fetch.
            return Guid.NewGuid();
        }

        /// <summary>
        /// Unlike GetGuidProp, returns null when nothing parses, so a missing SensorLevelId stays
        /// null. The Null check is needed because TryGetGuid throws instead of returning false for
        /// a non-string value; a JSON null therefore moves on to the next name and does not fail
        /// the sensor.
        /// </summary>
        private static Guid? GetNullableGuidProp(System.Text.Json.JsonElement el, params string[] names)
        {
            foreach (var n in names)
                if (el.TryGetProperty(n, out var v) &&
                    v.ValueKind != System.Text.Json.JsonValueKind.Null &&
                    v.TryGetGuid(out var g)) return g;
            return null;
        }

        /// <summary>
        /// Only JSON strings count: a number or null under a name is skipped, not converted. For
        /// example, "Name": 5 falls through to "name" and then to null.
        /// </summary>
        private static string? GetStringProp(System.Text.Json.JsonElement el, params string[] names)
        {
            foreach (var n in names)
                if (el.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
                    return v.GetString();
            return null;
        }

        /// <summary>
        /// Takes the first name whose value is a JSON number or a numeric string; an unparseable
        /// string falls through to the next name.
        /// </summary>
        private static double? GetDoubleProp(System.Text.Json.JsonElement el, params string[] names)
        {
            foreach (var n in names)
            {
                if (el.TryGetProperty(n, out var v))
                {
                    // A numeric string is parsed as JSON writes numbers, with a dot decimal
                    // separator, whatever the current culture.
                    if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetDouble(out double d)) return d;
                    if (v.ValueKind == System.Text.Json.JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
                }
            }
            return null;
        }

        /// <summary>
        /// Numbers must fit Int32 with no fraction. String values go through int.TryParse with the
        /// current culture.
        /// </summary>
        private static int? GetIntProp(System.Text.Json.JsonElement el, params string[] names)
        {
            foreach (var n in names)
            {
                if (el.TryGetProperty(n, out var v))
                {
                    if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out int i)) return i;
                    if (v.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(v.GetString(), out i)) return i;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns 0 instead of null when nothing is found, and ParseHistoryItem treats 0 as an
        /// undated point that skips the age check.
        /// </summary>
        private static long GetLongProp(System.Text.Json.JsonElement el, params string[] names)
        {
            foreach (var n in names)
            {
                if (el.TryGetProperty(n, out var v))
                {
                    if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt64(out long l)) return l;
                    if (v.ValueKind == System.Text.Json.JsonValueKind.String && long.TryParse(v.GetString(), out l)) return l;
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads only JSON true and false. Strings such as "true" and numbers like 1 are ignored,
        /// and the next name is tried.
        /// </summary>
        private static bool GetBoolProp(System.Text.Json.JsonElement el, params string[] names)
        {
            foreach (var n in names)
            {
                if (el.TryGetProperty(n, out var v))
                {
                    if (v.ValueKind == System.Text.Json.JsonValueKind.True)  return true;
                    if (v.ValueKind == System.Text.Json.JsonValueKind.False) return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Stops at the first name holding an array, even an empty one, and returns its non-empty
        /// strings; items of other types are dropped. Returns an empty list, never null, when no
        /// name matches.
        /// </summary>
        private static List<string> GetStringListProp(System.Text.Json.JsonElement el, params string[] names)
        {
            var list = new List<string>();
            foreach (var n in names)
            {
                if (el.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var item in v.EnumerateArray())
                        if (item.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrEmpty(item.GetString()))
                            list.Add(item.GetString()!);
                    return list;
                }
            }
            return list;
        }

        /// <summary>
        /// Follows the same first-array rule as GetStringListProp and keeps only items that parse
        /// as Guids.
        /// </summary>
        private static List<Guid> GetGuidListProp(System.Text.Json.JsonElement el, params string[] names)
        {
            var list = new List<Guid>();
            foreach (var n in names)
            {
                if (el.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var item in v.EnumerateArray())
                        if (item.TryGetGuid(out var g)) list.Add(g);
                    return list;
                }
            }
            return list;
        }

        /// <summary>
        /// Sends the payload as a single URL-encoded form field named values that holds its JSON.
        /// An object with Title "Hot" is posted as values={"Title":"Hot"}, encoded. The method
        /// returns once a response arrives, whatever its status, and only exceptions are logged.
        /// </summary>
        public async Task PostNotificationToDbAsync(object payload)
        {
            try
            {
                string url = authService.ServerUrl + "/API/Operation/Notifications/Insert";
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                SetAuthHeader(request);

                string payloadJson = System.Text.Json.JsonSerializer.Serialize(payload);
                request.Content = new System.Net.Http.FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("values", payloadJson)
                });
                await httpClient.SendAsync(request);
            }
            catch (Exception ex)
            {
                // Silently suppress database logging errors
                Console.WriteLine("[SensorService] PostNotificationToDb error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the map description with MapImageUrl turned, where possible, into an inline data
        /// URI, so the image needs no further authenticated request. A non-success status or any
        /// exception gives null, and a null or empty MapImageUrl is returned unchanged.
        /// </summary>
        public async Task<SensorLocationMapModel?> GetSensorLocationMapAsync(Guid sensorId)
        {
            try
            {
                string url = $"{authService.ServerUrl}/API/Telemetry/Sensors/{sensorId}/LocationMap";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                SetAuthHeader(request);

                var response = await httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var result = await response.Content.ReadFromJsonAsync<SensorLocationMapModel>(options);
                    if (result != null && !string.IsNullOrEmpty(result.MapImageUrl))
                    {
                        // A value that already starts with data:image is passed through as is.
                        if (result.MapImageUrl.StartsWith("data:image", System.StringComparison.OrdinalIgnoreCase))
                            return result; // Already base64! Skip download.

                        // A value starting with http, which also matches https, is used as an
                        // absolute address. Anything else is joined to ServerUrl; both sides are
                        // trimmed, so a base ending in / and a path starting with / still meet at
                        // a single /.
                        string fullImgUrl = result.MapImageUrl.StartsWith("http", System.StringComparison.OrdinalIgnoreCase)
                                            ? result.MapImageUrl
                                            : authService.ServerUrl.TrimEnd('/') + "/" + result.MapImageUrl.TrimStart('/');
                                            
                        // The image download has its own try, so a failure here still returns the
                        // map, with the absolute URL in place of inline data.
                        try
                        {
                            using var imgReq = new HttpRequestMessage(HttpMethod.Get, fullImgUrl);
                            SetAuthHeader(imgReq);
                            var imgRes = await httpClient.SendAsync(imgReq);
                            if (imgRes.IsSuccessStatusCode)
                            {
                                var bytes = await imgRes.Content.ReadAsByteArrayAsync();
                                // Falls back to image/png when the response carries no
                                // Content-Type.
                                var mimeType = imgRes.Content.Headers.ContentType?.MediaType ?? "image/png";
                                var base64 = Convert.ToBase64String(bytes);
                                result.MapImageUrl = $"data:{mimeType};base64,{base64}";
                            }
                            else
                            {
                                result.MapImageUrl = fullImgUrl;
                            }
                        }
                        catch 
                        {
                            result.MapImageUrl = fullImgUrl;
                        }
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SensorService] GetSensorLocationMapAsync error ({sensorId}): {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Uses the shared case-insensitive options, so note JSON with any property casing maps
        /// onto SensorNoteModel. Every failure gives an empty list.
        /// </summary>
        public async Task<List<SensorNoteModel>> GetSensorNotesAsync(Guid sensorId)
        {
            try
            {
                string url = $"{authService.ServerUrl}/API/Telemetry/Sensors/{sensorId}/Notes";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                SetAuthHeader(req);
                var res = await httpClient.SendAsync(req);
                if (!res.IsSuccessStatusCode) return new();
                var result = await res.Content.ReadFromJsonAsync<List<SensorNoteModel>>(noteJsonOptions);
                return result ?? new();
            }
            catch { return new(); }
        }

        /// <summary>
        /// On success the returned note is always null, so callers must reload the notes to see the
        /// saved one. On an error status the message carries the status code and response body, for
        /// example "Server error 400: " followed by the body text.
        /// </summary>
        public async Task<(bool ok, SensorNoteModel? note, string message)> AddSensorNoteAsync(
            Guid sensorId, string title, string detail, string? author)
        {
            try
            {
                string url = $"{authService.ServerUrl}/API/Telemetry/Sensors/{sensorId}/Notes";
                var payload = new CreateSensorNoteRequest { Title = title, Detail = detail, CreatedBy = author };
                using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = System.Net.Http.Json.JsonContent.Create(payload) };
                SetAuthHeader(req);
                var res = await httpClient.SendAsync(req);
                if (!res.IsSuccessStatusCode)
                {
                    var errBody = await res.Content.ReadAsStringAsync();
                    return (false, null, $"Server error {(int)res.StatusCode}: {errBody}");
                }
                return (true, null, "Note saved.");
            }
            catch (Exception ex) { return (false, null, ex.Message); }
        }

        /// <summary>
        /// Has the same result shape as AddSensorNoteAsync. It addresses the note by its own id on
        /// the SensorNotes route and sends UpdatedBy in place of CreatedBy.
        /// </summary>
        public async Task<(bool ok, SensorNoteModel? note, string message)> UpdateSensorNoteAsync(
            Guid noteId, string title, string detail, string? author)
        {
            try
            {
                string url = $"{authService.ServerUrl}/API/Telemetry/SensorNotes/{noteId}";
                var payload = new UpdateSensorNoteRequest { Title = title, Detail = detail, UpdatedBy = author };
                using var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = System.Net.Http.Json.JsonContent.Create(payload) };
                SetAuthHeader(req);
                var res = await httpClient.SendAsync(req);
                if (!res.IsSuccessStatusCode)
                {
                    var errBody = await res.Content.ReadAsStringAsync();
                    return (false, null, $"Server error {(int)res.StatusCode}: {errBody}");
                }
                return (true, null, "Note updated.");
            }
            catch (Exception ex) { return (false, null, ex.Message); }
        }

        /// <summary>
        /// Returns true only for a success status; error statuses and exceptions both give false,
        /// with no detail.
        /// </summary>
        public async Task<bool> DeleteSensorNoteAsync(Guid noteId)
        {
            try
            {
                string url = $"{authService.ServerUrl}/API/Telemetry/SensorNotes/{noteId}";
                using var req = new HttpRequestMessage(HttpMethod.Delete, url);
                SetAuthHeader(req);
                var res = await httpClient.SendAsync(req);
                return res.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Deserializes without the shared note options. Failures and a null body give an empty
        /// list.
        /// </summary>
        public async Task<List<SensorResponsibleUserModel>> GetSensorResponsibleUsersAsync(Guid sensorId)
        {
            try
            {
                string url = $"{authService.ServerUrl}/API/Telemetry/Sensors/{sensorId}/ResponsiblePersons";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                SetAuthHeader(req);
                var res = await httpClient.SendAsync(req);
                if (!res.IsSuccessStatusCode) return new();
                var result = await res.Content.ReadFromJsonAsync<List<SensorResponsibleUserModel>>();
                return result ?? new();
            }
            catch { return new(); }
        }

        /// <summary>
        /// One static instance is shared by all note reads, so the serializer can reuse its cached
        /// metadata instead of rebuilding it for each request.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions noteJsonOptions =
            new() { PropertyNameCaseInsensitive = true };
    }
}
