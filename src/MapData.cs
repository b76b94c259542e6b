/*
 * The map's data: the five base-layer palettes, colour and Web Mercator helpers, and the tiles
 * and ways that come from the backend. Every request goes to BackendClient.BaseAddress under a
 * relative path: tiles/terrain/z/x/y (heights), tiles/vector/z/x/y (shapes) and ways?bbox=.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Localization;

namespace App;

public static class MapData
{
    public sealed class BaseLayerProfile
    {
        public string Id, Name, Description;
        public bool IsRaster;
        public uint Accent, Background, FillColor, GridColor, LabelColor, LineColor, MajorWayColor, MinorWayColor, PathColor, TrackColor, WayColor;
    }

    public sealed class VectorShape
    {
        public bool IsLine;
        public ScreenPoint[] Points;
    }

    /// <summary>Colours in the order Accent, Background, Fill, Grid, Label, Line, MajorWay, MinorWay, Path, Track, Way.</summary>
    private static BaseLayerProfile Profile(string id, string name, string description, bool raster, params uint[] c) => new()
    {
        Id = id, Name = name, Description = description, IsRaster = raster, Accent = c[0], Background = c[1], FillColor = c[2], GridColor = c[3],
        LabelColor = c[4], LineColor = c[5], MajorWayColor = c[6], MinorWayColor = c[7], PathColor = c[8], TrackColor = c[9], WayColor = c[10],
    };

    /// <summary>In BaseLayer order: Military, Day, NightVision, Olive, Satellite.</summary>
    public static readonly BaseLayerProfile[] Profiles =
    {
        Profile("mil", Strings.LayerMilitary(), Strings.LayerMilitaryInfo(), false, 0xFF22D3EE, 0xFF0E1A12, 0xFF3F6B4A, 0xFF6FA07A, 0xFFE8F2EA, 0xFF7FA886, 0xFFE8D0A8, 0xFFA2BDA8, 0xFFFFB000, 0xFFD88CFF, 0xFFFF8A3D),
        Profile("day", Strings.LayerDay(), Strings.LayerDayInfo(), false, 0xFF0E7490, 0xFFEDEBE3, 0xFF8DB87A, 0xFF5A6B8C, 0xFF1C2A22, 0xFF5E7F52, 0xFF9A6B3A, 0xFF6E6E6E, 0xFFB0452A, 0xFF7A4A2A, 0xFFE0762A),
        Profile("nvg", Strings.LayerNight(), Strings.LayerNightInfo(), false, 0xFF39FF6A, 0xFF020A04, 0xFF1F6A2A, 0xFF2F8F3F, 0xFF7CFF8A, 0xFF2FBF4F, 0xFF5CE06C, 0xFF3DAF4D, 0xFF9CFF6A, 0xFF6ADF7A, 0xFFB8FF9C),
        Profile("olv", Strings.LayerOlive(), Strings.LayerOliveInfo(), false, 0xFFE0C060, 0xFF2E3320, 0xFF6A7440, 0xFFC8C08A, 0xFFF0E8C8, 0xFF9AA060, 0xFFE0C890, 0xFFB8B088, 0xFFFFD060, 0xFFE8A860, 0xFFFF9A40),
        Profile("sat", Strings.LayerSatellite(), Strings.LayerSatelliteInfo(), true, 0xFF22D3EE, 0xFF101418, 0xFF808080, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFE0E0E0, 0xFFFFE08A, 0xFFFFFFFF, 0xFFFFB000, 0xFFFFD060, 0xFFFF8A3D),
    };

    /// <summary>The colour with its alpha replaced by alpha (0..1).</summary>
    public static uint WithAlpha(uint color, double alpha) => (uint)Math.Round(Math.Clamp(alpha, 0, 1) * 255) << 24 | color & 0xFFFFFF;

    /// <summary>Each channel, alpha too, moved amount (0..1) of the way from color to other.</summary>
    public static uint Blend(uint color, uint other, double amount)
    {
        uint result = 0;
        for (int shift = 0; shift < 32; shift += 8)
            result |= (uint)Math.Round((color >> shift & 0xFF) * (1 - amount) + (other >> shift & 0xFF) * amount) << shift;
        return result;
    }

    /// <summary>The point at x, y of the Web Mercator world, 256·2^zoom units wide.</summary>
    public static GeoPoint FromWorld(double x, double y, int zoom)
    {
        double size = 256 * Math.Pow(2, zoom);
        return new GeoPoint(Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / size))) * 180 / Math.PI, x / size * 360 - 180);
    }

    /// <summary>Ground metres per world unit at the latitude and zoom.</summary>
    public static double MetersPerPixel(double lat, int zoom) => 40075016.686 * Math.Cos(lat * Math.PI / 180) / (256 * Math.Pow(2, zoom));

    internal static Task<byte[]> FromBackend(FormattableString path) => TileFetcher.FetchAsync(FormattableString.Invariant(path), null, 30);

    /// <summary>
    /// The backend sends 33×33 heights in metres, one every 8 pixels of the tile, row by row from
    /// the north-west corner. Heights between them are interpolated; the height tints the
    /// profile's background toward its fill colour, and with terrain on, slopes facing the
    /// north-west light up toward a pale fill colour and those facing away darken. For a raster
    /// base only the shading is kept, as translucent light and shadow.
    /// </summary>
    public static async Task<int[]> FetchTerrainTileAsync(int z, int x, int y, bool terrain, bool raster, BaseLayerProfile profile)
    {
        byte[] data = await FromBackend($"tiles/terrain/{z}/{x}/{y}").ConfigureAwait(false);
        if (data == null) return null;
        double[] h = JsonSerializer.Deserialize<double[]>(data);
        double Height(double px, double py) => Interpolate(h, px, py);
        // Slopes are taken across one sample spacing and drawn three times as steep.
        double spacing = 8 * MetersPerPixel(FromWorld(x * 256 + 128, y * 256 + 128, z).Lat, z) / 3;
        var pixels = new int[256 * 256];
        for (int py = 0; py < 256; py++)
        for (int px = 0; px < 256; px++)
        {
            double east = (Height(px + 4, py) - Height(px - 4, py)) / spacing, south = (Height(px, py + 4) - Height(px, py - 4)) / spacing;
            double shade = terrain ? Math.Clamp((0.5 * east + 0.5 * south + 0.7071) / Math.Sqrt(east * east + south * south + 1) - 0.7071, -1, 1) : 0;
            uint light = shade > 0 ? Blend(profile.FillColor, 0xFFFFFFFF, 0.5) : 0xFF000000;
            uint color = raster ? WithAlpha(light, Math.Abs(shade)) : Blend(Blend(profile.Background, profile.FillColor, Math.Clamp(Height(px, py) / 3000, 0, 0.6)), light, Math.Min(0.6, Math.Abs(shade)));
            pixels[py * 256 + px] = (int)color;
        }
        return pixels;
    }

    /// <summary>The height at pixel px, py of a tile's 33×33 heights, interpolated between them.</summary>
    private static double Interpolate(double[] h, double px, double py)
    {
        // Past the tile's edge the edge cell is extended, so slopes there match the neighbour's.
        int i = Math.Clamp((int)Math.Floor(px / 8), 0, 31), j = Math.Clamp((int)Math.Floor(py / 8), 0, 31), k = j * 33 + i;
        double u = px / 8 - i, v = py / 8 - j;
        return (h[k] * (1 - u) + h[k + 1] * u) * (1 - v) + (h[k + 33] * (1 - u) + h[k + 34] * u) * v;
    }

    private const int HeightZoom = 12;
    /// <summary>Heights of the zoom-12 terrain tiles asked for by HeightAt: null while on the way, empty where the backend has none.</summary>
    private static readonly Dictionary<(int x, int y), double[]> heightTiles = new();

    /// <summary>
    /// The ground height in metres at the point, from the backend's terrain tile that holds it; NaN
    /// until that tile has arrived (its fetch starts here, and onLoaded is called when it ends) and
    /// where the backend has no heights.
    /// </summary>
    public static double HeightAt(GeoPoint point, Action onLoaded)
    {
        double size = 256 * Math.Pow(2, HeightZoom), sin = Math.Sin(point.Lat * Math.PI / 180);
        double x = (point.Lon + 180) / 360 * size, y = (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * size;
        var key = ((int)(x / 256), (int)(y / 256));
        double[] h;
        lock (heightTiles)
        {
            if (!heightTiles.TryGetValue(key, out h))
            {
                heightTiles[key] = null;
                _ = LoadHeightsAsync(key, onLoaded);
            }
        }
        return h is { Length: > 0 } ? Interpolate(h, x - key.Item1 * 256, y - key.Item2 * 256) : double.NaN;
    }

    private static async Task LoadHeightsAsync((int x, int y) key, Action onLoaded)
    {
        byte[] data = await FromBackend($"tiles/terrain/{HeightZoom}/{key.x}/{key.y}").ConfigureAwait(false);
        lock (heightTiles) heightTiles[key] = data == null ? Array.Empty<double>() : JsonSerializer.Deserialize<double[]>(data);
        onLoaded?.Invoke();
    }

    /// <summary>
    /// The backend sends [{"line": bool, "points": [x0, y0, x1, y1, ...]}] in 0..256 tile units:
    /// outlines as lines, and areas as rows of short fill strokes.
    /// </summary>
    public static async Task<List<VectorShape>> FetchVectorTileAsync(int z, int x, int y)
    {
        byte[] data = await FromBackend($"tiles/vector/{z}/{x}/{y}").ConfigureAwait(false);
        if (data == null) return null;
        using JsonDocument json = JsonDocument.Parse(data);
        return json.RootElement.EnumerateArray().Select(static shape =>
        {
            float[] p = shape.GetProperty("points").Deserialize<float[]>();
            return new VectorShape { IsLine = shape.GetProperty("line").GetBoolean(), Points = Enumerable.Range(0, p.Length / 2).Select(i => new ScreenPoint(p[2 * i], p[2 * i + 1])).ToArray() };
        }).ToList();
    }
}

public static class TileFetcher
{
    /// <summary>
    /// GET of url, then of fallback when the first fails; null when both fail or time out. Every
    /// address is asked of the backend: a full address keeps only its path there, so nothing
    /// is fetched from beyond the one backend setting (the stand-in has no raster tiles).
    /// </summary>
    public static async Task<byte[]> FetchAsync(string url, string fallback, int timeoutSeconds)
    {
        foreach (string address in new[] { url, fallback })
        {
            if (address == null) continue;
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                string path = Uri.TryCreate(address, UriKind.Absolute, out Uri full) ? full.PathAndQuery.TrimStart('/') : address;
                return await BackendClient.Http.GetByteArrayAsync(new Uri(BackendClient.BaseAddress, path), timeout.Token).ConfigureAwait(false);
            }
            catch
            {
            }
        }
        return null;
    }
}

/// <summary>
/// A way from the backend. Kind: 0 minor road, 1 major road, 2 highway, 3 footpath or trail,
/// 4 track. Roads (0..2) are the overlay that the map's overlay switch shows; paths and tracks
/// follow its trails switch. Ways that meet share the same point exactly.
/// </summary>
public sealed class MapWay
{
    public int Id, Kind;
    public double[] Lats, Lons;
    public bool IsOverlay() => Kind <= 2;
}

public static class WayIndex
{
    /// <summary>
    /// Ways are fetched for cells of a quarter degree and kept for the run; a way crossing
    /// cells is one object under its Id. A cell whose fetch failed stays empty. A pending cell
    /// is held as null.
    /// </summary>
    private const double Cell = 0.25;
    private static readonly Dictionary<(int, int), List<MapWay>> Cells = new();
    private static readonly Dictionary<int, MapWay> ById = new();
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The loaded ways of every cell the box touches (so also some just outside it), at once;
    /// cells not loaded yet are fetched in the background and onLoaded runs when each arrives.
    /// </summary>
    public static List<MapWay> Query(double minLat, double minLon, double maxLat, double maxLon, Action onLoaded)
    {
        var ways = new HashSet<MapWay>();
        lock (Cells)
            for (int i = (int)Math.Floor(minLat / Cell); i <= (int)Math.Floor(maxLat / Cell); i++)
            for (int j = (int)Math.Floor(minLon / Cell); j <= (int)Math.Floor(maxLon / Cell); j++)
            {
                if (!Cells.TryGetValue((i, j), out List<MapWay> cell)) { Cells[(i, j)] = null; _ = LoadAsync(i, j, onLoaded); }
                else if (cell != null) ways.UnionWith(cell);
            }
        return ways.ToList();
    }

    private static async Task LoadAsync(int i, int j, Action onLoaded)
    {
        byte[] data = await MapData.FromBackend($"ways?bbox={i * Cell},{j * Cell},{(i + 1) * Cell},{(j + 1) * Cell}").ConfigureAwait(false);
        List<MapWay> cell = new();
        try { cell = JsonSerializer.Deserialize<List<MapWay>>(data, Json); } catch { }
        lock (Cells) Cells[(i, j)] = cell.Select(w => ById.TryAdd(w.Id, w) ? w : ById[w.Id]).ToList();
        onLoaded?.Invoke();
    }
}
