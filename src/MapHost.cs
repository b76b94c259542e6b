/*
 * The map control: its MapView draws through the ITrackRenderer calls below into Avalonia's
 * drawing context, and pointer input goes back to the model. Tile bitmaps are kept by key while
 * frames draw them and dropped after the first frame that leaves them out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Threading;

namespace App;

/// <summary>The control that draws a MapView and hands it the pointer input.</summary>
public sealed class MapHost : Control, ITrackRenderer
{
    public readonly MapView Model;
    private DrawingContext context;
    private readonly Dictionary<string, Bitmap> tiles = new();
    private readonly HashSet<string> drawnTiles = new();

    public MapHost(MapView model)
    {
        Model = model;
        ClipToBounds = true;
        // Every change repaints; callbacks of background fetches are brought to the UI thread.
        model.ViewChanged = InvalidateVisual;
        model.Invalidated = static action => Dispatcher.UIThread.Post(action);
        DoubleTapped += (_, e) => Model.HandleDoubleTap((float)e.GetPosition(this).X, (float)e.GetPosition(this).Y);
    }

    public override void Render(DrawingContext drawingContext)
    {
        context = drawingContext;
        Model.Draw(this);
        context = null;
        foreach (string key in tiles.Keys.Where(k => !drawnTiles.Contains(k)).ToList())
        {
            tiles[key]?.Dispose();
            tiles.Remove(key);
        }
        drawnTiles.Clear();
    }

    // ---- input --------------------------------------------------------------

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        Point p = e.GetPosition(this);
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) Model.BeginPan((float)p.X, (float)p.Y);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        Point p = e.GetPosition(this);
        Model.UpdatePointer((float)p.X, (float)p.Y, e.GetCurrentPoint(this).Properties.IsLeftButtonPressed);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        Point p = e.GetPosition(this);
        Model.HandleRelease((float)p.X, (float)p.Y);
    }

    protected override void OnPointerExited(PointerEventArgs e) => Model.ClearPointer();

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        Point p = e.GetPosition(this);
        // A sideways scroll has no vertical part and zooms neither way.
        if (e.Delta.Y != 0) Model.WheelZoom((float)p.X, (float)p.Y, Math.Sign(e.Delta.Y));
        e.Handled = true;
    }

    // ---- ITrackRenderer -----------------------------------------------------

    /// <summary>The viewport width, as MapView reads it.</summary>
    float ITrackRenderer.ViewportWidth() => (float)Bounds.Width;

    /// <summary>The viewport height, as MapView reads it.</summary>
    float ITrackRenderer.ViewportHeight() => (float)Bounds.Height;

    /// <summary>Clears the viewport with the background colour.</summary>
    public void FillBackground(uint color) => context.FillRectangle(new ImmutableSolidColorBrush(color), new Rect(Bounds.Size));

    /// <summary>A 256×256 tile of ARGB pixels, drawn size pixels wide at x, y.</summary>
    public void DrawPixelTile(string key, int[] pixels, float x, float y, float size) => DrawTile(key, x, y, size, () =>
    {
        var bitmap = new WriteableBitmap(new PixelSize(256, 256), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        using ILockedFramebuffer buffer = bitmap.Lock();
        for (int row = 0; row < 256; row++) Marshal.Copy(pixels, row * 256, buffer.Address + row * buffer.RowBytes, 256);
        return bitmap;
    });

    /// <summary>An encoded image tile, drawn size pixels wide at x, y; one that does not decode draws nothing.</summary>
    public void DrawImageTile(string key, byte[] data, float x, float y, float size) => DrawTile(key, x, y, size, () =>
    {
        try { return new Bitmap(new MemoryStream(data)); }
        catch { return null; }
    });

    private void DrawTile(string key, float x, float y, float size, Func<Bitmap> create)
    {
        if (!tiles.TryGetValue(key, out Bitmap bitmap)) tiles[key] = bitmap = create();
        drawnTiles.Add(key);
        if (bitmap != null) context.DrawImage(bitmap, new Rect(x, y, size, size));
    }

    /// <summary>A polyline; distances is the dash pattern in pixels (null for a solid line).</summary>
    public void DrawTrail(IList<ScreenPoint> points, uint color, float width, float[] distances) =>
        context.DrawGeometry(null, Pen(color, width, distances), Shape(points, false));

    /// <summary>A filled and outlined polygon.</summary>
    public void DrawPolygon(IList<ScreenPoint> points, uint color, uint outline, float width) =>
        context.DrawGeometry(Fill(color), Pen(outline, width, null), Shape(points, true));

    public void DrawCircle(float x, float y, float radius, uint color, uint outline, float width) =>
        context.DrawEllipse(Fill(color), Pen(outline, width, null), new Point(x, y), radius, radius);

    /// <summary>A rounded rectangle: angle is the outline's width and scale the corner radius.</summary>
    public void DrawQuad(float x, float y, float width, float height, uint color, uint outline, float angle, float scale) =>
        context.DrawRectangle(Fill(color), Pen(outline, angle, null), new Rect(x, y, width, height), scale, scale);

    /// <summary>Draws the text with its top left at x, y.</summary>
    public void DrawText(string text, float x, float y, float fontSize, uint color, bool bold, bool selected) =>
        context.DrawText(Text(text, fontSize, bold, color), new Point(x, y));

    /// <summary>Measures the text: its width and height.</summary>
    public ScreenPoint MeasureText(string text, float fontSize, bool bold, bool selected)
    {
        FormattedText formatted = Text(text, fontSize, bold, 0xFF000000);
        return new ScreenPoint((float)formatted.Width, (float)formatted.Height);
    }

    private static FormattedText Text(string text, float size, bool bold, uint color) =>
        new(text ?? string.Empty, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(FontFamily.Default, FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal), size, new ImmutableSolidColorBrush(color));

    /// <summary>Colours with no alpha draw nothing.</summary>
    private static IBrush Fill(uint color) => color >> 24 == 0 ? null : new ImmutableSolidColorBrush(color);

    /// <summary>Avalonia counts dashes in line widths, MapView in pixels; dashes get flat ends so their gaps stay open.</summary>
    private static IPen Pen(uint color, float width, float[] dash) => color >> 24 == 0 || width <= 0 ? null :
        new ImmutablePen(color, width, dash == null ? null : new ImmutableDashStyle(dash.Select(d => (double)d / width), 0), dash == null ? PenLineCap.Round : PenLineCap.Flat, PenLineJoin.Round);

    private static Geometry Shape(IList<ScreenPoint> points, bool closed)
    {
        var geometry = new StreamGeometry();
        using StreamGeometryContext g = geometry.Open();
        g.BeginFigure(new Point(points[0].X, points[0].Y), closed);
        for (int i = 1; i < points.Count; i++) g.LineTo(new Point(points[i].X, points[i].Y));
        g.EndFigure(closed);
        return geometry;
    }
}
