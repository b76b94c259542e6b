/*
 * The points-of-interest page: the waypoints of the route files in the data folder, listed beside
 * a map that shows them as pins. Choosing a row centres the map on it and tapping a pin selects its
 * row. ShowDetail is the page shown in place of a step that needs a valid install.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using App.Map;
using CalnoRiaInstaller.Field;
using Localization;

namespace App;

public sealed partial class MainWindow
{
    private void BuildPoisView()
    {
        Control header = CreateHeader(Strings.Dt(), Strings.PoisSubtitle(), new MenuAction[] { MenuAction.Create(Strings.FJ(), BuildPoisView, true, false, false) });
        MapHost map = CreateMap(Strings.PoisMapName());
        BuildPanelLayout(header, map, Strings.PoisMapName());
        map.Model.SetView(new GeoPoint(3.24, 101.88), 11);
        var entries = new List<ListEntry>();
        Directory.CreateDirectory(PlatformPaths.RoutesFolder);
        foreach (string file in Directory.GetFiles(PlatformPaths.RoutesFolder, Strings.FM()).OrderBy(Path.GetFileName))
        {
            TrackSession track;
            try
            {
                track = GpxFile.Read(file, out _);
            }
            catch
            {
                // A file that cannot be read has no points to offer; the Routes page shows it red.
                continue;
            }
            foreach (TrackWaypoint waypoint in track.Waypoints)
            {
                var point = new GeoPoint(waypoint.Lat, waypoint.Lon);
                var entry = new ListEntry { Title = waypoint.Label ?? Strings.f(), Subtitle = track.Name + Strings.Dg() + CoordinateParser.Format(point, 10), Payload = point, Accent = Palette.Amber };
                entries.Add(entry);
                map.Model.Markers.Add(new MapMarker { Position = point, Kind = MarkerKind.Pin, Label = entry.Title, Payload = entry });
            }
        }
        itemList.ItemsSource = entries;
        itemList.SelectionChanged += (_, _) =>
        {
            if (itemList.SelectedItem is ListEntry { Payload: GeoPoint point })
            {
                map.Model.CenterOn(point);
            }
        };
        map.Model.SubscribeMarkerTapped(marker => itemList.SelectedItem = marker.Payload);
        if (entries.Count > 0)
        {
            map.Model.FitBounds(entries.Select(entry => (GeoPoint)entry.Payload), 0.12, 15);
        }
        map.Model.ViewChanged();
        SetStatus(entries.Count + Strings.PoisCount(), false);
    }

    /// <summary>Shown instead of a step that needs a valid install: why it is locked, and the way to install.</summary>
    private void ShowDetail(string title)
    {
        loadingOverlay.IsVisible = false;
        var install = new OptionCard(Palette.Ico.Download, Strings.ChooseInstall(), Strings.ChooseInstallCaption(), true) { MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
        install.AddActivated(StartInstallFlow);
        contentHost.Content = new StackPanel
        {
            Spacing = 16,
            Children = { CreatePageTitle(title), Palette.CreateText(Strings.LockedReason(), Palette.TextMuted, 14, FontWeight.Normal, true), install },
        };
    }
}
