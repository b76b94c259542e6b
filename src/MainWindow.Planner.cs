/*
 * The Planner page: the start, end and waypoint boxes and lists beside a map whose taps
 * AddPointFromMap places, the actions that compute the route over the ways of WayIndex
 * (Router.Plan), order the waypoints, save the route as a GPX file in the data folder and put it
 * on the watch, and the edits of the waypoint list and of a hand-drawn leg. MainWindow.PlannerRefresh.cs keeps
 * the page in step with profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CalnoRiaInstaller.Field;
using Routing;

namespace App;

public sealed partial class MainWindow
{
    private static readonly CultureInfo DateCulture = CultureInfo.InvariantCulture;
    private PlannerProfile profile = new();
    private MapHost mapView;
    private TextBox startBox, endBox, waypointBox;
    private TextBlock startLabel, endLabel, waypointLabel, beaconStartLabel, waypointHeader;
    private StackPanel pointList, legPanel, savedFilesPanel;
    private MenuAction computeAction, saveAction, sendToWatchAction, orderAction;
    private SegmentedControl tapSwitch;
    /// <summary>The side column beside the map, hidden while a leg is drawn by hand.</summary>
    private ScrollViewer sideScroller;
    /// <summary>The legs as the router planned them last.</summary>
    private List<RouteLeg> plannedLegs;

    private void BuildPlannerView()
    {
        // The profile outlives the page, so the points, route and saved names are there again when
        // the page is opened anew; a leg left under edit or a computation left running is not.
        profile.EditedLeg = -1;
        profile.IsBusy = false;
        profile.TapMode ??= Localization.Strings.Gg();
        profile.RouteTitle ??= Localization.Strings.f();
        computeAction = MenuAction.Create(Localization.Strings.PlannerCompute(), ComputeRoute, true);
        orderAction = MenuAction.Create(Localization.Strings.PlannerOrder(), () => { OrderWaypoints(); ComputeRoute(); });
        saveAction = MenuAction.Create(Localization.Strings.PlannerSave(), () => SaveRoute());
        sendToWatchAction = MenuAction.Create(Localization.Strings.PlannerToWatch(), SendRouteToWatch);
        Control header = CreateHeader(Localization.Strings.fU(), Localization.Strings.PlannerSubtitle(), new[] { computeAction, orderAction, saveAction, sendToWatchAction, MenuAction.Create(Localization.Strings.PlannerFromBeacon(), ToggleBeaconStart, false, true) });

        string[] modes = { Localization.Strings.Gg(), Localization.Strings.GH(), Localization.Strings.GI() };
        mapView = CreateMap(Localization.Strings.PlannerMap());
        LoadLayers(mapView, Localization.Strings.PlannerMap());
        // The tap switch follows AddPointFromMap, which moves from start to end after a start is set.
        mapView.Model.SubscribeMapTapped(point =>
        {
            AddPointFromMap(point);
            tapSwitch.SetSelectedIndex(Array.IndexOf(modes, profile.TapMode));
        });
        mapView.Model.SetView(profile.Start ?? new GeoPoint(3.235, 101.887), 13);

        // Decimal degrees read back to the same place, so the restored boxes keep the legs.
        string Text(GeoPoint? point) => point?.ToString() ?? Localization.Strings.f();
        startBox = Palette.CreateTextBox(profile.StartsAtBeacon ? Localization.Strings.f() : Text(profile.Start), Localization.Strings.CoordinateWatermark());
        endBox = Palette.CreateTextBox(Text(profile.End), Localization.Strings.CoordinateWatermark());
        waypointBox = Palette.CreateTextBox(Localization.Strings.f(), Localization.Strings.CoordinateWatermark());
        startLabel = Palette.CreateText(Localization.Strings.f(), Palette.TextMuted, 12);
        endLabel = Palette.CreateText(Localization.Strings.f(), Palette.TextMuted, 12);
        waypointLabel = Palette.CreateText(Localization.Strings.f(), Palette.TextMuted, 12);
        beaconStartLabel = Palette.CreateText(Localization.Strings.f(), Palette.TextMuted, 12.5);
        waypointHeader = Palette.CreateCaption(Localization.Strings.f());
        pointList = new StackPanel { Spacing = 4 };
        legPanel = new StackPanel { Spacing = 8 };
        savedFilesPanel = new StackPanel { Spacing = 4 };
        startBox.TextChanged += delegate { OnPlannerBoxChanged(); };
        endBox.TextChanged += delegate { OnPlannerBoxChanged(); };
        waypointBox.TextChanged += delegate { UpdateCoordinateLabel(waypointBox, waypointLabel); };
        var addButton = new ActionButton(Localization.Strings.PlannerAdd(), false, 64);
        addButton.Clicked += delegate
        {
            if (UpdateCoordinateLabel(waypointBox, waypointLabel) is { } point) AppendPoint(point);
        };
        var typedRow = new Grid { ColumnDefinitions = new ColumnDefinitions(Localization.Strings.DF()), ColumnSpacing = 8, Children = { waypointBox, addButton } };
        Grid.SetColumn(addButton, 1);

        tapSwitch = new SegmentedControl(modes, Array.IndexOf(modes, profile.TapMode), 32, 12) { selectedBackgrounds = new[] { Palette.Amber, Palette.Amber, Palette.Amber }, selectedForegrounds = new[] { Palette.DarkAmber, Palette.DarkAmber, Palette.DarkAmber } };
        tapSwitch.Refresh();
        tapSwitch.AddSelectionChanged(index => profile.TapMode = modes[index]);
        var preferSwitch = new SegmentedControl(new[] { Localization.Strings.PreferTrails(), Localization.Strings.PreferShortest(), Localization.Strings.PreferRoads() }, (int)profile.Preference, 32, 12) { selectedBackgrounds = new[] { Palette.AccentCyan, Palette.AccentCyan, Palette.AccentCyan }, selectedForegrounds = new[] { Palette.TealDeep, Palette.TealDeep, Palette.TealDeep } };
        preferSwitch.Refresh();
        preferSwitch.AddSelectionChanged(index =>
        {
            profile.Preference = (Prefer)index;
            profile.Legs = null;
            RefreshPlanner();
        });
        TextBox titleBox = Palette.CreateTextBox(profile.RouteTitle, Localization.Strings.PlannerTitle());
        titleBox.MaxLength = 24;
        titleBox.TextChanged += delegate { profile.RouteTitle = titleBox.Text ?? Localization.Strings.f(); };

        var side = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 0, 10, 0),
            Children =
            {
                WrapInCard(new StackPanel { Spacing = 6, Children = { CreateSectionTitle(Localization.Strings.Gq()), startBox, startLabel, beaconStartLabel } }),
                WrapInCard(new StackPanel { Spacing = 6, Children = { CreateSectionTitle(Localization.Strings.GR()), endBox, endLabel } }),
                WrapInCard(new StackPanel { Spacing = 6, Children = { waypointHeader, typedRow, waypointLabel, pointList } }),
                WrapInCard(new StackPanel { Spacing = 6, Children = { CreateSectionTitle(Localization.Strings.PlannerTapSets()), tapSwitch, CreateSectionTitle(Localization.Strings.PlannerPrefer()), preferSwitch, titleBox } }),
                legPanel,
                savedFilesPanel
            }
        };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions(Localization.Strings.gl()), ColumnSpacing = 16 };
        row.Children.Add(mapView);
        sideScroller = new ScrollViewer { Width = 380, Content = side };
        Grid.SetColumn(sideScroller, 1);
        row.Children.Add(sideScroller);
        ShowPanelPage(header, row);

        NormalizeLabels();
        RebuildPointList();
        RebuildSavedFiles();
        RefreshPlanner();
        RebuildSegmentList();
        SetStatus(Localization.Strings.PlannerHint(), false);
    }

    /// <summary>A start or end that moves drops the legs, as a changed waypoint does.</summary>
    private void OnPlannerBoxChanged()
    {
        GeoPoint? start = profile.Start, end = profile.End;
        RefreshPlanner();
        static bool Moved(GeoPoint? from, GeoPoint? to) => from.HasValue != to.HasValue || from.HasValue && CoordinateParser.Distance(from.Value, to.Value) >= 1;
        if (profile.Legs != null && (Moved(start, profile.Start) || Moved(end, profile.End)))
        {
            profile.Legs = null;
            RefreshPlanner();
        }
    }

    /// <summary>The point typed in the box; the label shows it, or the reason it was not read.</summary>
    private GeoPoint? UpdateCoordinateLabel(TextBox box, TextBlock label)
    {
        string text = (box.Text ?? Localization.Strings.f()).Trim();
        GeoPoint? point = text.Length > 0 ? CoordinateParser.Parse(text) : null;
        label.IsVisible = text.Length > 0;
        label.Text = point?.ToString() ?? Localization.Strings.CoordinateNotRead();
        label.Foreground = point.HasValue ? Palette.TextMuted : Palette.Red;
        return point;
    }

    private void AfterWaypointsChanged()
    {
        profile.Legs = null;
        NormalizeLabels();
        RebuildPointList();
        RefreshPlanner();
    }

    private void RemoveWaypoint(int index)
    {
        profile.Waypoints.RemoveAt(index);
        AfterWaypointsChanged();
    }

    /// <summary>Moves the waypoint one place up (-1) or down (+1); past either end nothing moves.</summary>
    private void MoveWaypoint(int index, int direction)
    {
        int other = index + direction;
        if (other < 0 || other >= profile.Waypoints.Count)
        {
            return;
        }
        (profile.Waypoints[index], profile.Waypoints[other]) = (profile.Waypoints[other], profile.Waypoints[index]);
        AfterWaypointsChanged();
    }

    private void ApplySegmentEdit() => CommitSegment(true);

    private void RemoveLastDrawnPoint()
    {
        if (profile.DrawnPoints.Count > 0)
        {
            profile.DrawnPoints.RemoveAt(profile.DrawnPoints.Count - 1);
        }
        UpdateSegmentStatus();
        RedrawMap();
    }

    private void CancelSegmentEdit() => CommitSegment(false);

    private Control WrapInCard(StackPanel content) => Palette.CreateCard(content, new Thickness(12));

    /// <summary>The waypoints in the order that makes the straight path from start to end shortest.</summary>
    private void OrderWaypoints()
    {
        IEnumerable<List<PlannerWaypoint>> Orders(List<PlannerWaypoint> items) => items.Count == 0
            ? new[] { new List<PlannerWaypoint>() }
            : items.SelectMany(first => Orders(items.Where(item => item != first).ToList()).Select(rest => rest.Prepend(first).ToList()));
        double Length(List<PlannerWaypoint> order)
        {
            var points = order.Select(item => item.Point).Prepend(profile.Start.Value).Append(profile.End.Value).ToList();
            return Enumerable.Range(1, points.Count - 1).Sum(i => CoordinateParser.Distance(points[i - 1], points[i]));
        }
        profile.Waypoints = Orders(profile.Waypoints).MinBy(Length);
        AfterWaypointsChanged();
    }

    /// <summary>
    /// Plans the legs over the ways of the points' box. Ways and heights that arrive later plan the route
    /// again, as long as it is still the one planned last and has no hand-drawn leg.
    /// </summary>
    private void ComputeRoute()
    {
        List<GeoPoint> points = BuildPathPoints();
        // The box reaches 0.01° (about a kilometre) past the points, so ways around them count.
        Action arrived = () => Dispatcher.UIThread.Post(() =>
        {
            if (profile.Legs != null && profile.Legs == plannedLegs && !plannedLegs.Any(leg => leg.IsManual)) ComputeRoute();
        });
        List<MapWay> ways = WayIndex.Query(points.Min(p => p.Lat) - 0.01, points.Min(p => p.Lon) - 0.01, points.Max(p => p.Lat) + 0.01, points.Max(p => p.Lon) + 0.01, arrived);
        profile.Legs = plannedLegs = Router.Plan(points, ways, profile.Preference, point => MapData.HeightAt(point, arrived), out profile.Climb);
        RebuildSegmentList();
        RefreshPlanner();
        FitMapToRoute();
        SetStatus(Localization.Strings.PlannerRouted(), false);
    }

    /// <summary>Writes the route as a GPX file into the data folder, where the Routes page lists it.</summary>
    private string SaveRoute()
    {
        string title = BuildTitle();
        string name = string.Concat(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + Localization.Strings.Fs();
        string path = Path.Combine(PlatformPaths.RoutesFolder, name);
        Directory.CreateDirectory(PlatformPaths.RoutesFolder);
        File.WriteAllText(path, BuildGpx(title));
        if (!profile.SavedFiles.Contains(name))
        {
            profile.SavedFiles.Add(name);
        }
        RebuildSavedFiles();
        SetStatus(Localization.Strings.PlannerSaved() + path, false);
        return path;
    }

    /// <summary>Saves the route, then copies the file into the watch's route folder; without a watch it says so.</summary>
    private async void SendRouteToWatch()
    {
        AttachedWatch current = session;
        if (!HasWatchOrSay(current))
        {
            return;
        }
        string path = SaveRoute();
        // Busy while the file goes over: compute, save and import wait.
        profile.IsBusy = true;
        RefreshPlanner();
        try
        {
            await current.SendAsync(new[] { Localization.Strings.WatchRoutesFolder() }, path, Path.GetFileName(path), delegate { });
            SetStatus(Localization.Strings.PlannerSent() + Path.GetFileName(path), false);
        }
        catch (Exception error)
        {
            SetStatus(Localization.Strings.PlannerNotSent() + error.Message, true);
        }
        profile.IsBusy = false;
        RefreshPlanner();
    }

    /// <summary>
    /// Starts the route from the beacon's last position (the beacon id of the Beacon page, its
    /// aggregate's last fix), or from the start box again.
    /// </summary>
    private async void ToggleBeaconStart()
    {
        profile.StartsAtBeacon = !profile.StartsAtBeacon;
        profile.BeaconPosition = null;
        profile.BeaconId = ConfigFile.ReadSetting(Localization.Strings.cw()) is { } id && Regex.IsMatch(id, Localization.Strings.cX()) ? id : null;
        profile.Legs = null;
        RefreshPlanner();
        if (!profile.StartsAtBeacon || profile.BeaconId == null)
        {
            return;
        }
        try
        {
            var last = (await FetchBeaconAsync(profile.BeaconId))?[Localization.Strings.gV()] as JsonObject;
            if (!double.IsNaN(GetNumber(last, Localization.Strings.gX())))
            {
                profile.BeaconPosition = new GeoPoint(GetNumber(last, Localization.Strings.gX()), GetNumber(last, Localization.Strings.gx()));
                mapView.Model.CenterOn(profile.BeaconPosition.Value);
            }
        }
        catch (Exception error)
        {
            SetStatus(Localization.Strings.PlannerNoBeacon() + error.Message, true);
        }
        RefreshPlanner();
    }
}
