/*
 * The map pages' frame: a map control for a named map, the layout of a header over the map with
 * the shared list beside it and the status line below, and the route files of the data folder as
 * the map's saved layers.
 */
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using App.Map;
using Localization;
using CalnoRiaInstaller.Field;

namespace App;

public sealed partial class MainWindow
{
    private MapHost CreateMap(string name) => new(new MapView(name));

    /// <summary>Put a header above the map with the shared list beside it, and the status line below.</summary>
    private void BuildPanelLayout(Control header, MapHost map, string name)
    {
        // As in BuildLayout, the list and status line are new on every call, so no handlers of an
        // earlier view stay attached.
        itemList = new ListBox
        {
            Background = Palette.Surface,
            ItemTemplate = CreateItemTemplate(),
        };
        // The map fills the row and the list card keeps a fixed width on its right.
        var card = Palette.CreateCard(itemList, new Thickness(6));
        card.Width = 340;
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions(Strings.gl()), ColumnSpacing = 16 };
        body.Children.Add(map);
        Grid.SetColumn(card, 1);
        body.Children.Add(card);
        ShowPanelPage(header, body);
        LoadLayers(map, name);
    }

    /// <summary>The page: the header, the body below it and a new status line at the bottom.</summary>
    private void ShowPanelPage(Control header, Control body)
    {
        statusText = Palette.CreateCaption(Strings.f());
        var grid = new Grid { RowDefinitions = new RowDefinitions(Strings.DK()) };
        grid.Children.Add(header);
        Grid.SetRow(body, 1);
        grid.Children.Add(body);
        Grid.SetRow(statusText, 2);
        grid.Children.Add(statusText);
        contentHost.Content = grid;
        contentHost.Margin = new Thickness(0, 0, 0, 12);
        loadingOverlay.IsVisible = false;
    }

    /// <summary>Add each route file of the data folder to the map as a layer under MY PLACES.</summary>
    private void LoadLayers(MapHost map, string name)
    {
        Directory.CreateDirectory(PlatformPaths.RoutesFolder);
        foreach (string file in Directory.GetFiles(PlatformPaths.RoutesFolder, Strings.FM()).OrderBy(DelegateCache.Instance.GetFileNameOnly))
        {
            AddLayer(map, name, file);
        }
    }

    /// <summary>Add one route file to the map as a layer under MY PLACES.</summary>
    private static void AddLayer(MapHost map, string name, string file)
    {
        uint[] colors = { 0xFFFFB000, 0xFFD88CFF, 0xFF39D26A, 0xFFFF6B60, 0xFF4FE0F5 };
        try
        {
            // The key joins the map's name and the file name, so each map remembers which
            // layers it shows. A file that fails to parse is left out.
            TrackSession track = GpxFile.Read(file, out _);
            uint color = colors[map.Model.Tracks.Count % colors.Length];
            var points = track.Points.Select(DelegateCache.Instance.TrackPointToGeoPoint).ToList();
            TrackLayer layer = map.Model.AddTrack(name + Path.GetFileName(file), track.Name, color);
            layer.Info = (track.Distance / 1000d).ToString(Strings.Fm()) + Strings.cW();
            layer.Lines.Add(new MapPolyline { Points = points, Color = color, Width = 3f, Label = track.Name });
            layer.Pins.AddRange(track.Waypoints.Select(w => new MapMarker { Position = new GeoPoint(w.Lat, w.Lon), Kind = MarkerKind.Dot, Label = w.Label, Color = color }));
        }
        catch
        {
        }
    }
}
