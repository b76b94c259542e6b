/*
 * Builds the window's three views (a route library list with a details card, a route-file list
 * with a route map, and an activity list with an activity map) and fills each list from files,
 * settings or the loaded session. Each Build… method puts a header of menu actions above shared
 * controls, wires item-list events and then calls the matching loader. When a loader replaces a
 * list's ItemsSource, it also sets the status line. The two map drawers clear the map's lines and
 * markers, draw the current selection, and always finish by invoking ViewChanged so the map
 * redraws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using App.Map;
using Localization;
using CalnoRiaInstaller.Field;

namespace App;

public sealed partial class MainWindow : Window
{
    /// <summary>Put a header above the shared list and its status line.</summary>
    private void BuildLayout(Control header)
    {
        // The list and the status line are created new on every call, so a view built with this
        // method starts with no handlers from an earlier view attached to the list.
        itemList = new ListBox
        {
            Background = Palette.Surface,
            ItemTemplate = CreateItemTemplate(),
        };
        statusText = Palette.CreateCaption(Strings.f());
        // Header sits in row 0 by default; the list card and status line are placed in rows 1 and
        // 2 below.
        var grid = new Grid { RowDefinitions = new RowDefinitions(Strings.DK()) };
        var card = Palette.CreateCard(itemList, new Thickness(6));
        grid.Children.Add(header);
        Grid.SetRow(card, 1);
        grid.Children.Add(card);
        Grid.SetRow(statusText, 2);
        grid.Children.Add(statusText);
        contentHost.Content = grid;
        contentHost.Margin = new Thickness(0, 0, 0, 12);
        // The overlay is hidden only after the content has been swapped in.
        loadingOverlay.IsVisible = false;
    }

    private static IDataTemplate CreateItemTemplate()
    {
        // One cached builder renders every ListEntry row, so all lists that use this template look
        // the same.
        return new FuncDataTemplate<ListEntry>(DelegateCache.Instance.BuildListItem, true);
    }

    private void BuildLibraryView()
    {
        // The subtitle names the session's current release (or its name when there is none) only
        // when the session reports an error; with no session, HasError counts as false.
        BuildLayout(CreateHeader(
            Strings.g(),
            ((session?.HasError() ?? false)
                ? Strings.eO() + (session.CurrentRelease()?.a ?? session.Name()) + Strings.Ct()
                : Strings.en()) + Strings.eo(),
            new MenuAction[]
            {
                MenuAction.Create(Strings.eP(), SendMapToWatchAsync, true, false, false),
                MenuAction.Create(Strings.ep(), ExportMapAsync, false, false, false),
                MenuAction.Create(Strings.eQ(), RemoveMapFromWatchAsync, false, true, false),
            }));
        // Double-tapping a row runs OnMapDoubleTapped; the list is filled right after by
        // RefreshMapList.
        itemList.DoubleTapped += OnMapDoubleTapped;
        RefreshMapList();
    }

    private string GetInstalledMapKey()
    {
        // Returns null when there is no session or it has no title; otherwise the setting is keyed
        // by a fixed prefix plus the title, the same key the details view reads for panel.Key.
        if (session?.Title() == null)
        {
            return null;
        }
        return ConfigFile.ReadSetting(Strings.Cz() + session.Title());
    }

    private void RefreshMapList()
    {
        var context = new LibraryCheckContext();
        context.Owner = this;
        context.WatchModel = session?.Model() ?? Strings.Ea();
        // With no routes loaded yet, this only shows a waiting status and starts LoadMapsAsync
        // with the context's RefreshIfOnLibrary and OnLibraryError callbacks, then returns without
        // touching the list.
        if (routes == null)
        {
            SetStatus(Strings.eq(), false);
            LoadMapsAsync(context.RefreshIfOnLibrary, context.OnLibraryError);
            return;
        }
        context.CurrentMapKey = GetInstalledMapKey();
        var entries = new List<ListEntry>();
        // Only manifests that pass context.HasKey reach the Entries lookup below; they are sorted
        // by the context's label, then by display name.
        foreach (Manifest manifest in routes
                     .Where(context.HasKey)
                     .OrderBy(context.GetTag)
                     .ThenBy(DelegateCache.Instance.PlaceDisplayName))
        {
            // The record for the session's search key supplies the size shown in the subtitle.
            Record record = manifest.Entries[context.WatchModel];
            entries.Add(new ListEntry
            {
                Title = manifest.DisplayName,
                Payload = manifest,
                Subtitle = manifest.ResolvePath() + Strings.Dg()
                    + (record.Length / 1048576d).ToString(Strings.cv())
                    + Strings.eR() + manifest.Tag + Strings.er() + manifest.Source,
                Hint = manifest.Key == context.CurrentMapKey ? Strings.eS() : Strings.f(),
                Accent = Palette.Green,
            });
        }
        itemList.ItemsSource = entries;
        // The current manifest is looked up by the same stored root, so the status can name it.
        Manifest current = BackendClient.FindMap(routes, context.CurrentMapKey);
        string status;
        if (entries.Count != 0)
        {
            if (session != null)
            {
                // With a session, the status gives the count and then either the current
                // manifest's display name or, when none is found, one of two texts depending on
                // whether the stored root equals Strings.f().
                status = entries.Count + Strings.es()
                    + (current != null ? current.DisplayName : context.CurrentMapKey == Strings.f() ? Strings.et() : Strings.eT());
            }
            else
            {
                status = entries.Count + Strings.eU();
            }
        }
        else
        {
            status = Strings.eu();
        }
        SetStatus(status, false);
    }

    private void BuildMyWatchView()
    {
        var panel = new DetailsPanel();
        panel.Owner = this;
        // Activation is offered only for an installed session that reports an error and has
        // non-empty status text.
        bool canActivate = session != null && session.HasError() && session.IsInstalled() && GetPendingUpdateVersion().Length > 0;
        var actions = new List<MenuAction>();
        if (canActivate)
        {
            actions.Add(MenuAction.Create(Strings.eV(), panel.UpdateFlow, true, false, false));
        }
        // The label of the manage action depends on canActivate; its third argument is the
        // opposite of canActivate.
        actions.Add(MenuAction.Create(canActivate ? Strings.da() : Strings.dB(), panel.InstallFlow, !canActivate, false, false));
        actions.Add(MenuAction.Create(Strings.ev(), panel.ActivateFlow, false, false, false));
        actions.Add(MenuAction.Create(Strings.eW(), panel.LogsFlow, false, true, false));
        actions.Add(MenuAction.Create(Strings.ew(), panel.RefreshDetails, false, true, false));
        actions.Add(MenuAction.Create(Strings.eX(), panel.ResetDetails, false, true, false));
        Control header = CreateHeader(Strings.DV(), Strings.ex(), actions.ToArray());
        panel.Grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(Strings.eY()),
            RowSpacing = 22,
            ColumnSpacing = 10,
        };
        // Rows are added in order from index 0, so the order of the AddRow calls below is the
        // order shown on the card.
        panel.RowIndex = 0;
        AttachedWatch current = session;
        panel.AddRow(
            Strings.ey(),
            current == null
                ? Strings.ez()
                : (current.CurrentRelease()?.a ?? current.Channel()) + (current.CanInstall() ? Strings.eZ() : Strings.f()),
            current == null ? Palette.Amber : Palette.TextPrimary);
        panel.AddRow(
            Strings.FA(),
            current != null
                ? (current.Title() ?? Strings.EI()) + Strings.Fa() + (current.Version() ?? Strings.aQ()) + Strings.Dg() + current.Platform()
                : Strings.FB(),
            Palette.TextPrimary);
        // Path is read from settings under a prefix plus the session title, and it decides the
        // text and colour of the next row.
        panel.Path = current?.Title() != null ? ConfigFile.ReadSetting(Strings.aC() + current.Title()) : null;
        // The returned row is kept on the panel as VersionText, so work started later on the panel
        // can refer to it.
        panel.VersionText = panel.AddRow(
            Strings.Fb(),
            current == null ? Strings.FB() : panel.Path == null ? Strings.Fc() : Strings.FC(),
            panel.Path == null ? Palette.Amber : Palette.TextMuted);
        panel.Key = current?.Title() != null ? ConfigFile.ReadSetting(Strings.Cz() + current.Title()) : null;
        panel.DetailText = panel.AddRow(
            Strings.FD(),
            current == null ? Strings.FB() : panel.Key == null ? Strings.FE() : panel.Key == Strings.f() ? Strings.Fd() : panel.Key,
            Palette.TextPrimary);
        string target = GetTargetVersion();
        string updateText;
        // The update row is chosen in order: no session, not installed, no target version (the
        // warning flag picks the text), target already met, or target newer than the device, which
        // also shows installedVersion.
        if (current == null)
        {
            updateText = Strings.FB();
        }
        else if (!current.IsInstalled())
        {
            updateText = Strings.Fh();
        }
        else if (target == null)
        {
            updateText = catalogFailed ? Strings.FH() : Strings.Fg();
        }
        else if (!NeedsUpdate())
        {
            updateText = Strings.DG() + target + Strings.FF();
        }
        else
        {
            updateText = Strings.DG() + target + Strings.Ff() + installedVersion + Strings.FG();
        }
        panel.AddRow(
            Strings.Fe(),
            updateText,
            target != null && NeedsUpdate() ? Palette.Amber : target != null ? Palette.Green : Palette.TextMuted);
        panel.AddRow(Strings.FI(), Strings.DG() + PlatformPaths.AssemblyVersion + Strings.Dg() + PlatformPaths.DescribeSystem(), Palette.TextMuted);

        var layout = new StackPanel { Spacing = 0 };
        layout.Children.Add(header);
        layout.Children.Add(Palette.CreateCard(panel.Grid, new Thickness(22)));
        contentHost.Content = layout;
        contentHost.Margin = new Thickness(0);
        loadingOverlay.IsVisible = false;
        // The display name is loaded on a thread-pool task, only when there is a session and a
        // stored path.
        if (current != null && panel.Path != null)
        {
            Task.Run(() => panel.LoadDisplayName());
        }
        // With a key stored, the detail text is updated at once if routes are loaded; otherwise
        // LoadMapsAsync runs first and its errors go to a handler named IgnoreError.
        if (!string.IsNullOrEmpty(panel.Key))
        {
            if (routes != null)
            {
                panel.UpdateDetailText();
                return;
            }
            LoadMapsAsync(panel.UpdateDetailText, DelegateCache.Instance.IgnoreError);
        }
    }

    private void BuildRoutesView()
    {
        Control header = CreateHeader(Strings.aB(), Strings.Fi(), new MenuAction[]
        {
            MenuAction.Create(Strings.FJ(), ReloadRoutes, true, false, false),
            MenuAction.Create(Strings.Fj(), ImportRouteFilesAsync, false, false, false),
            MenuAction.Create(Strings.FK(), DeleteRouteAsync, false, false, false),
            MenuAction.Create(Strings.Fk(), ShareRouteAsync, false, true, false),
            MenuAction.Create(Strings.FL(), SendRouteToWatchAsync, false, true, false),
            MenuAction.Create(Strings.Fl(), ImportActivityAsync, false, true, true),
        });
        routeMap = CreateMap(Strings.cT());
        BuildPanelLayout(header, routeMap, Strings.cT());
        // The handler is attached before the list is filled, so the selections made below raise
        // OnRouteSelectionChanged.
        itemList.SelectionChanged += OnRouteSelectionChanged;
        // Starting centre and zoom level for the route map until a route is drawn.
        routeMap.Model.SetView(new GeoPoint(3.24, 101.88), 11);
        ReloadFileList();
        // Selects the first file only when the reload left nothing selected.
        if (itemList.ItemCount > 0 && itemList.SelectedIndex < 0)
        {
            itemList.SelectedIndex = 0;
        }
    }

    /// <summary>Draw the selected route file, its waypoints and its ends on the route map.</summary>
    private void DrawSelectedRoute()
    {
        if (routeMap is null)
        {
            return;
        }
        MapView map = routeMap.Model;
        // Lines and markers are cleared first, so no selection or a file that fails to parse
        // leaves an empty map.
        map.Lines.Clear();
        map.Markers.Clear();
        string path = GetSelectedTag<string>();
        if (path != null)
        {
            try
            {
                TrackSession track = GpxFile.Read(path, out _);
                List<GeoPoint> points = track.Points.Select(DelegateCache.Instance.TrackPointToGeoPoint).ToList();
                // A route with fewer than two points draws nothing: no line, no waypoints and no
                // end markers.
                if (points.Count > 1)
                {
                    map.Lines.Add(new MapPolyline
                    {
                        Points = points,
                        Color = 0xFF00E5FFu,
                        Width = 4f,
                        Label = track.Name,
                    });
                    foreach (var waypoint in track.Waypoints)
                    {
                        map.Markers.Add(new MapMarker
                        {
                            Position = new GeoPoint(waypoint.Lat, waypoint.Lon),
                            Kind = MarkerKind.Dot,
                            Label = waypoint.Label,
                        });
                    }
                    // Start and end markers go on the first and last converted track points.
                    map.Markers.Add(new MapMarker { Position = points[0], Kind = MarkerKind.Start });
                    map.Markers.Add(new MapMarker { Position = points[points.Count - 1], Kind = MarkerKind.End });
                    map.FitBounds(points, 0.1, 16);
                }
            }
            catch
            {
            }
        }
        // Runs on every path after the null check, so the map redraws even when it was only
        // cleared.
        map.ViewChanged.Invoke();
    }

    /// <summary>List the route files kept in the data folder.</summary>
    private void ReloadFileList()
    {
        var filter = new ItemKeyFilter();
        // Creating the folder first keeps GetFiles from failing when the data folder does not
        // exist yet.
        Directory.CreateDirectory(PlatformPaths.RoutesFolder);
        var entries = new List<ListEntry>();
        foreach (string file in Directory.GetFiles(PlatformPaths.RoutesFolder, Strings.FM())
                     .OrderBy(DelegateCache.Instance.GetFileNameOnly))
        {
            try
            {
                TrackSession track = GpxFile.Read(file, out _);
                // Distance is divided by 1000 before formatting; for example, 12345 becomes 12.345.
                string distance = (track.Distance / 1000d).ToString(Strings.Fm()) + Strings.cW();
                // The bracketed range of MinHeight and MaxHeight is added only when HasHeights is set.
                string range = track.HasHeights
                    ? Strings.FN() + track.MinHeight.ToString(Strings.BK()) + Strings.Fn() + track.MaxHeight.ToString(Strings.BK()) + Strings.FO()
                    : Strings.f();
                string waypoints = track.Waypoints.Count > 0
                    ? Strings.Dg() + track.Waypoints.Count + Strings.Fo() + (track.Waypoints.Count == 1 ? Strings.f() : Strings.FP())
                    : Strings.f();
                entries.Add(new ListEntry
                {
                    Title = track.Name,
                    Payload = file,
                    Subtitle = distance + range + waypoints,
                    Hint = ConfigFile.ReadSetting(Strings.Fp() + Path.GetFileName(file)) != null ? Strings.FQ() : Strings.f(),
                    Accent = Palette.Green,
                });
            }
            catch
            {
                // A file that fails to parse still gets a red row with its path as payload, so it
                // stays listed and selectable.
                entries.Add(new ListEntry
                {
                    Title = Path.GetFileNameWithoutExtension(file),
                    Subtitle = Strings.Fq(),
                    Payload = file,
                    Hint = Strings.FR(),
                    Accent = Palette.Red,
                });
            }
        }
        // The selected path is read before ItemsSource is replaced, because replacing the source
        // drops the old selection.
        filter.Key = GetSelectedTag<string>();
        itemList.ItemsSource = entries;
        if (filter.Key != null)
        {
            int index = entries.FindIndex(filter.Matches);
            if (index >= 0)
            {
                itemList.SelectedIndex = index;
            }
        }
        DrawSelectedRoute();
        SetStatus(entries.Count != 0 ? entries.Count + Strings.Fr() : Strings.FS(), false);
    }

    /// <summary>Copy route files into the data folder, numbering names that are already taken.</summary>
    internal void ImportFiles(IEnumerable<string> paths)
    {
        Directory.CreateDirectory(PlatformPaths.RoutesFolder);
        int imported = 0;
        foreach (string source in paths)
        {
            try
            {
                // Each file is parsed before copying, so a file that throws is reported and never
                // copied, and the loop moves on to the next one.
                GpxFile.Read(source, out _);
                string target = Path.Combine(PlatformPaths.RoutesFolder, Path.GetFileName(source));
                int suffix = 2;
                // A taken name is retried with a counter starting at 2 and the suffix text from
                // Strings.Fs(), so if both the plain name and counter 2 exist, counter 3 is used.
                while (File.Exists(target))
                {
                    target = Path.Combine(
                        PlatformPaths.RoutesFolder,
                        Path.GetFileNameWithoutExtension(source) + Strings.ay() + suffix + Strings.Fs());
                    suffix++;
                }
                File.Copy(source, target);
                imported++;
                if (currentStep == Step.Routes)
                {
                    AddLayer(routeMap, Strings.cT(), target);
                }
            }
            catch (Exception ex)
            {
                SetStatus(Path.GetFileName(source) + Strings.ck() + ex.Message, true);
            }
        }
        // The list is reloaded only while the routes step is showing and a file was copied, so an
        // error stays in the status line.
        if (currentStep == Step.Routes && imported > 0)
        {
            ReloadFileList();
        }
        if (imported > 0)
        {
            SetStatus(Strings.FT() + imported + Strings.Ft() + (imported == 1 ? Strings.f() : Strings.FP()) + Strings.Y(), false);
        }
    }

    private void BuildActivitiesView()
    {
        Control header = CreateHeader(Strings.DT(), Strings.FU(), new MenuAction[]
        {
            MenuAction.Create(Strings.Fu(), SyncActivitiesAsync, true, false, false),
            MenuAction.Create(Strings.FV(), ExportRoute, false, false, false),
            MenuAction.Create(Strings.Fv(), ResolveBeaconsAsync, false, false, false),
            MenuAction.Create(Strings.FW(), DelegateCache.Instance.OpenActivityFolder, false, true, false),
        });
        activityMap = CreateMap(Strings.ct());
        BuildPanelLayout(header, activityMap, Strings.ct());
        // The activity map starts at the same centre and zoom as the route map.
        activityMap.Model.SetView(new GeoPoint(3.24, 101.88), 11);
        itemList.SelectionChanged += OnActivitySelectionChanged;
        itemList.DoubleTapped += OnActivityDoubleTappedAsync;
        // When demoActivities is set, sample data is loaded instead and the folder scan and
        // initialization below are skipped.
        if (demoActivities)
        {
            LoadSampleData();
            return;
        }
        LoadActivityList(null);
        // StartActivitySync runs only when lastSyncedWatch differs from the session's title, or its name
        // when the title is null.
        if (session != null && lastSyncedWatch != (session.Title() ?? session.Name()))
        {
            StartActivitySync();
        }
    }

    /// <summary>List the recorded activities found in the scan folder.</summary>
    private void LoadActivityList(string status = null)
    {
        var entries = new List<ListEntry>();
        // FitFile.ReadFolder yields one path and reading pair per file in the scan folder, and a null
        // reading marks a file that could not be read.
        foreach ((string path, Reading reading) in FitFile.ReadFolder(scanDirectory))
        {
            string fileName = Path.GetFileName(path);
            if (reading == null)
            {
                entries.Add(new ListEntry
                {
                    Title = Path.GetFileNameWithoutExtension(path),
                    Subtitle = Strings.Fw(),
                    Payload = new EntryWrapper { FilePath = path },
                    Hint = Strings.FR(),
                    Accent = Palette.Red,
                });
            }
            else
            {
                entries.Add(CreateListRow(
                    new EntryWrapper { FilePath = path, Reading = reading },
                    ConfigFile.ReadSetting(Strings.FX() + fileName) != null));
            }
        }
        itemList.ItemsSource = entries;
        // The linked count goes into the default status text.
        int linked = entries.Count(DelegateCache.Instance.HasLinkedSource);
        string text = status;
        // A status passed in replaces the default count or empty-folder text.
        if (status == null)
        {
            if (entries.Count != 0)
            {
                text = entries.Count + Strings.Fx() + linked + Strings.FY();
            }
            else
            {
                // An empty folder shows different text depending on whether a session exists.
                text = session == null ? Strings.FZ() : Strings.Fy();
            }
        }
        SetStatus(text, false);
    }

    /// <summary>Draw the selected activity's track on the activity map.</summary>
    private void DrawSelectedActivity()
    {
        if (activityMap is null)
        {
            return;
        }
        MapView map = activityMap.Model;
        map.Lines.Clear();
        map.Markers.Clear();
        Reading reading = GetSelectedTag<EntryWrapper>()?.Reading;
        // Draws only when reading.HasTrack() returns true for the selected entry; otherwise the map stays
        // cleared.
        if (reading != null && reading.HasTrack())
        {
            List<GeoPoint> points = reading.Samples.Select(DelegateCache.Instance.SampleToGeoPoint).ToList();
            map.Lines.Add(new MapPolyline
            {
                Points = points,
                Color = 0xFF00E5FFu,
                Width = 4f,
                Label = reading.DisplayName(),
            });
            map.Markers.Add(new MapMarker { Position = points[0], Kind = MarkerKind.Start });
            map.Markers.Add(new MapMarker { Position = points[points.Count - 1], Kind = MarkerKind.End });
            map.FitBounds(points, 0.1, 16);
        }
        map.ViewChanged.Invoke();
    }

    /// <summary>One line of start time, distance, duration and the optional extra figure.</summary>
    private static string DescribeActivity(Reading reading)
    {
        var parts = new List<string>();
        if (reading.Start.HasValue)
        {
            // The start time is converted to local time and formatted with the invariant culture.
            parts.Add(reading.Start.Value.ToLocalTime().ToString(Strings.Fz(), CultureInfo.InvariantCulture));
        }
        parts.Add((reading.Distance / 1000d).ToString(Strings.Fm()) + Strings.cW());
        if (reading.Duration > 0)
        {
            // Durations of 3600 seconds or more use the hour format and suffix; for example, 4000
            // seconds takes the hour format and 900 seconds the shorter one.
            bool hours = reading.Duration >= 3600;
            parts.Add(TimeSpan.FromSeconds(reading.Duration).ToString(hours ? Strings.fa() : Strings.fA(), CultureInfo.InvariantCulture)
                + (hours ? Strings.fb() : Strings.fB()));
        }
        // The extra figure appears only when it has a value greater than zero.
        if (reading.Ascent.HasValue && reading.Ascent.Value > 0)
        {
            parts.Add(Strings.fC() + reading.Ascent.Value.ToString(Strings.BK()) + Strings.FO());
        }
        // Only the parts that were added are joined, so missing values leave no empty separators.
        return string.Join(Strings.Dg(), parts);
    }
}
