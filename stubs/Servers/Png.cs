// Part of the stand-in servers (telemetry server stand-in): draws the enterprise logo and the blank
// floor-plan images in code, as PNG, so the repository holds no binary files.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace ElriRia.SensorTerminal.StandIns;

/// <summary>
/// Renders a round logo and floor-plan images from a building's JSON at 20 pixels per metre and
/// encodes them as 8-bit RGB PNGs: each scanline gets filter byte zero, the rows are
/// zlib-compressed into one IDAT chunk, and every chunk ends with a CRC-32 over its type and data.
/// </summary>
internal static class Png
{
    private const int PxPerMetre = 20;

    public static uint Color(string hex) => Convert.ToUInt32(hex.TrimStart('#'), 16);

    /// <summary>A 64x64 round badge in the enterprise colour.</summary>
    public static byte[] Logo(uint color) => Encode(64, 64, (x, y) =>
    {
        double r = Math.Sqrt((x - 31.5) * (x - 31.5) + (y - 31.5) * (y - 31.5));
        return r < 30 && (r < 12 || r > 18) ? color : 0xFFFFFF;
    });

    /// <summary>Light grid (1 m, darker every 5 m) with the rooms tinted and outlined and the walls drawn.</summary>
    public static byte[] FloorPlan(JsonElement building)
    {
        double Num(JsonElement e, string name, double fallback) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : fallback;
        JsonElement[] Items(string name) =>
            building.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToArray() : [];
        var rooms = Items("rooms").Select(r => (x: Num(r, "x", 0), y: Num(r, "y", 0), w: Num(r, "w", 0), h: Num(r, "h", 0),
            c: r.TryGetProperty("color", out var c) && c.ValueKind == JsonValueKind.String ? Color(c.GetString()!) : 0x9CA3AFu)).ToArray();
        var walls = Items("walls").Select(w => (x1: Num(w, "x1", 0), y1: Num(w, "y1", 0), x2: Num(w, "x2", 0), y2: Num(w, "y2", 0), t: Num(w, "thickness", 0.2))).ToArray();
        int width = (int)(Num(building, "width", 40) * PxPerMetre), height = (int)(Num(building, "height", 25) * PxPerMetre);

        return Encode(width, height, (px, py) =>
        {
            double x = (px + 0.5) / PxPerMetre, y = (py + 0.5) / PxPerMetre, edge = 1.5 / PxPerMetre;
            foreach (var w in walls)
            {
                double dx = w.x2 - w.x1, dy = w.y2 - w.y1, len2 = dx * dx + dy * dy;
                double k = len2 == 0 ? 0 : Math.Clamp(((x - w.x1) * dx + (y - w.y1) * dy) / len2, 0, 1);
                if (Math.Pow(x - w.x1 - k * dx, 2) + Math.Pow(y - w.y1 - k * dy, 2) <= w.t * w.t / 4) return 0x334155;
            }
            uint bg = px % (5 * PxPerMetre) == 0 || py % (5 * PxPerMetre) == 0 ? 0xCBD5E1u
                : px % PxPerMetre == 0 || py % PxPerMetre == 0 ? 0xE2E8F0u : 0xF8FAFCu;
            foreach (var r in rooms)
            {
                if (x < r.x || y < r.y || x > r.x + r.w || y > r.y + r.h) continue;
                if (x - r.x < edge || y - r.y < edge || r.x + r.w - x < edge || r.y + r.h - y < edge) return 0x64748B;
                return Blend(bg, r.c, 0.25);
            }
            return bg;
        });
    }

    private static uint Blend(uint a, uint b, double t)
    {
        uint Ch(int shift) => (uint)Math.Round(((a >> shift) & 0xFF) * (1 - t) + ((b >> shift) & 0xFF) * t) << shift;
        return Ch(16) | Ch(8) | Ch(0);
    }

    /// <summary>8-bit RGB PNG from a 0xRRGGBB colour per pixel.</summary>
    private static byte[] Encode(int width, int height, Func<int, int, uint> pixel)
    {
        var raw = new byte[height * (width * 3 + 1)];
        for (int y = 0, i = 0; y < height; y++)
        {
            raw[i++] = 0; // filter: none
            for (int x = 0; x < width; x++)
            {
                uint c = pixel(x, y);
                raw[i++] = (byte)(c >> 16); raw[i++] = (byte)(c >> 8); raw[i++] = (byte)c;
            }
        }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 2; // bit depth 8, colour type RGB
        var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw);

        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var buf = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(buf, data.Length); s.Write(buf);
        s.Write(body);
        uint crc = 0xFFFFFFFF;
        foreach (var b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(buf, ~crc); s.Write(buf);
    }
}
