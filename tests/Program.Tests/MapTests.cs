/*
 * Checks the map control and the coordinate code. It confirms that a headless render draws a line
 * and a marker where the view places their points, that a drag pans the view, and that heights
 * arrive from the backend. It also checks that grid formats, distances and typed coordinates read
 * back; the last four tests call this geometry code directly.
 */
using System.Runtime.InteropServices;
using App;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CalnoRiaInstaller.Field;
using Xunit;

namespace Program.Tests;

public class MapTests
{
    /// <summary>The frame's pixel at the map's point p, as 0xAARRGGBB.</summary>
    private static uint Pixel(WriteableBitmap frame, MainWindow window, MapHost map, ScreenPoint p)
    {
        // TranslatePoint gives window coordinates in device-independent units, and scaling by
        // Dpi.X / 96 turns them into frame pixels: at 192 dpi a point at 50 lands on pixel 100.
        Point at = map.TranslatePoint(new Point(p.X, p.Y), window)!.Value * frame.Dpi.X / 96;
        using var buffer = frame.Lock();
        // Rows start RowBytes apart and each pixel takes 4 bytes, so the pixel at (x, y) sits y *
        // RowBytes + x * 4 bytes into the buffer.
        uint v = (uint)Marshal.ReadInt32(buffer.Address + (int)at.Y * buffer.RowBytes + (int)at.X * 4);
        // On a little-endian machine an Rgba8888 pixel reads as 0xAABBGGRR, so the red and blue
        // bytes are swapped. For example, opaque red in memory reads 0xFF0000FF and comes back as
        // 0xFFFF0000.
        return frame.Format == PixelFormat.Rgba8888 ? v & 0xFF00FF00 | v >> 16 & 0xFF | (v & 0xFF) << 16 : v;
    }

    [AvaloniaFact]
    public void MapPageDrawsLinesAndMarkersAndADragPans()
    {
        var window = WindowTests.Open();
        var map = window.Call<MapHost>("CreateMap", "test");
        window.Call("BuildPanelLayout", new TextBlock(), map, "test");
        MapView view = map.Model;
        view.SetView(new GeoPoint(3.24, 101.88), 14);
        view.Lines.Add(new MapPolyline { Points = { new GeoPoint(3.24, 101.86), new GeoPoint(3.24, 101.90) }, Color = 0xFFFF0000, Width = 6 });
        view.Markers.Add(new MapMarker { Position = new GeoPoint(3.236, 101.88), Kind = MarkerKind.Dot, Color = 0xFF0000FF });
        // The headless platform draws only on a render timer tick, so one is forced before the
        // frame is captured.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        WriteableBitmap frame = window.CaptureRenderedFrame()!;
        Assert.Equal(0xFFFF0000, Pixel(frame, window, map, view.ToScreen(new GeoPoint(3.24, 101.87))));
        Assert.Equal(0xFF0000FF, Pixel(frame, window, map, view.ToScreen(new GeoPoint(3.236, 101.88))));

        Point centre = map.TranslatePoint(new Point(map.Bounds.Width / 2, map.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        // Dragging 100 px right moves the view's centre west, so the asserted longitude falls
        // while the latitude stays the same to six places.
        window.MouseMove(centre + new Point(100, 0), RawInputModifiers.LeftMouseButton);
        window.MouseUp(centre + new Point(100, 0), MouseButton.Left);
        // 100 px at zoom 14 is 100 / 2^14 of a 256-unit world: 0.00858 degrees of longitude.
        Assert.InRange(101.88 - view.Center().Lon, 0.0085, 0.0087);
        Assert.Equal(3.24, view.Center().Lat, 6);
    }

    [AvaloniaFact]
    public void HeightsArriveFromTheBackendsTerrain()
    {
        using var backend = new Backend();
        bool arrived = false;
        // The first call has no height yet and returns NaN; it calls the given callback once the
        // terrain arrives, after which the second call must return a value.
        Assert.True(double.IsNaN(MapData.HeightAt(new GeoPoint(3.24, 101.88), () => arrived = true)));
        Window.Until(() => arrived);
        Assert.InRange(MapData.HeightAt(new GeoPoint(3.24, 101.88), null), 1, 3000);
    }

    [Fact]
    public void UtmAndMgrsOfKnownPointsReadBack()
    {
        var north = new GeoPoint(38.8895, -77.0352);
        var south = new GeoPoint(-33.8568, 151.2153);
        // With 10, the expected MGRS text keeps the last five digits of each UTM value: 323486
        // becomes 23486 and 4306483 becomes 06483.
        Assert.Equal("18S 323486 4306483", GridMath.FormatUtm(north));
        Assert.Equal("18S UJ 23486 06483", GridMath.FormatMgrs(north, 10));
        Assert.Equal("56H 334900 6252288", GridMath.FormatUtm(south));
        Assert.Equal("56H LH 34900 52288", GridMath.FormatMgrs(south, 10));
        foreach (GeoPoint p in new[] { north, south })
        foreach (string text in new[] { GridMath.FormatUtm(p), GridMath.FormatMgrs(p, 10) })
        {
            GeoPoint back = CoordinateParser.Parse(text)!.Value;
            Assert.InRange(CoordinateParser.Distance(p, back), 0, 1.5);
        }
    }

    [Fact]
    public void RsoIsNullOutsideItsAreaAndReadsBackInside()
    {
        Assert.Null(GridMath.ToRso(new GeoPoint(51.5, -0.1), out _));
        Assert.Null(GridMath.FormatRso(new GeoPoint(51.5, -0.1)));
        foreach (GeoPoint p in new[] { new GeoPoint(3.24, 101.88), new GeoPoint(5.98, 116.07) })
        {
            double[] v = GridMath.ToRso(p, out bool west);
            Assert.Equal(p.Lon < 105, west);
            // FromRso is given a point 0.1 degree away as its last argument and must still recover
            // the original to eight decimals.
            GeoPoint back = GridMath.FromRso(v[0], v[1], west, new GeoPoint(p.Lat + 0.1, p.Lon - 0.1))!.Value;
            Assert.Equal(p.Lat, back.Lat, 8);
            Assert.Equal(p.Lon, back.Lon, 8);
        }
    }

    [Fact]
    public void DistanceAndBearingOfLondonToParis()
    {
        var london = new GeoPoint(51.5074, -0.1278);
        var paris = new GeoPoint(48.8566, 2.3522);
        Assert.InRange(CoordinateParser.Distance(london, paris), 343500, 343600);
        Assert.InRange(CoordinateParser.Bearing(london, paris), 148.0, 148.2);
    }

    [Fact]
    public void TypedCoordinatesAreReadAndMalformedOnesAreNot()
    {
        GeoPoint point = CoordinateParser.Parse(" 3.24, 101.88 ")!.Value;
        Assert.Equal((3.24, 101.88), (point.Lat, point.Lon));
        // Lower-case letters and four-digit easting and northing are accepted; four digits resolve
        // only to tens of metres, hence the 15 m tolerance.
        Assert.InRange(CoordinateParser.Distance(point, CoordinateParser.Parse("47n rd 2009 5857")!.Value), 0, 15);
        Assert.Null(CoordinateParser.Parse("3.24; 101.88x"));
        Assert.Null(CoordinateParser.Parse("47N RD 2009 58576"));
        Assert.Null(CoordinateParser.Parse("95, 101.88"));
    }
}
