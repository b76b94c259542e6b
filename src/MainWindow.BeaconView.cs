using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using App.Map;
using CalnoRiaInstaller.Field;

namespace App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// True only when a paired device has a name and a setting exists under the key formed by ge()
    /// plus that name.
    /// </summary>
    private bool HasSelectedRoute()
    {
        return pairedDevice?.Name != null && ConfigFile.ReadSetting(Localization.Strings.ge() + pairedDevice.Name) != null;
    }

    private Task ShowInfoDialogAsync(string message)
    {
        return Dialogs.ShowChoiceAsync(this, Localization.Strings.gF(), message, new[] { Localization.Strings.gf() });
    }

    /// <summary>
    /// Must run before any polling, since ApplyRouteData dereferences the cards, map and list
    /// created here.
    /// </summary>
    private void BuildBeaconView()
    {
        loadingOverlay.IsVisible = false;
        // In update mode the route id is a fixed string; otherwise it is read from settings, and
        // an id that fails the cX() pattern is discarded so it never reaches a URL.
        currentRouteId = demoBeacon ? Localization.Strings.eM() : ConfigFile.ReadSetting(Localization.Strings.cw());
        if (currentRouteId != null && !Regex.IsMatch(currentRouteId, Localization.Strings.cX()))
        {
            currentRouteId = null;
        }
        // A negative chosenSessionIndex is what lets ApplyRouteData rebuild the map layers.
        chosenSessionIndex = -1;
        firstLoad = true;
        MenuAction recordAction = MenuAction.Create(Localization.Strings.gG() + (isFollowing ? Localization.Strings.gH() : Localization.Strings.gg()), ToggleFollowing, false, false, false);
        var moreAction = new MenuAction
        {
            Label = Localization.Strings.gh(),
            IsSelected = true,
            ChildrenProvider = BuildMenuItems,
        };
        Control header = CreateHeader(Localization.Strings.DU(), Localization.Strings.gI(), new[] { recordAction, moreAction, MenuAction.Create(Localization.Strings.gi(), ShowHelp, false, true, false) });
        // Kept so the record action's button can be reached later.
        followButton = recordAction.button;
        statusCard = new InfoCard(Localization.Strings.gJ());
        positionCard = new InfoCard(Localization.Strings.gj());
        elevationCard = new InfoCard(Localization.Strings.gK());
        distanceCard = new InfoCard(Localization.Strings.gk());
        var statsPanel = new UniformGrid { Columns = 4 };
        // The negative right margin cancels the 12-unit right margin given to each card below, so
        // the last card lines up with the panel edge.
        statsPanel.Margin = new Thickness(0, 0, -12, 16);
        foreach (InfoCard card in new[] { statusCard, positionCard, elevationCard, distanceCard })
        {
            card.Margin = new Thickness(0, 0, 12, 0);
            card.Update(Localization.Strings.FB(), Localization.Strings.f(), Palette.TextMuted);
            statsPanel.Children.Add(card);
        }
        beaconMap = CreateMap(Localization.Strings.cU());
        LoadLayers(beaconMap, Localization.Strings.cU());
        // Every zoom change on the map calls StopFollowing.
        beaconMap.Model.SubscribeZoomChanged(StopFollowing);
        beaconMap.Model.SetView(new GeoPoint(3.235, 101.887), 13);
        itemList = new ListBox
        {
            Background = Palette.Surface,
            ItemTemplate = CreateItemTemplate(),
        };
        itemList.SelectionChanged += OnSessionSelectionChanged;
        var left = new DockPanel();
        left.Children.Add(CreateSectionTitle(Localization.Strings.gL()));
        left.Children.Add(itemList);
        Border picker = Palette.CreateCard(left, new Thickness(8));
        // The cast relies on CreateCard putting the DockPanel in Child; docking the title to the
        // top lets the list fill the rest.
        DockPanel.SetDock(((DockPanel)picker.Child!).Children[0], Dock.Top);
        var pickRow = new Grid { ColumnDefinitions = new ColumnDefinitions(Localization.Strings.gl()), ColumnSpacing = 16 };
        pickRow.Children.Add(beaconMap);
        Grid.SetColumn(picker, 1);
        pickRow.Children.Add(picker);

        statusText = Palette.CreateCaption(Localization.Strings.f());
        var bodyPanel = new Grid { RowDefinitions = new RowDefinitions(Localization.Strings.gM()), RowSpacing = 0 };
        bodyPanel.Children.Add(header);
        Grid.SetRow(statsPanel, 1);
        bodyPanel.Children.Add(statsPanel);
        Grid.SetRow(pickRow, 2);
        bodyPanel.Children.Add(pickRow);
        Grid.SetRow(statusText, 3);
        bodyPanel.Children.Add(statusText);
        contentHost.Content = bodyPanel;

        // Demo mode returns before any timer is created, so sample data is rendered once and not
        // refreshed.
        if (demoBeacon)
        {
            LoadDemoData();
            return;
        }

        if (currentRouteId == null)
        {
            SetStatus(Localization.Strings.gm(), false);
            return;
        }

        // Stopping the old timer first keeps repeated layout builds from leaving two timers
        // ticking.
        countdownTimer?.Stop();
        countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        countdownTimer.Tick += OnPollTimerTick;
        countdownTimer.Start();
        // The first poll starts now instead of waiting a full interval; the task is not awaited.
        _ = PollAsync();
    }

    private static TextBlock CreateSectionTitle(string text)
    {
        TextBlock title = Palette.CreateCaption(text);
        title.Margin = new Thickness(4, 8, 0, 4);
        return title;
    }

    private string GetBeaconPageUrl()
    {
        return Localization.Strings.gN() + currentRouteId;
    }

    private void OpenBeaconPage()
    {
        if (currentRouteId == null)
        {
            SetStatus(Localization.Strings.gn(), true);
            return;
        }
        PlatformPaths.OpenUrl(GetBeaconPageUrl());
    }

    private void OpenShareLink()
    {
        if (currentRouteId == null)
        {
            SetStatus(Localization.Strings.gn(), true);
            return;
        }
        // The full route URL, prefixed with go(), is escaped as one data component and appended to
        // gO().
        PlatformPaths.OpenUrl(Localization.Strings.gO() + Uri.EscapeDataString(Localization.Strings.go() + GetBeaconPageUrl()));
    }

    /// <summary>
    /// Picks one unit by size. 3725 s gives 1 from 3725/3600, then 125/60 = 2, so "1" + gp() + "2"
    /// + gQ(); 90000 s gives whole days only; 0, 1 or a negative value all give gR().
    /// </summary>
    private static string FormatDuration(long seconds)
    {
        if (seconds >= 60)
        {
            if (seconds >= 3600)
            {
                if (seconds >= 86400)
                {
                    return seconds / 86400 + Localization.Strings.gP();
                }
                return seconds / 3600 + Localization.Strings.gp() + seconds % 3600 / 60 + Localization.Strings.gQ();
            }
            return seconds / 60 + Localization.Strings.gQ();
        }
        if (seconds > 1)
        {
            return seconds + Localization.Strings.gq();
        }
        return Localization.Strings.gR();
    }

    private static double GetNumber(JsonObject data, string key)
    {
        return ToDouble(data?[key]);
    }

    /// <summary>
    /// Non-values (objects, arrays, missing keys) and values of no numeric type become NaN, so
    /// callers test with IsNaN instead of catching.
    /// </summary>
    private static double ToDouble(JsonNode node)
    {
        if (node is not JsonValue value)
        {
            return double.NaN;
        }
        if (value.TryGetValue(out double number))
        {
            return number;
        }
        if (value.TryGetValue(out long longValue))
        {
            return longValue;
        }
        if (value.TryGetValue(out int intValue))
        {
            return intValue;
        }
        if (value.TryGetValue(out decimal decimalValue))
        {
            return (double)decimalValue;
        }
        return double.NaN;
    }

    /// <summary>
    /// The cast truncates toward zero (12.9 becomes 12), and NaN maps to 0, which callers treat as
    /// "not set".
    /// </summary>
    private static long GetLong(JsonObject data, string key)
    {
        double number = GetNumber(data, key);
        if (!double.IsNaN(number))
        {
            return (long)number;
        }
        return 0;
    }

    /// <summary>
    /// Missing keys, non-boolean values and false all yield false.
    /// </summary>
    private static bool GetBool(JsonObject data, string key)
    {
        var value = data?[key] as JsonValue;
        return value != null && value.TryGetValue(out bool result) && result;
    }

    /// <summary>
    /// Each accepted entry becomes a four-slot array: the first two values, the third or 0, and the
    /// fourth or NaN; entries with fewer than two items are skipped.
    /// </summary>
    private static List<double[]> ParseCoordinates(JsonObject data)
    {
        var points = new List<double[]>();
        if (data?[Localization.Strings.gr()] is JsonArray array)
        {
            foreach (JsonNode item in array)
            {
                if (item is JsonArray pair && pair.Count >= 2)
                {
                    points.Add(new[] { ToDouble(pair[0]), ToDouble(pair[1]), pair.Count > 2 ? ToDouble(pair[2]) : 0, pair.Count > 3 ? ToDouble(pair[3]) : double.NaN });
                }
            }
        }
        // The IsCoordinatePair predicate filters the points again before they reach distance sums
        // and the map.
        return points.Where(DelegateCache.Instance.IsCoordinatePair).ToList();
    }

    private void ApplyRouteData(JsonObject data, bool recenter)
    {
        MapView view = beaconMap.Model;
        // Missing data or a missing ah() field resets cards, list and map to the empty state
        // instead of keeping stale values.
        if (data == null || data[Localization.Strings.ah()] == null)
        {
            statusCard.Update(Localization.Strings.gS(), Localization.Strings.gs(), Palette.TextMuted);
            itemList.ItemsSource = new List<ListEntry>();
            view.Markers.Clear();
            view.Lines.Clear();
            view.ActiveTrack = null;
            view.ViewChanged.Invoke();
            SetStatus(Localization.Strings.gT() + currentRouteId + Localization.Strings.gt(), false);
            return;
        }
        long updatedAt = GetLong(data, Localization.Strings.gU());
        bool isActive = GetBool(data, Localization.Strings.gH());
        bool isSos = GetBool(data, Localization.Strings.gu());
        var last = data[Localization.Strings.gV()] as JsonObject;
        long lastSeen = GetLong(last, Localization.Strings.gv());
        if (countdownTimer != null)
        {
            // The refresh rate follows the emergency flag on every update, 5 s during SOS and 15 s
            // otherwise.
            countdownTimer.Interval = TimeSpan.FromSeconds(isSos ? 5 : 15);
        }
        List<double[]> points = ParseCoordinates(data);
        // SOS outranks active, which outranks idle, for both the label and the colour; the age
        // text is shown only when lastSeen is positive.
        statusCard.Update(
            isSos ? Localization.Strings.gw() : isActive ? Localization.Strings.gW() : Localization.Strings.gS(),
            lastSeen > 0 ? FormatDuration(updatedAt - lastSeen) : Localization.Strings.FB(),
            isSos ? Palette.Red : isActive ? Palette.Green : Palette.TextMuted);

        // All position, heading, altitude and distance cards are updated only when the last fix
        // has a numeric gX() value; otherwise they keep their previous text.
        if (last != null && !double.IsNaN(GetNumber(last, Localization.Strings.gX())))
        {
            var position = new GeoPoint(GetNumber(last, Localization.Strings.gX()), GetNumber(last, Localization.Strings.gx()));
            positionCard.Update(CoordinateParser.Format(position, 10), position.ToString(), Palette.Amber);
            double heading = double.NaN;
            // Heading comes from the last two track points and only when Distance() between them exceeds 3, so
            // a near-stationary pair leaves heading as NaN.
            if (points.Count > 1)
            {
                double[] previous = points[points.Count - 2];
                double[] current = points[points.Count - 1];
                var from = new GeoPoint(previous[0], previous[1]);
                var to = new GeoPoint(current[0], current[1]);
                if (CoordinateParser.Distance(from, to) > 3)
                {
                    heading = CoordinateParser.Bearing(from, to);
                }
            }
            double altitude = GetNumber(last, Localization.Strings.gY());
            string altitudeText = !double.IsNaN(altitude)
                ? altitude.ToString(Localization.Strings.BK()) + Localization.Strings.FO()
                : Localization.Strings.FB();
            string headingText = !double.IsNaN(heading)
                ? Localization.Strings.y() + heading.ToString(Localization.Strings.BK()) + Localization.Strings.gy()
                : Localization.Strings.f();
            string compassText = !double.IsNaN(heading)
                ? CoordinateParser.CompassPoint(heading) + Localization.Strings.GW()
                : Localization.Strings.f();
            elevationCard.Update(altitudeText + headingText, compassText, Palette.TextPrimary);

            double distanceKm = 0;
            // Sums Distance() over each consecutive pair divided by 1000; with zero or one point the loop
            // does not run and the total stays 0.
            for (int index = 1; index < points.Count; index++)
            {
                distanceKm += CoordinateParser.Distance(new GeoPoint(points[index - 1][0], points[index - 1][1]), new GeoPoint(points[index][0], points[index][1])) / 1000;
            }
            string distanceText = distanceKm.ToString(Localization.Strings.Fm()) + Localization.Strings.cW();
            // Uses the gZ() value from the last fix when present, otherwise the count of parsed
            // points.
            string pointsText = last[Localization.Strings.gZ()] == null
                ? points.Count + Localization.Strings.gz()
                : Localization.Strings.HA() + last[Localization.Strings.gZ()] + Localization.Strings.Ha();
            distanceCard.Update(distanceText, pointsText, Palette.TextPrimary);

            // Markers and the polyline are cleared and rebuilt together so none from an older
            // update remain.
            if (chosenSessionIndex < 0)
            {
                view.Lines.Clear();
                view.Markers.Clear();
                List<GeoPoint> track = points.Select(DelegateCache.Instance.ArrayToGeoPoint).ToList();
                // A start marker and polyline need at least two points; the position marker is
                // added regardless.
                if (track.Count > 1)
                {
                    view.Lines.Add(new MapPolyline
                    {
                        Points = track,
                        Color = 0xFF00E5FFu,
                        Width = 4f,
                    });
                    view.Markers.Add(new MapMarker
                    {
                        Position = track[0],
                        Kind = MarkerKind.Start,
                        Label = Localization.Strings.Gb(),
                    });
                }
                view.Markers.Add(new MapMarker
                {
                    Position = position,
                    Kind = isSos ? MarkerKind.BeaconSos : MarkerKind.Beacon,
                    Label = currentRouteId,
                });
                // Because of operator precedence this reads recenter || (isSos && zoom < 15). With
                // recenter set and no SOS, zoom 12 becomes 15 while zoom 17 stays 17; an SOS below
                // 15 forces zoom 16; otherwise only the centre moves.
                if (isFollowing || isSos)
                {
                    if (recenter || isSos && view.Zoom() < 15)
                    {
                        view.SetView(position, isSos ? 16 : Math.Max(view.Zoom(), 15));
                    }
                    else
                    {
                        view.CenterOn(position);
                    }
                }
            }
        }

        long sosSince = GetLong(data, Localization.Strings.HB());
        // Without SOS the banner stays null, which clears any banner left by an earlier SOS
        // update.
        MapBanner banner = null;
        if (isSos)
        {
            banner = new MapBanner
            {
                Title = Localization.Strings.Hb() + (sosSince <= 0
                    ? Localization.Strings.f()
                    : Localization.Strings.HC() + DateTimeOffset.FromUnixTimeSeconds(sosSince).LocalDateTime.ToString(Localization.Strings.Hc(), CultureInfo.InvariantCulture)),
                Background = 0xFFB00000u,
                BorderColor = 0xFFFF6B60u,
                TextColor = uint.MaxValue,
                IsPulsing = true,
            };
        }
        view.ActiveTrack = banner;
        // Raised once after markers, polyline and banner are all set, so the map redraws with a
        // consistent state.
        view.ViewChanged.Invoke();

        var entries = new List<ListEntry>();
        if (data[Localization.Strings.HD()] is JsonArray sessions)
        {
            foreach (JsonNode node in sessions)
            {
                if (node is JsonObject session)
                {
                    long startedAt = GetLong(session, Localization.Strings.Gg());
                    long endedAt = GetLong(session, Localization.Strings.GH());
                    long lastAt = GetLong(session, Localization.Strings.gV());
                    // Only the first session can be marked current, and only when it has no end
                    // time and the route is active.
                    bool isCurrent = endedAt == 0 && isActive && entries.Count == 0;
                    bool hadSos = GetBool(session, Localization.Strings.gu());
                    // Open sessions measure up to their last report; the Max keeps out-of-order
                    // timestamps from giving a negative duration. The demo's open session, started
                    // at now-5400 with last report at now-8, gives 5392 s, shown as 1 hour and 29
                    // minutes.
                    long duration = Math.Max(0, (endedAt > 0 ? endedAt : lastAt) - startedAt);
                    entries.Add(new ListEntry
                    {
                        Title = DateTimeOffset.FromUnixTimeSeconds(startedAt).ToLocalTime().ToString(Localization.Strings.Fz(), CultureInfo.InvariantCulture)
                            + (isCurrent ? Localization.Strings.Hd() : Localization.Strings.f()),
                        Subtitle = duration / 3600 + Localization.Strings.gp() + duration % 3600 / 60 + Localization.Strings.HE()
                            + (GetLong(session, Localization.Strings.He()) / 1000d).ToString(Localization.Strings.cv()) + Localization.Strings.GP()
                            + GetLong(session, Localization.Strings.HF()) + Localization.Strings.Hf(),
                        Hint = hadSos ? Localization.Strings.Hg() : isCurrent ? Localization.Strings.bS() : Localization.Strings.HG(),
                        Accent = hadSos ? Palette.Red : isCurrent ? Palette.Green : Palette.TextDim,
                        Payload = session,
                    });
                }
            }
        }
        itemList.ItemsSource = entries;
        SetStatus(
            Localization.Strings.gT() + currentRouteId + Localization.Strings.HH() + DateTime.Now.ToString(Localization.Strings.bP())
                + Localization.Strings.Hh() + (isSos ? 5 : 15) + Localization.Strings.Bk()
                + (entries.Count > 0 ? Localization.Strings.HI() : Localization.Strings.f()),
            false);
    }

    /// <summary>
    /// Builds a JSON object of the same shape ApplyRouteData reads and renders it once with
    /// recentering.
    /// </summary>
    private void LoadDemoData()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var track = new JsonArray();
        // 24 points 15 s apart, the first at now-360 and the last at now-15; altitude rises 18 per
        // point, so the last is 420 + 23 × 18 = 834, matching the gY() value below.
        for (int index = 0; index < 24; index++)
        {
            track.Add(new JsonArray(
                3.2195 + index * 0.00042 + Math.Sin(index / 3.0) * 0.00035,
                101.863 + index * 0.00031 + Math.Cos(index / 2.5) * 0.0003,
                (double)(now - (24 - index) * 15),
                420.0 + index * 18));
        }
        var lastPoint = (JsonArray)track[track.Count - 1];
        var data = new JsonObject
        {
            [Localization.Strings.ah()] = Localization.Strings.eM(),
            [Localization.Strings.gU()] = now,
            [Localization.Strings.gH()] = true,
            [Localization.Strings.gu()] = ErrorMessage == Localization.Strings.Hi(),
            [Localization.Strings.HB()] = now - 300,
            [Localization.Strings.gr()] = track,
        };
        data[Localization.Strings.gV()] = new JsonObject
        {
            [Localization.Strings.gX()] = ToDouble(lastPoint[0]),
            [Localization.Strings.gx()] = ToDouble(lastPoint[1]),
            [Localization.Strings.gY()] = 834,
            [Localization.Strings.gZ()] = 64,
            [Localization.Strings.gv()] = now - 8,
        };
        // Sessions are newest first because ApplyRouteData treats only the first open one as
        // current; the others ended 48 and 96 hours back, and only the oldest has the SOS flag.
        data[Localization.Strings.HD()] = new JsonArray(
            new JsonObject
            {
                [Localization.Strings.ah()] = 3,
                [Localization.Strings.Gg()] = now - 5400,
                [Localization.Strings.gV()] = now - 8,
                [Localization.Strings.HF()] = 24,
                [Localization.Strings.He()] = 2210,
            },
            new JsonObject
            {
                [Localization.Strings.ah()] = 2,
                [Localization.Strings.Gg()] = now - 172800,
                [Localization.Strings.GH()] = now - 172800 + 16300,
                [Localization.Strings.gV()] = now - 172800 + 16300,
                [Localization.Strings.HF()] = 140,
                [Localization.Strings.He()] = 8420,
            },
            new JsonObject
            {
                [Localization.Strings.ah()] = 1,
                [Localization.Strings.Gg()] = now - 345600,
                [Localization.Strings.GH()] = now - 345600 + 5400,
                [Localization.Strings.gV()] = now - 345600 + 5400,
                [Localization.Strings.HF()] = 88,
                [Localization.Strings.He()] = 5130,
                [Localization.Strings.gu()] = true,
            });
        ApplyRouteData(data, true);
    }
}
