/*
 * Renders a pan-and-zoom map into an ITrackRenderer and turns pointer input into pans, zooms and
 * taps. The view is a centre in a 256-unit Web Mercator world square plus a fractional zoom, and
 * ToScreen and ToGeo convert through that one state; every change ends in ViewChanged so the host
 * repaints. Draw pulls base tiles from three caches that fill on background tasks and call
 * Invalidated when a tile lands. It then stacks grid, ways, saved tracks, local lines and markers,
 * and finally the overlay controls. The overlay rebuilds hitRegions on every frame, and the input
 * handlers test against that list, so input acts on whatever layout was last drawn. Base layer,
 * layer flags and grid choice round-trip through StringResolver and StoreSetter under one key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Localization;

namespace App;

/// <summary>
/// Only the tile caches and pending sets are touched by background tasks, and those are the only
/// members accessed under locks; all other state is read and written without synchronisation.
/// </summary>
public sealed class MapView
{
    /// <summary>
    /// Shared placeholders cached for tiles whose fetch failed or returned null. A failed key is
    /// then served as nothing to draw instead of being fetched again, until FIFO eviction drops it.
    /// Every failed key points at the same instance.
    /// </summary>
    private static readonly int[] EmptyPixels = Array.Empty<int>();
    private static readonly List<MapData.VectorShape> EmptyShapes = new();

    /// <summary>
    /// Process-wide persistence hooks that do nothing by default. The constructor reads through
    /// StringResolver, so both must be assigned before a MapView is created for saved state to
    /// load; AddTrack also reads per-track visibility through it.
    /// </summary>
    public static Func<string, string?> StringResolver = static _ => null;
    public static Action<string, string> StoreSetter = static (_, _) => { };

    /// <summary>
    /// Schedules a repaint through Invalidated; it is handed to WayIndex.Query in DrawWays.
    /// </summary>
    private void RequestRedraw() => Invalidated(ViewChanged);

    /// <summary>
    /// Button zoom anchors on the view centre, so the centre stays fixed while ZoomAt snaps to the
    /// half-step grid.
    /// </summary>
    private void ZoomIn() => ZoomAt(width / 2, height / 2, 1);

    private void ZoomOut() => ZoomAt(width / 2, height / 2, -1);

    /// <summary>
    /// Flips the expanded state, notifies subscribers, then repaints; the expand button drawn in
    /// DrawZoomControls is the only caller here.
    /// </summary>
    private void ToggleExpanded()
    {
        isExpanded = !isExpanded;
        expandedToggled?.Invoke();
        ViewChanged();
    }

    // ---- view state ---------------------------------------------------------

    private double centerX = 128;
    /// <summary>
    /// Centre in world units. The whole map is a 256x256 square at zoom 0, with x from longitude
    /// and y Web Mercator from latitude, and one world unit spans 2^zoomLevel screen pixels. The
    /// point 128,128 is latitude 0, longitude 0.
    /// </summary>
    private double centerY = 128;
    /// <summary>
    /// Fractional zoom. ZoomAt keeps it on half steps, while SetView and FitBounds may leave any
    /// value inside their clamps.
    /// </summary>
    private double zoomLevel = MinZoom;
    /// <summary>
    /// Saved together with the four flags below and GridKind by SaveState. Its integer value
    /// indexes MapData.Profiles.
    /// </summary>
    public CalnoRiaInstaller.Field.BaseLayer CurrentBaseLayer;
    public bool showTerrain = true;
    public bool showTileLabels = true;
    public bool showTrails = true;
    public bool showOverlays = true;
    /// <summary>
    /// Its integer value also indexes the COORDINATES buttons and their descriptions in the side
    /// panel, and it is saved as a single digit.
    /// </summary>
    public CalnoRiaInstaller.Field.GridKind GridKind = CalnoRiaInstaller.Field.GridKind.Utm;
    public const double MinZoom = 5, MaxZoom = 18;

    // ---- data ---------------------------------------------------------------

    private bool panelOpen; // side panel is open
    /// <summary>
    /// Besides the readout, IsHovered compares against these, so hover effects reflect the position
    /// from the latest UpdatePointer.
    /// </summary>
    private float pointerX = -1, pointerY = -1; // last pointer location for the coordinate readout
    /// <summary>
    /// Written by DrawSidePanel each frame and zeroed when the panel is closed, so IsInsidePanel
    /// relies on the last drawn geometry.
    /// </summary>
    private float sidePanelLeft, sidePanelTop, sidePanelWidth, sidePanelHeight; // drawn panel rect, for hit testing

    public bool showExtras = true;
    public bool isExpanded;
    /// <summary>
    /// When true, HandleRelease skips marker hit testing and sends taps straight to mapTapped.
    /// </summary>
    public bool markerClicksDisabled;
    public bool showCoordinates = true;
    /// <summary>
    /// Drag bookkeeping. BeginPan snapshots pointer and centre, UpdatePointer sets dragMoved once
    /// the pointer passes the threshold, and HandleRelease uses dragMoved to tell a pan from a tap.
    /// </summary>
    private bool dragging, dragMoved;
    private float dragStartX, dragStartY;
    private double dragCenterX, dragCenterY;
    /// <summary>
    /// Label of the labelled line nearest the pointer, shown as a hover card by DrawOverlay;
    /// cleared while panning and when the pointer leaves.
    /// </summary>
    private string? hoverLabel;
    public List<MapMarker> Markers = new();
    public List<MapPolyline> Lines = new();
    /// <summary>
    /// When non-null, DrawOverlay shows its banner and buttons, and DrawGrid leaves out the MGRS
    /// zone badge that would share that space.
    /// </summary>
    public MapBanner? ActiveTrack;
    public readonly List<TrackLayer> Tracks = new();
    private Action<TrackLayer>? trackToggled;
    /// <summary>
    /// No-op by default; everything that changes the view calls it synchronously.
    /// </summary>
    public Action ViewChanged = static () => { };
    /// <summary>
    /// Wraps callbacks that come from background fetch tasks. The default runs the action at once
    /// on the fetching thread; a host can replace it to deliver the call elsewhere.
    /// </summary>
    public Action<Action> Invalidated = static a => a();
    private readonly string name;
    /// <summary>
    /// Viewport size in pixels, refreshed from the renderer at the top of every Draw; input
    /// handlers use the values from the last frame.
    /// </summary>
    private float width = 600, height = 400;
    /// <summary>
    /// Each cache is a dictionary, a FIFO queue of insertion order for eviction, and a pending set
    /// that stops a second fetch of a key already in flight. Dictionaries and pending sets are
    /// locked separately.
    /// </summary>
    private readonly Dictionary<string, int[]> terrainTiles = new();
    private readonly Queue<string> terrainOrder = new();
    private readonly HashSet<string> terrainPending = new();
    private readonly Dictionary<string, byte[]> rasterTiles = new();
    private readonly Queue<string> rasterOrder = new();
    private readonly HashSet<string> rasterPending = new();
    private readonly Dictionary<string, List<MapData.VectorShape>> vectorTiles = new();
    private readonly Queue<string> vectorOrder = new();
    private readonly HashSet<string> vectorPending = new();
    private const uint AmberColor = 0xFFFFB000, CyanColor = 0xFF00E5FF, ShadowColor = 0x99000000;
    private const float LabelFontSize = 9.5f, SmallFontSize = 8.5f, ButtonFontSize = 10, CreditFontSize = 7.6f;
    private readonly List<HitRegion> hitRegions = new();
    private const uint PanelColor = 0xEB0B1D13, PanelActiveColor = 0xF0142E1F, BorderColor = 0x40A2BDA8, TextColor = 0xFFE8F2EA, DimTextColor = 0xFFA2BDA8, MutedTextColor = 0xFF6D8C75;
    private const uint AccentColor = 0xFF22D3EE, AccentTextColor = 0xFF022A31, SectionColor = 0xFFE8D0A8, HoverColor = 0x14FFFFFF;

    // ---- lifecycle ----------------------------------------------------------

    public MapView(string name = "map")
    {
        this.name = name;
        // Saved state is six characters. The first is a base-layer character looked up in
        // Strings.MapProducts(). The next four are '1' or '0' flags for terrain, tile labels,
        // trails and overlays, and the last is a grid digit. Shorter or unrecognised strings leave
        // the field defaults.
        string? raw = StringResolver("map.v6.state");
        if (raw is { Length: >= 6 } && Strings.MapProducts().IndexOf(raw[0]) is var index and >= 0)
        {
            CurrentBaseLayer = (CalnoRiaInstaller.Field.BaseLayer)index;
            showTerrain = raw[1] == '1'; showTileLabels = raw[2] == '1'; showTrails = raw[3] == '1'; showOverlays = raw[4] == '1';
            // Digits outside 0..4 fall back to UTM instead of producing an undefined GridKind.
            GridKind = raw[5] >= '0' && raw[5] <= '4' ? (CalnoRiaInstaller.Field.GridKind)(raw[5] - '0') : CalnoRiaInstaller.Field.GridKind.Utm;
        }
    }

    /// <summary>
    /// Writes the exact layout the constructor parses; called after each panel toggle or selection.
    /// </summary>
    private void SaveState() => StoreSetter("map.v6.state", Strings.MapProducts()[(int)CurrentBaseLayer] + Flag(showTerrain) + Flag(showTileLabels) + Flag(showTrails) + Flag(showOverlays) + ((int)GridKind).ToString());
    private static string Flag(bool v) => v ? "1" : "0";

    /// <summary>
    /// Indexes MapData.Profiles with the enum value, so CurrentBaseLayer has to stay within that
    /// array.
    /// </summary>
    public MapData.BaseLayerProfile CurrentLayer() => MapData.Profiles[(int)CurrentBaseLayer];
    public uint CurrentLayerColor() => CurrentLayer().Accent;
    public bool IsGridEnabled() => GridKind != CalnoRiaInstaller.Field.GridKind.Off;
    /// <summary>
    /// Enabling keeps the current grid kind when one is set and picks UTM only when it was None;
    /// disabling always sets None.
    /// </summary>
    public void SetGridEnabled(bool v) => GridKind = v ? GridKind == CalnoRiaInstaller.Field.GridKind.Off ? CalnoRiaInstaller.Field.GridKind.Utm : GridKind : CalnoRiaInstaller.Field.GridKind.Off;
    public double Zoom() => zoomLevel;
    /// <summary>
    /// Delegate.Combine and Delegate.Remove accept null, so passing null leaves the invocation list
    /// unchanged.
    /// </summary>
    public void SubscribeTrackToggled(Action<TrackLayer>? v) => trackToggled = Delegate.Combine(trackToggled, v) as Action<TrackLayer>;
    public void UnsubscribeTrackToggled(Action<TrackLayer>? v) => trackToggled = Delegate.Remove(trackToggled, v) as Action<TrackLayer>;

    public TrackLayer AddTrack(string key, string title, uint color)
    {
        // Visibility comes from the per-key store and is true only when the saved value is exactly
        // "1", so a key never saved starts hidden. DrawSidePanel writes the same key when the row
        // is toggled. Duplicate keys are added as separate layers.
        TrackLayer track = new() { Key = key, Title = title, Color = color, Visible = StringResolver("layer." + key) == Flag(true) };
        Tracks.Add(track);
        return track;
    }

    // ---- events -------------------------------------------------------------
    private Action<GeoPoint>? mapTapped;
    /// <summary>
    /// Raised by HandleRelease with the tapped geographic point when no control, panel or marker
    /// took the tap.
    /// </summary>
    public void SubscribeMapTapped(Action<GeoPoint>? v) => mapTapped = Delegate.Combine(mapTapped, v) as Action<GeoPoint>;
    public void UnsubscribeMapTapped(Action<GeoPoint>? v) => mapTapped = Delegate.Remove(mapTapped, v) as Action<GeoPoint>;

    /// <summary>
    /// Raised for a tapped marker that has a Payload.
    /// </summary>
    public void SubscribeMarkerTapped(Action<MapMarker>? v) => markerTapped = Delegate.Combine(markerTapped, v) as Action<MapMarker>;
    public void UnsubscribeMarkerTapped(Action<MapMarker>? v) => markerTapped = Delegate.Remove(markerTapped, v) as Action<MapMarker>;

    public void SubscribeExpandedToggled(Action? v) => expandedToggled = Delegate.Combine(expandedToggled, v) as Action;
    public void UnsubscribeExpandedToggled(Action? v) => expandedToggled = Delegate.Remove(expandedToggled, v) as Action;

    /// <summary>
    /// Fires from ZoomAt and on every pan step in UpdatePointer.
    /// </summary>
    public void SubscribeZoomChanged(Action? v) => zoomChanged = Delegate.Combine(zoomChanged, v) as Action;
    public void UnsubscribeZoomChanged(Action? v) => zoomChanged = Delegate.Remove(zoomChanged, v) as Action;
    private Action<MapMarker>? markerTapped;
    private Action? expandedToggled, zoomChanged;

    // ---- viewport math ------------------------------------------------------

    private double ScaleFactor() => 256 * Math.Pow(2, zoomLevel) / 256.0;
    private static double LonToWorldX(double lon) => (lon + 180) / 360.0 * 256;
    private static double LatToWorldY(double lat)
    {
        // Web Mercator: y = (0.5 - atanh(sin lat) / (2π)) * 256, written here as log((1+s)/(1-s))
        // / (4π). Clamping s to ±0.9999 keeps the log finite near the poles, which caps latitude
        // at about ±89.2°. Example: latitude 0 gives 128, the middle of the square.
        double s = Math.Sin(lat * Math.PI / 180);
        s = Math.Max(-0.9999, Math.Min(0.9999, s));
        return (0.5 - Math.Log((1 + s) / (1 - s)) / (4 * Math.PI)) * 256;
    }
    /// <summary>
    /// The inverse mapping is delegated to MapData.FromWorld at zoom 0, matching the 256-unit world
    /// used here.
    /// </summary>
    private static GeoPoint FromWorld(double x, double y) => MapData.FromWorld(x, y, 0);

    /// <summary>
    /// Offsets the world point from the centre, scales by 2^zoom and re-centres on the viewport.
    /// Example: centre x 128, zoom 3, width 600 and longitude 45 give world x 160 and screen x
    /// (160-128)*8+300 = 556.
    /// </summary>
    public ScreenPoint ToScreen(GeoPoint v)
    {
        return new ScreenPoint(
            (float)((LonToWorldX(v.Lon) - centerX) * Math.Pow(2, zoomLevel) + width / 2),
            (float)((LatToWorldY(v.Lat) - centerY) * Math.Pow(2, zoomLevel) + height / 2));
    }

    /// <summary>
    /// Undoes ToScreen's offset and scale, then converts world units back through FromWorld.
    /// </summary>
    public GeoPoint ToGeo(float sx, float sy) => FromWorld(centerX + (sx - width / 2) / Math.Pow(2, zoomLevel), centerY + (sy - height / 2) / Math.Pow(2, zoomLevel));

    // ---- navigation ---------------------------------------------------------

    public GeoPoint Center() => FromWorld(centerX, centerY);

    /// <summary>
    /// Only the zoom is clamped to MinZoom..MaxZoom; the centre is taken as given.
    /// </summary>
    public void SetView(GeoPoint c, double zoom)
    {
        centerX = LonToWorldX(c.Lon); centerY = LatToWorldY(c.Lat); zoomLevel = Math.Max(MinZoom, Math.Min(MaxZoom, zoom));
        ViewChanged();
    }

    /// <summary>
    /// Keeps the current zoom.
    /// </summary>
    public void CenterOn(GeoPoint c)
    {
        centerX = LonToWorldX(c.Lon); centerY = LatToWorldY(c.Lat);
        ViewChanged();
    }

    /// <summary>
    /// Fits the points' world bounding box into the viewport minus reserved chrome. Empty input
    /// does nothing. A single point is centred at zoom 15, or maxZoom if that is lower, because a
    /// zero-size box has no finite fitting zoom.
    /// </summary>
    public void FitBounds(IEnumerable<GeoPoint> points, double pad = 0.12, double maxZoom = 16)
    {
        var tt = points.ToList();
        if (tt.Count == 0) return;
        if (tt.Count == 1) { SetView(tt[0], Math.Min(maxZoom, 15)); return; }
        double x0 = tt.Min(p => LonToWorldX(p.Lon)), x1 = tt.Max(p => LonToWorldX(p.Lon));
        double y0 = tt.Min(p => LatToWorldY(p.Lat)), y1 = tt.Max(p => LatToWorldY(p.Lat));
        const double chromeH = 58; // top bar height + breathing room
        const double chromeW = 14;
        const double controlBottom = 40; // coordinate readout + scale bar clearance
        const double minPanelWidth = 60;
        const double minPanelHeight = 60;
        // Reserves chromeH plus chromeW across and chromeH plus controlBottom down, never below 60
        // px. Example: a 600x400 view gives usableW 528 and usableH 302.
        double usableW = Math.Max(minPanelWidth, width - chromeH - chromeW);
        double usableH = Math.Max(minPanelHeight, height - chromeH - controlBottom);
        // Zoom at which the box spans the usable size less pad on each side, as log base 2 of
        // pixels per world unit. The 1e-9 floor avoids a division by zero when all points share a
        // longitude or latitude. The smaller of the two axis zooms wins, so both axes fit.
        double zx = Math.Log(usableW * (1 - 2 * pad) / Math.Max(1e-9, x1 - x0), 2);
        double zy = Math.Log(usableH * (1 - 2 * pad) / Math.Max(1e-9, y1 - y0), 2);
        zoomLevel = Math.Max(MinZoom, Math.Min(maxZoom, Math.Min(zx, zy)));
        double z = Math.Pow(2, zoomLevel);
        // Moves the middle of the box to the middle of the usable area, which starts chromeH from
        // the top-left instead of at the viewport centre. With the 600x400 example the shift is
        // 58+264-300 = 22 px right and 58+151-200 = 9 px down.
        centerX = (x0 + x1) / 2 - (chromeH + usableW / 2 - width / 2) / z;
        centerY = (y0 + y1) / 2 - (chromeH + usableH / 2 - height / 2) / z;
        ViewChanged();
    }

    // ---- tiles --------------------------------------------------------------

    private int[]? GetTerrainTile(int Z, int X, int Y)
    {
        // Returns a cached terrain tile, or null and starts at most one background fetch for the
        // key. Profile and showTerrain are captured before Task.Run so the fetch matches the key
        // built now, even if the layer changes meanwhile. A failed or null result is cached as
        // EmptyPixels, and only the 140 newest keys are kept, in FIFO order. The final
        // Invalidated(ViewChanged) gets the arrived tile drawn on the next pass.
        MapData.BaseLayerProfile profile = CurrentLayer();
        string key = TerrainKey(Z, X, Y);
        lock (terrainTiles) if (terrainTiles.TryGetValue(key, out int[]? codes)) return codes;
        lock (terrainPending) if (!terrainPending.Add(key)) return null;
        bool terrain = showTerrain;
        _ = Task.Run(async () =>
        {
            int[]? result = null;
            try { result = await MapData.FetchTerrainTileAsync(Z, X, Y, terrain, false, profile).ConfigureAwait(false); }
            catch { }
            lock (terrainTiles) { terrainTiles[key] = result ?? EmptyPixels; terrainOrder.Enqueue(key); while (terrainOrder.Count > 140) terrainTiles.Remove(terrainOrder.Dequeue()); }
            lock (terrainPending) terrainPending.Remove(key);
            Invalidated(ViewChanged);
        });
        return null;
    }

    /// <summary>
    /// Includes the layer id and the effective terrain flag, so each layer and flag combination has
    /// its own cache entries, and switching back reuses them while they survive eviction.
    /// </summary>
    private string TerrainKey(int Z, int X, int Y) =>
        $"{Strings.TerrainTilePrefix()}{CurrentLayer().Id}{(showTerrain && !CurrentLayer().IsRaster ? 1 : 0)}/{Z}/{X}/{Y}";

    /// <summary>
    /// Same fetch-once, cache-or-placeholder pattern as GetTerrainTile, with a 160-entry cap. The
    /// key does not depend on the base layer, so vector shapes are shared across layers.
    /// </summary>
    private List<MapData.VectorShape>? GetVectorTile(int Z, int X, int Y)
    {
        string key = $"{Strings.VectorTilePrefix()}{Z}/{X}/{Y}";
        lock (vectorTiles) if (vectorTiles.TryGetValue(key, out List<MapData.VectorShape>? tris)) return tris;
        lock (vectorPending) if (!vectorPending.Add(key)) return null;
        _ = Task.Run(async () =>
        {
            List<MapData.VectorShape>? result = null;
            try { result = await MapData.FetchVectorTileAsync(Z, X, Y).ConfigureAwait(false); }
            catch { }
            lock (vectorTiles) { vectorTiles[key] = result ?? EmptyShapes; vectorOrder.Enqueue(key); while (vectorOrder.Count > 160) vectorTiles.Remove(vectorOrder.Dequeue()); }
            lock (vectorPending) vectorPending.Remove(key);
            Invalidated(ViewChanged);
        });
        return null;
    }

    // ---- raster fetch -------------------------------------------------------

    private byte[]? GetRasterTile(int Z, int X, int Y)
    {
        // Raster tiles follow the same pattern, with a 160-entry cap and an empty byte array as
        // the failure placeholder.
        string key = $"{Strings.RasterTilePrefix()}{Z}/{X}/{Y}";
        lock (rasterTiles) if (rasterTiles.TryGetValue(key, out byte[]? b)) return b;
        lock (rasterPending) if (!rasterPending.Add(key)) return null;
        _ = Task.Run(async () =>
        {
            byte[]? result = null;
            try
            {
                // The primary URL orders the path as zoom/row/column, while the fallback built
                // from Strings uses zoom/column/row; TileFetcher receives both.
                var url = "https://server.arcgisonline.com/arcgis/rest/services/World_Topo_Map/" +
                          $"MapServer/tile/{Z}/{Y}/{X}";
                var alt = $"{Strings.RasterFallbackPrefix()}{Z}/{X}/{Y}{Strings.RasterFallbackSuffix()}";
                result = await TileFetcher.FetchAsync(url, alt, 30).ConfigureAwait(false);
            }
            catch { }
            lock (rasterTiles) { rasterTiles[key] = result ?? Array.Empty<byte>(); rasterOrder.Enqueue(key); while (rasterOrder.Count > 160) rasterTiles.Remove(rasterOrder.Dequeue()); }
            lock (rasterPending) rasterPending.Remove(key);
            Invalidated(ViewChanged);
        });
        return null;
    }

    // ---- layer draw ---------------------------------------------------------

    public void Draw(ITrackRenderer c)
    {
        // The viewport size is taken from the renderer at the start of each frame, and every
        // projection below, plus input until the next frame, uses it.
        width = c.ViewportWidth();
        height = c.ViewportHeight();
        MapData.BaseLayerProfile profile = CurrentLayer();
        c.FillBackground(profile.Background);
        const int tileSize = 256;
        // The source tile zoom rounds up once the view is within 0.3 of the next level, capped at
        // 19 for raster layers and 17 otherwise. Example: zoomLevel 12.8 gives Z 13 and scale
        // 2^-0.2 ≈ 0.87, so each 256 px tile is drawn about 223 px wide.
        int Z = Math.Max(0, Math.Min(profile.IsRaster ? 19 : 17, (int)Math.Floor(zoomLevel + 0.3)));
        double scale = Math.Pow(2, zoomLevel - Z);          // screen px per source px
        double drawn = 256 * scale;                    // on-screen tile edge
        // Top-left of the viewport in level-Z pixel coordinates: the world centre times 2^Z, minus
        // half the viewport converted from screen to source pixels.
        double originX = centerX * (1 << Z) - width / 2 / scale;
        double originY = centerY * (1 << Z) - height / 2 / scale;
        int n = 1 << Z;

        List<(List<MapData.VectorShape> tris, float ox, float oy, float scale)>? vec =
            showTileLabels ? new List<(List<MapData.VectorShape>, float, float, float)>() : null;

        // Visible tile index range. Rows are clamped to 0..n-1 because nothing lies above or below
        // the map, while columns are left unclamped and wrapped below.
        int x0 = (int)Math.Floor(originX / tileSize), x1 = (int)Math.Floor((originX + width / scale) / tileSize);
        int y0 = (int)Math.Floor(originY / tileSize), y1 = (int)Math.Floor((originY + height / scale) / tileSize);
        for (int ty = Math.Max(0, y0); ty <= Math.Min(n - 1, y1); ty++)
        for (int rx = x0; rx <= x1; rx++)
        {
            // The double modulo keeps negative columns positive: with n 8, rx -1 maps to X 7, so
            // the map repeats across the antimeridian.
            int X = ((rx % n) + n) % n;                // wrap horizontally
            float sx = (float)((rx * tileSize - originX) * scale);
            float sy = (float)((ty * tileSize - originY) * scale);

            if (profile.IsRaster)
            {
                byte[]? data = GetRasterTile(Z, X, ty);
                // The extra half pixel makes neighbouring tiles overlap, which hides seams.
                if (data is { Length: > 0 }) c.DrawImageTile($"{Strings.RasterTilePrefix()}{Z}/{X}/{ty}", data, sx, sy, (float)drawn + 0.5f);
            }
            if (showTerrain && !profile.IsRaster || showTileLabels)
            {
                // At raster zooms 18 and 19, one level-17 terrain or vector tile covers 2^up
                // display tiles. It is emitted once, at the display tile aligned to that block, or
                // at the first visible column or row when the aligned tile is off-screen. Example:
                // Z 19 gives up 2 and step 3, and column X 10 has X&3 = 2, so it draws only as the
                // first column, with its origin moved back two tiles. Below Z 18 step is 0 and
                // every tile draws.
                int sourceZ = Math.Min(17, Z);   // never synth vector detail too high
                int up = Z - sourceZ;
                int step = (1 << up) - 1;
                int sx_tile = X >> up, sy_tile = ty >> up;
                if ((X & step) == 0 || rx == x0)
                    if ((ty & step) == 0 || ty == Math.Max(0, y0))
                    {
                        float ox = (float)(((rx - (X & step)) * tileSize - originX) * scale);
                        float oy = (float)(((ty - (ty & step)) * tileSize - originY) * scale);
                        // Edge length in screen pixels of the whole source tile. Vector
                        // coordinates are in 0..256 tile units, hence the division by 256 for
                        // their scale.
                        float geomScale = (float)drawn * (1 << up);
                        if (showTerrain && !profile.IsRaster)
                        {
                            int[]? thumb = GetTerrainTile(sourceZ, sx_tile, sy_tile);
                            if (thumb is { Length: > 0 }) c.DrawPixelTile(TerrainKey(sourceZ, sx_tile, sy_tile), thumb, ox, oy, geomScale + 0.5f);
                        }
                        if (vec is not null)
                        {
                            var tris = GetVectorTile(sourceZ, sx_tile, sy_tile);
                            // Vector tiles are only collected here and drawn after the loop, so
                            // all their fills and lines lie over every base tile.
                            if (tris is { Count: > 0 }) vec.Add((tris, ox, oy, geomScale / 256f));
                        }
                    }
            }
        }
        if (vec is not null) DrawVectorTiles(c, vec, profile);

        // Grid and ways draw over the base tiles but under tracks and markers.
        if (IsGridEnabled()) DrawGrid(c);
        if (showTrails || showOverlays) DrawWays(c);

        // persisted layers first
        foreach (var layer in Tracks)
            if (layer.Visible)
                foreach (var line in layer.Lines) DrawLine(c, line);
        // All track lines go down before any track pins, so a later layer's lines never cover an
        // earlier layer's pins.
        foreach (var layer in Tracks)
            if (layer.Visible)
                foreach (var pin in layer.Pins) DrawMarker(c, pin);
        // local annotations and field markers draw above layers
        foreach (var line in Lines) DrawLine(c, line);
        foreach (var p in Markers) DrawMarker(c, p);
        // Controls come last so they stay on top; this call also rebuilds the hit regions that
        // input uses.
        DrawOverlay(c);
    }

    /// <summary>
    /// Draws the collected tiles in two passes, fills before lines, so strokes from one tile are
    /// never hidden by fills from a neighbour. Each shape is projected to screen and skipped when
    /// its bounding box lies more than 2 px outside the viewport.
    /// </summary>
    private void DrawVectorTiles(ITrackRenderer c, List<(List<MapData.VectorShape> tris, float ox, float oy, float scale)> tiles, MapData.BaseLayerProfile profile)
    {
        float viewW = width, viewH = height;
        for (int pass = 0; pass < 2; pass++)            // fills first, then lines
        {
            bool strokes = pass == 1;
            foreach (var tile in tiles)
            foreach (var tri in tile.tris)
            {
                if (tri.IsLine != strokes) continue;
                var pts = new List<ScreenPoint>(tri.Points.Length);
                float lox = float.MaxValue, loy = float.MaxValue, hix = float.MinValue, hiy = float.MinValue;
                foreach (var p in tri.Points)
                {
                    float px = tile.ox + p.X * tile.scale, py = tile.oy + p.Y * tile.scale;
                    pts.Add(new ScreenPoint(px, py));
                    if (px < lox) lox = px; if (px > hix) hix = px;
                    if (py < loy) loy = py; if (py > hiy) hiy = py;
                }
                if (hix < -2 || hiy < -2 || lox > viewW + 2 || loy > viewH + 2) continue;
                c.DrawTrail(pts, strokes ? profile.LineColor : profile.FillColor, strokes ? 1.4f : 0.7f, null);
            }
        }
    }

    /// <summary>
    /// Linear interpolation between two zoom stops, held flat outside them. Example: Ramp(14, 10,
    /// 0.6, 17, 3.0) = 0.6 + 2.4*4/7 ≈ 1.97.
    /// </summary>
    private static float Ramp(double zoom, double lo, double vlo, double hi, double vhi)
    {
        if (zoom <= lo) return (float)vlo;
        if (zoom >= hi) return (float)vhi;
        return (float)(vlo + (vhi - vlo) * (zoom - lo) / (hi - lo));
    }

    private void DrawWays(ITrackRenderer c)
    {
        // Ways are drawn only from zoom 11 upward.
        if (zoomLevel < 11) return;
        // The query box covers the viewport plus 20 px on every side. tl holds the south-west
        // corner (minimum latitude and longitude) and br the north-east corner.
        GeoPoint tl = ToGeo(-20f, height + 20), br = ToGeo(width + 20f, -20f);
        var ways = WayIndex.Query(tl.Lat, tl.Lon, br.Lat, br.Lon, RequestRedraw);
        MapData.BaseLayerProfile profile = CurrentLayer();

        // Widths grow with zoom; for example wMinor at zoom 15 is 0.4 + 1.2*3/5 = 1.12 px.
        float wMotorway = Ramp(zoomLevel, 10, 0.6, 17, 3.0);
        float wMajor    = Ramp(zoomLevel, 10, 0.5, 17, 2.4);
        float wMinor    = Ramp(zoomLevel, 12, 0.4, 17, 1.6);

        uint casingMajor = MapData.WithAlpha(profile.MajorWayColor, Ramp(zoomLevel, 12, 0.45, 15, 1));
        uint casingMinor = MapData.WithAlpha(profile.MinorWayColor, Ramp(zoomLevel, 11, 0.7, 14, 1));
        float[] dash = { 5.2f, 3.25f };
        float[] trail = { 0.96f, 3.52f };
        var pts = new List<ScreenPoint>(256);
        // Kinds are drawn in the order 4, 3, 0, 1, 2, so kind 2 lands on top of everything else;
        // each pass scans the whole way list.
        foreach (int pass in new[] { 4, 3, 0, 1, 2 })
        foreach (MapWay way in ways)
        {
            if (way.Kind != pass) continue;
            // Overlay ways follow showOverlays, all others follow showTrails.
            if (way.IsOverlay() ? !showOverlays : !showTrails) continue;
            if (pass == 0 && zoomLevel < 12.5) continue;
            if (pass == 4 && zoomLevel < 12) continue;

            pts.Clear();
            var last = new ScreenPoint(-1e6f, -1e6f);
            // Drops vertices within 1.5 px (Manhattan) of the last kept one but always keeps the
            // final vertex. The first vertex is always kept because last starts far off-screen.
            for (int i = 0; i < way.Lons.Length; i++)
            {
                ScreenPoint v = ToScreen(new GeoPoint(way.Lats[i], way.Lons[i]));
                if (i == way.Lons.Length - 1 || Math.Abs(v.X - last.X) + Math.Abs(v.Y - last.Y) > 1.5f)
                {
                    pts.Add(v);
                    last = v;
                }
            }

            // A way that collapses to a single screen point is skipped.
            if (pts.Count < 2) continue;
            switch (pass)
            {
                case 2:
                    c.DrawTrail(pts, profile.WayColor, wMotorway, null);
                    continue;
                case 1:
                    c.DrawTrail(pts, casingMinor, wMajor, null);
                    continue;
                case 0:
                    c.DrawTrail(pts, casingMajor, wMinor, null);
                    continue;
                case 3:
                    c.DrawTrail(pts, profile.PathColor, 1.3f, dash);
                    continue;
            }

            // Kind 4 ends up here as a dotted line in TrackColor.
            c.DrawTrail(pts, profile.TrackColor, 1.6f, trail);
        }
    }

    private void DrawGrid(ITrackRenderer c)
    {
        // Grids are hidden below zoom 11.
        if (zoomLevel < 11) return;
        GeoPoint center = Center();
        switch (GridKind)
        {
            case CalnoRiaInstaller.Field.GridKind.Utm:
            case CalnoRiaInstaller.Field.GridKind.Mgrs:
            {
                // Every UTM line uses the zone of the view centre, so lines near a zone edge are
                // still drawn in that zone's coordinates. Labels show the kilometre count modulo
                // 100; for example, easting 435000 becomes "35".
                int zone = GridMath.ZoneOf(center.Lat, center.Lon);
                DrawGridLines(c, p => { GridMath.ToUtm(p.Lat, p.Lon, zone, out double e, out double n); return new[] { e, n }; },
                   (e, n) => GridMath.FromUtm(e, n, zone, false), zoomLevel >= 13 ? 1000 : 10000,
                   static m => ((int)Math.Floor(m / 1000) % 100).ToString("00"), 1);
                // The zone badge shares the top strip with the recording banner, so it is shown
                // only when there is no active track. It keeps the formatted MGRS text up to its
                // second-to-last space.
                if (GridKind == CalnoRiaInstaller.Field.GridKind.Mgrs && ActiveTrack is null)
                {
                    string gzd = GridMath.FormatMgrs(center, 2);
                    string lead = gzd.Substring(0, gzd.LastIndexOf(' ', gzd.LastIndexOf(' ') - 1));
                    string leadText = "ZONE " + lead;
                    ScreenPoint size = c.MeasureText(leadText, SmallFontSize, true, false);
                    c.DrawQuad((width - size.X) / 2 - 8, 22, size.X + 16, size.Y + 8, 0xC8050A06, 0, 0f, 6);
                    c.DrawText(leadText, (width - size.X) / 2, 26, SmallFontSize, CurrentLayer().LabelColor, true, false);
                }
                break;
            }
            case CalnoRiaInstaller.Field.GridKind.Rso:
            {
                // The RSO grid is skipped when the centre has no RSO conversion. The flag returned
                // for the centre is passed back to FromRso for every line point, and six segments
                // per line let the lines follow the projection's curve.
                if (GridMath.ToRso(center, out bool flag) is null) return;
                DrawGridLines(c, static p => GridMath.ToRso(p, out _), (e, n) => GridMath.FromRso(e, n, flag, center), zoomLevel >= 13 ? 1000 : 10000,
                   static m => ((int)Math.Floor(m / 1000)).ToString(), 6);
                break;
            }
            case CalnoRiaInstaller.Field.GridKind.LatLon:
            {
                // Step ladder: 30 seconds from zoom 15, 1 minute from 13, 5 minutes from 12,
                // otherwise a quarter degree. Values are longitude/latitude pairs, so the
                // first-axis lines are meridians.
                double step = zoomLevel >= 15 ? 0.5 / 60 : zoomLevel >= 13 ? 1.0 / 60 : zoomLevel >= 12 ? 5.0 / 60 : 0.25;
                DrawGridLines(c, static p => new[] { p.Lon, p.Lat }, static (lon, lat) => new GeoPoint(lat, lon), step, FormatDms, 1);
                break;
            }
        }
    }

    /// <summary>
    /// Cursor readout text for the selected grid kind. RSO falls back to 10-digit MGRS when the
    /// point has no RSO value, and every kind without its own case also uses MGRS.
    /// </summary>
    private string FormatCoordinate(GeoPoint c)
    {
        return GridKind switch
        {
            CalnoRiaInstaller.Field.GridKind.Utm => GridMath.FormatUtm(c),
            CalnoRiaInstaller.Field.GridKind.Rso => GridMath.FormatRso(c) ?? GridMath.FormatMgrs(c, 10),
            CalnoRiaInstaller.Field.GridKind.LatLon => $"{c.Lat:0.####}°, {c.Lon:0.####}",
            _ => GridMath.FormatMgrs(c, 10),
        };
    }

    /// <summary>
    /// Formats the magnitude as degrees and minutes, adding seconds only when they are not zero.
    /// Small epsilons stop values that sit on a whole degree or minute, such as 1/60, from flooring
    /// one unit low through floating-point error. Rounding up to 60 seconds or 60 minutes carries
    /// upward. Example: 3.5083 gives 3° 30.498′, seconds round(29.88) = 30, so 3°30′30″.
    /// </summary>
    private static string FormatDms(double dd)
    {
        double abs = Math.Abs(dd);
        int deg = (int)Math.Floor(abs + 1e-9);
        double mins = (abs - deg) * 60;
        int minutes = (int)Math.Floor(mins + 1e-6);
        int seconds = (int)Math.Round((mins - minutes) * 60);
        if (seconds == 60) { seconds = 0; minutes++; }
        if (minutes == 60) { minutes = 0; deg++; }
        return seconds == 0
            ? $"{deg}°{minutes:00}′"
            : $"{deg}°{minutes:00}′{seconds:00}″";
    }

    /// <summary>
    /// Draws grid lines for any coordinate system from a forward projection (value, which returns
    /// two coordinates or null) and its inverse (unproject). The range is found by sampling five
    /// points along each screen edge. Each line is built from radioStep+1 samples across the other
    /// axis, padded 8% beyond the visible range so its ends run off screen.
    /// </summary>
    private void DrawGridLines(ITrackRenderer c, Func<GeoPoint, double[]?> value, Func<double, double, GeoPoint?> unproject, double step,
                   Func<double, string> label, int radioStep)
    {
        double vlo = double.MaxValue, vhi = double.MinValue, plo = double.MaxValue, phi = double.MinValue;
        for (int i = 0; i <= 4; i++)
            foreach (GeoPoint s in new[] { ToGeo(width * i / 4f, 0), ToGeo(width * i / 4f, height), ToGeo(0, height * i / 4f), ToGeo(width, height * i / 4f) })
                if (value(s) is { } v) { vlo = Math.Min(vlo, v[0]); vhi = Math.Max(vhi, v[0]); plo = Math.Min(plo, v[1]); phi = Math.Max(phi, v[1]); }
        // Nothing is drawn when no sample converted (vlo still above vhi) or when either axis
        // would need more than 60 lines.
        if (vlo > vhi || (vhi - vlo) / step > 60 || (phi - plo) / step > 60) return;   // suppress saturation artifacts at low zoom

        uint lineCol = MapData.WithAlpha(CurrentLayer().GridColor, CurrentLayer().IsRaster ? 0.55 : 0.75);
        uint labelCol = CurrentLayer().LabelColor;
        bool labelsAtIntersections = zoomLevel >= 13 || GridKind == CalnoRiaInstaller.Field.GridKind.LatLon;
        var pts = new List<ScreenPoint>(radioStep + 1);
        for (int axis = 0; axis < 2; axis++)          // 0 = vertical lines, 1 = horizontal lines
        {
            double lo = axis == 0 ? vlo : plo, hi = axis == 0 ? vhi : phi;
            double opLo = axis == 0 ? plo : vlo, opHi = axis == 0 ? phi : vhi;
            double opPad = (opHi - opLo) * 0.08;
            opLo -= opPad; opHi += opPad;
            // Starts at the first multiple of step at or above lo; the epsilon keeps a value
            // already on the grid from being pushed one step up.
            for (double f = Math.Ceiling(lo / step - 1e-9) * step; f <= hi; f += step)
            {
                pts.Clear();
                for (int i = 0; i <= radioStep; i++)
                {
                    double op = opLo + (opHi - opLo) * i / radioStep;
                    // Points that fail to unproject are dropped, and a line needs two surviving
                    // points to draw.
                    if (unproject(axis == 0 ? f : op, axis == 0 ? op : f) is not { } w) continue;
                    pts.Add(ToScreen(w));
                }
                if (pts.Count < 2) continue;
                c.DrawTrail(pts, lineCol, 1f, null);
                // Below zoom 13 only the lat/lon grid is labelled.
                if (!labelsAtIntersections) continue;
                for (int i = 1; i < pts.Count; i++)
                {
                    var p = pts[i - 1]; var q = pts[i];
                    // Looks for the first segment that crosses the top edge (y 0) for first-axis
                    // lines, or the left edge (x 0) for second-axis lines, and places the label at
                    // that crossing. Labels too close to the corners, where the controls and
                    // readouts sit, are dropped, and only the first crossing is ever considered.
                    bool cross = axis == 0 ? (p.Y - 0f) * (q.Y - 0f) <= 0 && p.Y != q.Y : (p.X - 0f) * (q.X - 0f) <= 0 && p.X != q.X;
                    if (!cross) continue;
                    float u = axis == 0 ? (0f - p.Y) / (q.Y - p.Y) : (0f - p.X) / (q.X - p.X);
                    float wx = p.X + (q.X - p.X) * u, wy = p.Y + (q.Y - p.Y) * u;
                    if (axis == 0) { if (wx <= 60 || wx >= width - 40) break; c.DrawText(label(f), wx + 3, 4, SmallFontSize, labelCol, true, false); }
                    else { if (wy <= 60 || wy >= height - 70) break; c.DrawText(label(f), 4, wy - 15, SmallFontSize, labelCol, true, false); }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Projects a polyline and thins it, keeping the first and last points and any point more than
    /// 1 px (Manhattan) from the previous kept one.
    /// </summary>
    private List<ScreenPoint> Project(List<GeoPoint> pts)
    {
        var outp = new List<ScreenPoint>(pts.Count);
        ScreenPoint prev = new ScreenPoint(-1e6f, -1e6f);
        for (int i = 0; i < pts.Count; i++)
        {
            ScreenPoint v = ToScreen(pts[i]);
            if (i == 0 || i == pts.Count - 1 || Math.Abs(v.X - prev.X) + Math.Abs(v.Y - prev.Y) > 1f)
            {
                outp.Add(v);
                prev = v;
            }
        }
        return outp;
    }

    private void DrawLine(ITrackRenderer c, MapPolyline line)
    {
        // Null points or fewer than two points draw nothing.
        if (line.Points == null || line.Points.Count < 2) return;
        var pts = Project(line.Points);
        // The shadow goes first and is 3 px wider, so the line sits on it.
        if (line.Shadow) c.DrawTrail(pts, 0x80000000, line.Width + 3, null);                // drop shadow
        c.DrawTrail(pts, line.Color, line.Width, line.Dash);
    }

    /// <summary>
    /// Millisecond clock for the beacon halo and the recording banner pulse.
    /// </summary>
    private long Now() => Environment.TickCount64;

    /// <summary>
    /// True when a beacon or SOS beacon marker exists or a track is recording.
    /// </summary>
    public bool NeedsAnimation() => Markers.Any(static p => p.Kind is CalnoRiaInstaller.Field.MarkerKind.Beacon or CalnoRiaInstaller.Field.MarkerKind.BeaconSos) || ActiveTrack is { IsPulsing: true };

    private void DrawMarker(ITrackRenderer c, MapMarker p)
    {
        // Markers more than 80 px beyond the left or right edge, or 40 px beyond the top or
        // bottom, are skipped; the wider side margin leaves room for labels drawn to the right.
        ScreenPoint s = ToScreen(p.Position);
        if (s.X < -80 || s.Y < -40 || s.X > width + 80 || s.Y > height + 40) return;

        switch (p.Kind)
        {
            case CalnoRiaInstaller.Field.MarkerKind.Pin:
            case CalnoRiaInstaller.Field.MarkerKind.Dot:
                float r = p.Kind == CalnoRiaInstaller.Field.MarkerKind.Dot ? 5 : 8;
                // Colour precedence: alert red first, then the marker's own colour when it is
                // non-zero, then amber.
                uint fill = p.IsAlert ? 0xFFFF4D3D : p.Color != 0 ? p.Color : AmberColor;
                var d = new[] { new ScreenPoint(s.X, s.Y - r), new ScreenPoint(s.X + r, s.Y), new ScreenPoint(s.X, s.Y + r), new ScreenPoint(s.X - r, s.Y) };
                if (p.Kind == CalnoRiaInstaller.Field.MarkerKind.Pin) c.DrawCircle(s.X, s.Y, r + 3, 0x55FFB000, 0, 0f);
                c.DrawPolygon(d, fill, 0xFF000000, 2);
                if (!string.IsNullOrEmpty(p.Label)) DrawLabel(c, p.Label, s.X + r + 8, s.Y, p.IsAlert ? 0xFFFF6B60 : p.Color != 0 ? p.Color : AmberColor);
                break;
            case CalnoRiaInstaller.Field.MarkerKind.Start:
            case CalnoRiaInstaller.Field.MarkerKind.End:
                // Start and end markers use their label when set, otherwise a fixed tag.
                string tag = p.Label ?? (p.Kind == CalnoRiaInstaller.Field.MarkerKind.Start ? "START" : "END");
                ScreenPoint textSize = c.MeasureText(tag, SmallFontSize, true, false);
                uint bg = p.Kind == CalnoRiaInstaller.Field.MarkerKind.Start ? 0xFF39D26A : 0xFFFF3B30;
                uint fg = p.Kind == CalnoRiaInstaller.Field.MarkerKind.Start ? 0xFF03140A : 0xFFFFFFFF;
                c.DrawCircle(s.X, s.Y, 4.5f, bg, 0xFF000000, 1.5f);
                c.DrawQuad(s.X + 8, s.Y - textSize.Y / 2 - 4, textSize.X + 14, textSize.Y + 8, bg, 0xFF000000, 1f, 6);
                c.DrawText(tag, s.X + 15, s.Y - textSize.Y / 2, SmallFontSize, fg, true, false);
                break;
            case CalnoRiaInstaller.Field.MarkerKind.Me:
                c.DrawCircle(s.X, s.Y, 11, 0x5522D3EE, 0, 0f);
                c.DrawCircle(s.X, s.Y, 7, AccentColor, 0xFF000000, 3f);
                if (!string.IsNullOrEmpty(p.Label)) DrawLabel(c, p.Label, s.X + 14, s.Y, AccentColor);
                break;
            case CalnoRiaInstaller.Field.MarkerKind.DrawPt:                                     // vertex being placed
                c.DrawCircle(s.X, s.Y, 4, 0xFFD88CFF, 0xFF000000, 1.5f);
                break;
            default:                                                          // beacon
                bool sos = p.Kind == CalnoRiaInstaller.Field.MarkerKind.BeaconSos;
                uint tint = sos ? 0xFFFF2A1F : AmberColor;
                // The phase runs from 0 to 1 over 0.9 s for SOS and 2 s otherwise. The halo grows
                // from 12 to 31.2 px while fading from alpha 230 to 0; at phase 0.5 it is 21.6 px
                // at alpha 115.
                double phase = Now() % (sos ? 900 : 2000) / (sos ? 900.0 : 2000.0);
                float halo = (float)(12 * (1 + 1.6 * phase));
                uint haloAlpha = (uint)(230 * (1 - phase));
                // The computed alpha replaces the top byte of the tint's RGB.
                c.DrawCircle(s.X, s.Y, halo, 0, (haloAlpha << 24) | (tint & 0x00FFFFFF), 2f);
                c.DrawTrail(new[] { new ScreenPoint(s.X - 28, s.Y), new ScreenPoint(s.X + 28, s.Y) }, tint, 2f, null);
                c.DrawTrail(new[] { new ScreenPoint(s.X, s.Y - 28), new ScreenPoint(s.X, s.Y + 28) }, tint, 2f, null);
                c.DrawCircle(s.X, s.Y, 12, 0, tint, 2f);
                c.DrawCircle(s.X, s.Y, 5, sos ? tint : 0xFF050A06, tint, 2f);
                if (!string.IsNullOrEmpty(p.Label)) DrawLabel(c, p.Label, s.X + 32, s.Y, tint);
                break;
        }
    }

    /// <summary>
    /// Label pill centred vertically on y, with its text starting at x.
    /// </summary>
    private void DrawLabel(ITrackRenderer c, string text, float x, float y, uint color)
    {
        ScreenPoint labelSize = c.MeasureText(text, LabelFontSize, true, false);
        c.DrawQuad(x - 6, y - labelSize.Y / 2 - 4, labelSize.X + 12, labelSize.Y + 8, 0xE6050A06, 0x50A2BDA8, 1f, 7);
        c.DrawText(text, x, y - labelSize.Y / 2, LabelFontSize, color, true, false);
    }

    // ---- controls -----------------------------------------------------------

    private bool IsHovered(float x, float y, float w, float h) => pointerX >= x && pointerY >= y && pointerX <= x + w && pointerY <= y + h;

    /// <summary>
    /// Draws a pill button and registers its rectangle, so a button is tappable only after it has
    /// been drawn in the current frame.
    /// </summary>
    private void DrawButton(ITrackRenderer c, float x, float y, float w, float h, string label, Action click, bool accent = false, float fontSize = 10)
    {
        bool hover = IsHovered(x, y, w, h);
        c.DrawQuad(x, y, w, h, accent ? AccentColor : hover ? PanelActiveColor : PanelColor, accent ? AccentColor : BorderColor, 1f, 8f);
        ScreenPoint labelSize = c.MeasureText(label, fontSize, true, false);
        c.DrawText(label, x + (w - labelSize.X) / 2, y + (h - labelSize.Y) / 2, fontSize, accent ? AccentTextColor : TextColor, true, false);
        hitRegions.Add(new HitRegion { Left = x, Top = y, Width = w, Height = h, OnTap = click });
    }

    // ---- zoom controls ------------------------------------------------------

    private void DrawZoomControls(ITrackRenderer c)
    {
        // Fixed top-left controls: a 36x72 box split into plus (y 12..48) and minus (y 48..84)
        // halves with matching hit regions, then optionally the expand toggle from y 92.
        const float w = 36, h = 72;
        c.DrawQuad(12, 12, w, h, PanelColor, BorderColor, 1f, 10f);
        if (IsHovered(12, 12, w, w)) c.DrawQuad(15, 15, w - 6, w - 5, HoverColor, 0, 0f, 7);     // hover wash
        if (IsHovered(12, 48, w, w)) c.DrawQuad(15, 50, w - 6, w - 5, HoverColor, 0, 0f, 7);

        c.DrawTrail(new[] { new ScreenPoint(20, 48), new ScreenPoint(40, 48) }, BorderColor, 1f, null);                      // fold line

        float cx = 30, cy = 30, s = 6.5f;
        c.DrawTrail(new[] { new ScreenPoint(cx - s, cy), new ScreenPoint(cx + s, cy) }, TextColor, 2f, null);
        c.DrawTrail(new[] { new ScreenPoint(cx, cy - s), new ScreenPoint(cx, cy + s) }, TextColor, 2f, null);
        c.DrawTrail(new[] { new ScreenPoint(cx - s, cy + 36), new ScreenPoint(cx + s, cy + 36) }, TextColor, 2f, null);

        hitRegions.Add(new HitRegion { Left = 12, Top = 12, Width = w, Height = w, OnTap = ZoomIn });
        hitRegions.Add(new HitRegion { Left = 12, Top = 48, Width = w, Height = w, OnTap = ZoomOut });

        // The expand toggle shows only when showExtras is on. Its corner brackets point outward
        // when collapsed and inward when expanded.
        if (!showExtras) return;
        float ny = 92;
        c.DrawQuad(12, ny, w, w, isExpanded ? PanelActiveColor : PanelColor,
            isExpanded ? AccentColor : BorderColor, 1f, 10f);
        if (IsHovered(12, ny, w, w)) c.DrawQuad(15, ny + 3, w - 6, w - 6, HoverColor, 0, 0f, 7);
        float left = 22, top = ny + 10, right = 36 + 2, bottom = ny + w - 10, m = 5;
        uint ic = isExpanded ? AccentColor : TextColor;
        if (!isExpanded)
        {
            c.DrawTrail(new[] { new ScreenPoint(left, top + m), new ScreenPoint(left, top), new ScreenPoint(left + m, top) }, ic, 2f, null);
            c.DrawTrail(new[] { new ScreenPoint(right - m, top), new ScreenPoint(right, top), new ScreenPoint(right, top + m) }, ic, 2f, null);
            c.DrawTrail(new[] { new ScreenPoint(left, bottom - m), new ScreenPoint(left, bottom), new ScreenPoint(left + m, bottom) }, ic, 2f, null);
            c.DrawTrail(new[] { new ScreenPoint(right - m, bottom), new ScreenPoint(right, bottom), new ScreenPoint(right, bottom - m) }, ic, 2f, null);
        }
        else
        {
            c.DrawTrail(new[] { new ScreenPoint(left, top + m), new ScreenPoint(left + m, top + m), new ScreenPoint(left + m, top) }, ic, 2f, null);
            c.DrawTrail(new[] { new ScreenPoint(right - m, top), new ScreenPoint(right - m, top + m), new ScreenPoint(right, top + m) }, ic, 2f, null);
            c.DrawTrail(new[] { new ScreenPoint(left, bottom - m), new ScreenPoint(left + m, bottom - m), new ScreenPoint(left + m, bottom) }, ic, 2f, null);
            c.DrawTrail(new[] { new ScreenPoint(right - m, bottom), new ScreenPoint(right - m, bottom - m), new ScreenPoint(right, bottom - m) }, ic, 2f, null);
        }
        hitRegions.Add(new HitRegion { Left = 12, Top = ny, Width = w, Height = w, OnTap = ToggleExpanded });
    }

    private static void DrawLayersIcon(ITrackRenderer c, float left, float top, uint ring)
    {
        c.DrawPolygon(new[] { new ScreenPoint(left + 9, top + 1.5f), new ScreenPoint(left + 17, top + 6), new ScreenPoint(left + 9, top + 10.5f), new ScreenPoint(left + 1, top + 6) }, 0, ring, 1.6f);
        c.DrawTrail(new[] { new ScreenPoint(left + 1, top + 9.8f), new ScreenPoint(left + 9, top + 14.3f), new ScreenPoint(left + 17, top + 9.8f) }, ring, 1.6f, null);
        c.DrawTrail(new[] { new ScreenPoint(left + 1, top + 13.5f), new ScreenPoint(left + 9, top + 18), new ScreenPoint(left + 17, top + 13.5f) }, ring, 1.6f, null);
    }

    /// <summary>
    /// solid marks a row whose option is dimmed for the current layer and gives it the muted
    /// border.
    /// </summary>
    private void DrawCheckbox(ITrackRenderer c, float x, float y, bool on, bool solid)                 // layer checkbox
    {
        c.DrawQuad(x, y, 16, 16, on ? AccentColor : 0, on ? AccentColor : solid ? MutedTextColor : DimTextColor, 1.3f, 4f);
        if (on) c.DrawTrail(new[] { new ScreenPoint(x + 4, y + 8.5f), new ScreenPoint(x + 7, y + 11.5f), new ScreenPoint(x + 12.5f, y + 5) }, AccentTextColor, 1.8f, null);
    }

    /// <summary>
    /// Draws the header pill that opens the panel and, when open, the panel itself at the top
    /// right. rowY, left and innerW are shared with the local DrawSideRow, which writes a section
    /// title and an optional right-aligned detail, then moves rowY down 24.
    /// </summary>
    private void DrawSidePanel(ITrackRenderer c)
    {
        float left = 0, rowY = 0, innerW = 0;
        void DrawSideRow(string title, string? detail)
        {
            c.DrawText(title, left, rowY + 2, CreditFontSize, SectionColor, true, false);
            if (detail != null)
            {
                ScreenPoint detailSize = c.MeasureText(detail, SmallFontSize, false, false);
                c.DrawText(detail, left + innerW - detailSize.X, rowY, SmallFontSize, DimTextColor, false, false);
            }
            rowY += 24;
        }

        float titleH = 36, titleW = 41;
        ScreenPoint brandSize = c.MeasureText(Strings.MapBrand(), 10, true, false);
        ScreenPoint modeSize = c.MeasureText(CurrentLayer().Name, SmallFontSize, true, false);
        // Header width is the icon column plus both text widths and their padding, anchored 12 px
        // from the right edge.
        float brandSectionW = titleW + brandSize.X + 10 + modeSize.X + 12 + 12;
        float px = width - 12 - brandSectionW, py = 12;
        c.DrawQuad(px, py, brandSectionW, titleH, panelOpen || IsHovered(px, py, brandSectionW, titleH) ? PanelActiveColor : PanelColor, panelOpen ? AccentColor : BorderColor, 1f, 10f);
        DrawLayersIcon(c, px + 14, py + 8.5f, panelOpen ? AccentColor : TextColor);
        c.DrawText(Strings.MapBrand(), px + titleW, py + (titleH - brandSize.Y) / 2, 10, TextColor, true, false);
        float modePillX = px + titleW + brandSize.X + 10;
        c.DrawQuad(modePillX, py + 8, modeSize.X + 12, titleH - 16, 0x1CFFFFFF, 0, 0f, 5f);
        c.DrawText(CurrentLayer().Name, modePillX + 6, py + (titleH - modeSize.Y) / 2, SmallFontSize, DimTextColor, true, false);
        hitRegions.Add(new HitRegion { Left = px, Top = py, Width = brandSectionW, Height = titleH, OnTap = () => { panelOpen = !panelOpen; ViewChanged(); } });
        // The panel rectangle is zeroed before the early return, so a closed panel never swallows
        // taps in IsInsidePanel.
        sidePanelWidth = sidePanelHeight = 0;
        if (!panelOpen) return;

        // Each entry is label, current value, dimmed flag and toggle. The dimmed flag is true for
        // the satellite row on raster layers, and that row is still tappable.
        var layers = new List<(string, bool, bool, Action)>
        {
            ("Roads & towns", showTileLabels, false, () => showTileLabels = !showTileLabels),
            ("Contours", showTrails, false, () => showTrails = !showTrails),
            ("Cities", showOverlays, false, () => showOverlays = !showOverlays),
            ("Satellite", showTerrain, CurrentLayer().IsRaster, () => showTerrain = !showTerrain),
        };
        int rows = (layers.Count + 1) / 2;                                        // two compact columns
        float W = Math.Min(300, width - 24), x = width - 12 - W, y0 = py + titleH + 8;
        // Height is estimated from the rows below, then capped to the space under the header with
        // a 120 px minimum; track rows that no longer fit are left out further down.
        float H = 112 + rows * 30 + 12 + 24 + 32 + (Tracks.Count > 0 ? 36 + Tracks.Count * 30 : 0) + 16 - 6;
        H = Math.Min(H, Math.Max(120, height - y0 - 12));
        sidePanelLeft = x; sidePanelTop = y0; sidePanelWidth = W; sidePanelHeight = H;
        c.DrawQuad(x, y0, W, H, 0xF5091811, BorderColor, 1f, 12f);

        rowY = y0 + 16;
        left = x + 16;
        innerW = W - 32;
        DrawSideRow("MAP MODE", CurrentLayer().Description);
        // Five cells with 6 px gaps fill innerW exactly: 5*cellW + 24 = innerW.
        float cellW = (innerW - 24) / 5;
        for (int n = 0; n < MapData.Profiles.Length; n++)
        {
            MapData.BaseLayerProfile profile = MapData.Profiles[n];
            bool selected = (int)CurrentBaseLayer == n;
            float cx = left + n * (cellW + 6);
            c.DrawQuad(cx, rowY, cellW, 32, selected ? AccentColor : IsHovered(cx, rowY, cellW, 32) ? 0x26FFFFFFu : 0x10FFFFFFu, selected ? AccentColor : BorderColor, 1f, 8f);
            ScreenPoint labelSize = c.MeasureText(profile.Name, SmallFontSize, true, false);
            c.DrawText(profile.Name, cx + (cellW - labelSize.X) / 2, rowY + (32 - labelSize.Y) / 2, SmallFontSize, selected ? AccentTextColor : TextColor, true, false);

            var layer = (CalnoRiaInstaller.Field.BaseLayer)n;
            // The layer value is copied per iteration, so each cell selects its own profile.
            hitRegions.Add(new HitRegion { Left = cx, Top = rowY, Width = cellW, Height = 32, OnTap = () => { CurrentBaseLayer = layer; SaveState(); ViewChanged(); } });
        }

        rowY += 48;
        DrawSideRow("SHOW ON MAP", null);
        float half = innerW / 2;
        for (int n = 0; n < layers.Count; n++)
        {
            var layer = layers[n];
            // Two columns: even indices on the left, odd on the right, 30 px per row.
            float lx = left + (n % 2) * half, ly = rowY + (n / 2) * 30;
            if (IsHovered(lx - 6, ly, half, 30)) c.DrawQuad(lx - 6, ly + 1, half - 2, 28, HoverColor, 0, 0f, 6);   // row hover wash
            DrawCheckbox(c, lx, ly + 7, layer.Item2, layer.Item3);
            c.DrawText(layer.Item1, lx + 24, ly + 7, LabelFontSize, layer.Item3 ? MutedTextColor : TextColor, false, false);
            Action toggle = layer.Item4;
            // Every toggle saves state and repaints after flipping its flag.
            hitRegions.Add(new HitRegion { Left = lx - 6, Top = ly, Width = half, Height = 30, OnTap = () => { toggle(); SaveState(); ViewChanged(); } });
        }
        rowY += rows * 30 + 12;

        // ---- coordinates -------------------------------------------------------

        string[] names = { "DMS", "UTM", "MGRS", "GEO", "GARS" };
        string[] fullNames = { "Degrees, minutes, seconds", "Universal Transverse Mercator", "Military Grid Reference", "Geographic decimal degrees", "Global Area Reference" };
        // Button n selects GridKind n, and the description shown is looked up by the same index.
        DrawSideRow("COORDINATES", fullNames[(int)GridKind]);
        float gap = (innerW - 24) / 5;
        for (int n = 0; n < names.Length; n++)
        {
            bool selected = (int)GridKind == n;
            float cx = left + n * (gap + 6);
            c.DrawQuad(cx, rowY, gap, 32, selected ? AccentColor : IsHovered(cx, rowY, gap, 32) ? 0x26FFFFFFu : 0x10FFFFFFu, selected ? AccentColor : BorderColor, 1f, 8f);
            ScreenPoint labelSize = c.MeasureText(names[n], SmallFontSize, true, false);
            c.DrawText(names[n], cx + (gap - labelSize.X) / 2, rowY + (32 - labelSize.Y) / 2, SmallFontSize, selected ? AccentTextColor : TextColor, true, false);
            var kind = (CalnoRiaInstaller.Field.GridKind)n;
            hitRegions.Add(new HitRegion { Left = cx, Top = rowY, Width = gap, Height = 32, OnTap = () => { GridKind = kind; SaveState(); ViewChanged(); } });
        }
        rowY += 32;

        if (Tracks.Count == 0) return;
        rowY += 12;
        DrawSideRow("MY PLACES", null);
        foreach (TrackLayer track in Tracks)
        {
            // Stops at the first track row that would overflow the panel height.
            if (rowY + 30 > y0 + H) break;
            if (IsHovered(left - 6, rowY, innerW + 12, 30)) c.DrawQuad(left - 6, rowY + 1, innerW + 12, 28, HoverColor, 0, 0f, 6);
            DrawCheckbox(c, left, rowY + 7, track.Visible, false);
            c.DrawTrail(new[] { new ScreenPoint(left + 27, rowY + 15), new ScreenPoint(left + 41, rowY + 15) }, track.Color, 4f, null);
            c.DrawText(track.Title, left + 50, rowY + 7, LabelFontSize, TextColor, false, false);
            // A deleted track shows DELETED in place of its info text.
            string? info = track.Deleted ? "DELETED" : track.Info;
            if (!string.IsNullOrEmpty(info))
            {
                ScreenPoint infoSize = c.MeasureText(info, SmallFontSize, false, false);
                c.DrawText(info, left + innerW - infoSize.X, rowY + 8, SmallFontSize, MutedTextColor, false, false);
            }
            hitRegions.Add(new HitRegion
            {
                Left = left - 6, Top = rowY, Width = innerW + 12, Height = 30, OnTap = () =>
                {
                    track.Visible = !track.Visible;
                    // Same key that AddTrack reads, so visibility survives a restart.
                    StoreSetter("layer." + track.Key, Flag(track.Visible));
                    trackToggled?.Invoke(track);
                    ViewChanged();
                }
            });
            rowY += 30;
        }
    }

    /// <summary>
    /// Takes effect on the next draw, where the panel rectangle is recomputed.
    /// </summary>
    public void SetSidePanelOpen(bool v)
    {
        panelOpen = v;
        ViewChanged();
    }

    /// <summary>
    /// Uses the rectangle from the last draw; zero width means the panel is closed or not yet
    /// drawn.
    /// </summary>
    private bool IsInsidePanel(float x, float y) => panelOpen && sidePanelWidth > 0 && x >= sidePanelLeft && y >= sidePanelTop && x <= sidePanelLeft + sidePanelWidth && y <= sidePanelTop + sidePanelHeight;

    private void DrawOverlay(ITrackRenderer c)
    {
        // Hit regions are rebuilt from scratch each frame in draw order. HandleRelease searches
        // from the end, so the side panel, drawn last, wins over the controls beneath it.
        hitRegions.Clear();
        DrawZoomControls(c);
        if (ActiveTrack is { } teardrop)
        {
            // While recording, the banner alternates every 500 ms between its background and a
            // version darkened by 40%; otherwise it stays steady.
            bool pulse = !teardrop.IsPulsing || (Now() / 500) % 2 == 0;
            ScreenPoint title = c.MeasureText(teardrop.Title, ButtonFontSize, true, false);
            // Width is 16 px of padding on each side of the title plus 30 px per button, matching
            // the button width (text + 22) and gap (8) used below. The left edge is kept at 60 or
            // more to clear the zoom controls.
            float panelW = title.X + 32 + teardrop.Buttons.Sum(b => c.MeasureText(b.Item1, ButtonFontSize, true, false).X + 30);
            float panelX = Math.Max(60, (width - panelW) / 2), panelY = 12, panelH = 40;
            c.DrawQuad(panelX, panelY, panelW, panelH, pulse ? teardrop.Background : MapData.Blend(teardrop.Background, 0xFF000000, 0.4), teardrop.BorderColor, 1f, 10f);
            c.DrawText(teardrop.Title, panelX + 16, panelY + (panelH - title.Y) / 2, ButtonFontSize, teardrop.TextColor, true, false);
            float buttonX = panelX + 16 + title.X + 12;
            foreach (var b in teardrop.Buttons)
            {
                float w = c.MeasureText(b.Item1, ButtonFontSize, true, false).X + 22;
                // Buttons at y 18 centre 28 px buttons in the 40 px banner at y 12; only a button
                // labelled "Cancel" gets the accent style.
                DrawButton(c, buttonX, 18, w, 28, b.Item1, b.Item2, b.Item1 == "Cancel");
                buttonX += w + 8;
            }
        }
        // Ground metres per screen pixel at the centre latitude: MapData.MetersPerPixel at level
        // 0, divided by 2^zoom.
        double zoom = MapData.MetersPerPixel(Center().Lat, 0) / Math.Pow(2, zoomLevel);
        double[] ladder = { 10, 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000, 50000, 100000 };
        // Picks the shortest ladder length that is at least 70 px on screen, or the longest when
        // none is. Example: at 5 m per pixel, 200 m (40 px) is rejected and 500 m is drawn at 100
        // px.
        double meters = ladder.FirstOrDefault(m => m / zoom >= 70);
        if (meters == 0) meters = ladder[^1];
        float length = (float)(meters / zoom);
        float baseY = height - 12;
        string label = meters >= 1000 ? $"{meters / 1000}" + "km" : $"{meters}" + "m";
        ScreenPoint labelSize = c.MeasureText(label, SmallFontSize, true, false);
        c.DrawQuad(10, baseY - 28, length + labelSize.X + 34, 28, 0xC8050A06, 0, 0f, 8f);
        c.DrawTrail(new[] { new ScreenPoint(19, baseY - 17), new ScreenPoint(19, baseY - 10), new ScreenPoint(19 + length, baseY - 10), new ScreenPoint(19 + length, baseY - 17) }, TextColor, 1.5f, null);
        c.DrawText(label, 27 + length, baseY - 14 - labelSize.Y / 2, SmallFontSize, TextColor, true, false);
        // The readout shows only while the pointer is inside the viewport; ClearPointer sets it to
        // -1 to hide it.
        if (showCoordinates && pointerX >= 0 && pointerY >= 0 && pointerX < width && pointerY < height)
        {
            string cursorLabel = FormatCoordinate(ToGeo(pointerX, pointerY));
            ScreenPoint cursorSize = c.MeasureText(cursorLabel, SmallFontSize, true, false);
            c.DrawQuad(10, baseY - 62, cursorSize.X + 20, 28, 0xC8050A06, 0, 0f, 8f);
            c.DrawText(cursorLabel, 20, baseY - 48 - cursorSize.Y / 2, SmallFontSize, AmberColor, true, false);
        }

        // credit stays in the lower-right corner
        string credit = CurrentLayer().IsRaster ? Strings.RasterCredit() : Strings.VectorCredit();
        ScreenPoint creditSize = c.MeasureText(credit, CreditFontSize, false, false);
        float creditX = width - creditSize.X - 22;
        // Right edge of the scale-bar box. The short credit is used when the full one would come
        // within 8 px of it.
        float scaleRight = 10 + length + labelSize.X + 34;
        if (creditX < scaleRight + 8)      // would overlap the scale bar
        {
            credit = CurrentLayer().IsRaster ? Strings.RasterCreditShort() : Strings.VectorCreditShort();
            creditSize = c.MeasureText(credit, CreditFontSize, false, false);
        }
        c.DrawQuad(width - creditSize.X - 22, height - creditSize.Y - 14, creditSize.X + 12, creditSize.Y + 6, 0xB0050A06, 0, 0f, 6);
        c.DrawText(credit, width - creditSize.X - 16, height - creditSize.Y - 11, CreditFontSize, DimTextColor, false, false);

        if (hoverLabel is not null)
        {
            ScreenPoint cardSize = c.MeasureText(hoverLabel, LabelFontSize, false, false);
            // The hover card sits up and to the right of the pointer, but it is pushed left to
            // stay on screen and kept at least 4 px from the top.
            float cardX = Math.Min(pointerX + 14, width - cardSize.X - 20), cardY = Math.Max(4, pointerY - cardSize.Y - 16);
            c.DrawQuad(cardX, cardY, cardSize.X + 16, cardSize.Y + 10, 0xF00B1D13, BorderColor, 1f, 7f);
            c.DrawText(hoverLabel, cardX + 8, cardY + 5, LabelFontSize, TextColor, false, false);
        }

        // Drawn last so the panel and its hit regions lie over everything else.
        DrawSidePanel(c);
    }

    // ---- input --------------------------------------------------------------

    public void ZoomAt(float x, float y, double dz)
    {
        // anchor on the pointer: the point under it stays put while the scale settles
        GeoPoint anchor = ToGeo(x, y);
        // Zoom snaps to half steps after adding dz, and Math.Round rounds exact halves to even.
        // 12.3 + 1 becomes 13.5, but 12.25 + 1 doubles to 26.5, which rounds to 26, giving 13. The
        // centre is then recomputed so the anchor's world position maps back to (x, y).
        zoomLevel = Math.Max(MinZoom, Math.Min(MaxZoom, Math.Round((zoomLevel + dz) * 2) / 2));
        double f = Math.Pow(2, zoomLevel);
        double ax = LonToWorldX(anchor.Lon), ay = LatToWorldY(anchor.Lat);
        centerX = ax - (x - width / 2) / f;
        centerY = ay - (y - height / 2) / f;
        zoomChanged?.Invoke();
        ViewChanged();
    }

    /// <summary>
    /// Records where the press started and the centre at that moment. Panning is measured from
    /// these rather than step by step, so rounding does not build up.
    /// </summary>
    public void BeginPan(float x, float y)
    {
        dragging = true; dragMoved = false;
        dragStartX = x; dragStartY = y;
        dragCenterX = centerX; dragCenterY = centerY;
    }

    /// <summary>
    /// Stores the pointer for hover and readout. It pans while a primary drag is active and
    /// otherwise refreshes the hover label.
    /// </summary>
    public void UpdatePointer(float x, float y, bool primary)
    {
        pointerX = x;
        pointerY = y;
        if (dragging && primary)
        {
            // A press becomes a pan only after more than 4 px of Manhattan travel, and only when
            // it started outside every control and the open panel, so slight jitter on a button
            // still counts as a tap.
            if (!dragMoved && Math.Abs(x - dragStartX) + Math.Abs(y - dragStartY) > 4 && !hitRegions.Any(b => b.Contains(dragStartX, dragStartY)) && !IsInsidePanel(dragStartX, dragStartY)) dragMoved = true;
            if (dragMoved)
            {
                double f = Math.Pow(2, zoomLevel);
                // Content follows the pointer: moving 2^zoom pixels right moves the centre one
                // world unit left. zoomChanged also fires on each pan step.
                centerX = dragCenterX - (x - dragStartX) / f;
                centerY = dragCenterY - (y - dragStartY) / f;
                hoverLabel = null;
                zoomChanged?.Invoke();
            }
        }
        else
        {
            hoverLabel = FindLineLabel(x, y);
        }
        ViewChanged();
    }

    public void ClearPointer()
    {
        // Leaving the view hides both the readout and the hover card.
        pointerX = pointerY = -1;
        hoverLabel = null;
        ViewChanged();
    }

    /// <summary>
    /// Resolves a release in order. A pan ends silently. Otherwise the topmost hit region under the
    /// point runs, taps inside the panel are swallowed, and a tap outside an open panel only closes
    /// it. Then markers with a Payload are tested, and finally mapTapped gets the geographic point.
    /// </summary>
    public void HandleRelease(float x, float y)
    {
        if (!dragging) return;
        dragging = false;
        if (dragMoved) return;                                  // it was a drag
        // Iterates a copy, since a handler's ViewChanged may lead to a redraw that clears and
        // refills hitRegions.
        HitRegion[] copy = hitRegions.ToArray();
        for (int i = copy.Length - 1; i >= 0; i--)
            if (copy[i].Contains(x, y)) { copy[i].OnTap(); ViewChanged(); return; }
        if (IsInsidePanel(x, y)) return;                              // inside the panel
        if (panelOpen) { panelOpen = false; ViewChanged(); return; }          // close the panel
        if (!markerClicksDisabled)
            foreach (MapMarker item in Markers.Reverse<MapMarker>())
            {
                // Markers are tested newest first, so the one drawn on top wins. Only markers with
                // a Payload react, within an 11 px square around their screen position.
                if (item.Payload is null) continue;
                ScreenPoint p = ToScreen(item.Position);
                if (Math.Abs(p.X - x) <= 11 && Math.Abs(p.Y - y) <= 11) { markerTapped?.Invoke(item); return; }
            }
        mapTapped?.Invoke(ToGeo(x, y));
    }

    /// <summary>
    /// Each wheel notch zooms half a level about the cursor; wheel events over the open panel are
    /// ignored.
    /// </summary>
    public void WheelZoom(float x, float y, int sign)
    {
        // wheel zoom keeps the point under the cursor fixed
        if (!IsInsidePanel(x, y)) ZoomAt(x, y, sign > 0 ? 0.5 : -0.5);
    }

    /// <summary>
    /// Zooms in one level about the tap point unless the tap hit a control or the panel.
    /// </summary>
    public void HandleDoubleTap(float x, float y)
    {
        // double-click also lands on a button's second click: ignore those
        if (hitRegions.Any(b => b.Contains(x, y)) || IsInsidePanel(x, y)) return;
        ZoomAt(x, y, 1);
    }

    /// <summary>
    /// Finds the labelled line closest to the pointer within 7 px, across local lines and the lines
    /// of visible tracks. The strict smaller-than test keeps the first line found on ties, and
    /// controls and the open panel block hover labels.
    /// </summary>
    private string? FindLineLabel(float x, float y)
    {
        if (hitRegions.Any(b => b.Contains(x, y)) || IsInsidePanel(x, y)) return null;
        string? name = null;
        double best = 7;                                  // pointer catch radius in screen px
        foreach (MapPolyline line in Lines.Concat(Tracks.Where(static l => l.Visible).SelectMany(static l => l.Lines)))
        {
            if (line.Label is null || line.Points is null) continue;
            var outline = Project(line.Points);
            for (int i = 1; i < outline.Count; i++)
            {
                double d = DistanceToSegment(x, y, outline[i - 1], outline[i]);
                if (d < best) { best = d; name = line.Label; }
            }
        }
        return name;
    }

    // distance from P to segment AB, in screen pixels
    private static double DistanceToSegment(float x, float y, ScreenPoint a, ScreenPoint b)
    {
        // Projects P onto AB, clamps the parameter to the segment and measures to that point; a
        // zero-length segment gives the distance to A. Example: A (0,0), B (10,0) and P (5,3) give
        // u 0.5 and distance 3.
        double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
        double u = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - a.X) * dx + (y - a.Y) * dy) / len2));
        double cx = a.X + u * dx - x, cy = a.Y + u * dy - y;
        return Math.Sqrt(cx * cx + cy * cy);
    }

    /// <summary>
    /// Tap rectangle plus its handler, rebuilt each frame. Contains includes the edges, so regions
    /// sharing an edge both match there, and the later one wins in HandleRelease.
    /// </summary>
    private struct HitRegion
    {
        public float Left;
        public float Top;
        public float Width;
        public float Height;
        public Action OnTap;

        public bool Contains(float x, float y) => x >= Left && y >= Top && x <= Left + Width && y <= Top + Height;
    }
}
