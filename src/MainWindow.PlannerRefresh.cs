/*
 * Keeps the planner window in step with its profile state. RefreshPlanner reads the start and end
 * boxes into Start and End, enables or highlights the buttons, and redraws the map. A
 * map click does one of four things: it fills the start or end box, appends a waypoint (at most
 * five), or adds a candidate point to a leg being drawn by hand. Changing the waypoints clears
 * profile.Legs, so the leg list empties and the map shows a straight dashed preview until
 * Legs is set again. Hand-drawing runs from BeginSegmentEdit through UpdateSegmentStatus to
 * CommitSegment, sharing EditedLeg and DrawnPoints with RedrawMap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CalnoRiaInstaller.Field;
using Routing;

namespace App;

public sealed partial class MainWindow : Window
{
    // ---------- UI refresh ----------

    void RefreshPlanner()
    {
        // Returns before the controls exist; every other control used below is assumed to be
        // created along with startBox.
        if (startBox == null) return;

        beaconStartLabel.IsVisible = profile.StartsAtBeacon;
        startBox.IsVisible = !profile.StartsAtBeacon;
        // While active, the start comes from BeaconPosition rather than from typed text, so startBox is
        // hidden and not read; otherwise UpdateCoordinateLabel reads the start box and updates
        // startLabel.
        profile.Start = profile.StartsAtBeacon ? profile.BeaconPosition : UpdateCoordinateLabel(startBox, startLabel);

        if (profile.StartsAtBeacon)
        {
            startLabel.IsVisible = false;
            // With a beacon position, the label joins a prefix, the position formatted with 10, a separator
            // and BeaconId; without one it shows BeaconId, or a fallback string when BeaconId is null.
            beaconStartLabel.Text = profile.BeaconPosition.HasValue ? Localization.Strings.GG() + CoordinateParser.Format(profile.BeaconPosition.Value, 10) + Localization.Strings.GF() + profile.BeaconId : profile.BeaconId ?? Localization.Strings.Gf();
        }

        beaconStartLabel.Foreground = profile.BeaconPosition.HasValue ? Palette.Amber : Palette.TextMuted;
        profile.End = UpdateCoordinateLabel(endBox, endLabel);
        // Computing needs both ends read and profile.IsBusy false; orderAction also needs at least
        // two waypoints.
        computeAction.IsEnabled = profile.Start.HasValue && profile.End.HasValue && !profile.IsBusy;
        orderAction.IsEnabled = profile.Waypoints.Count >= 2 && profile.Start.HasValue && profile.End.HasValue && !profile.IsBusy;
        // Export and import stay disabled until legs exist.
        saveAction.IsEnabled = !profile.IsBusy && profile.Legs != null;
        sendToWatchAction.IsEnabled = !profile.IsBusy && profile.Legs != null;

        // The primary button is highlighted before a route exists and the export button after, so
        // at most one of the two is highlighted.
        if (computeAction.button != null)
        {
            computeAction.button.IsActive = profile.Legs == null;
        }

        if (saveAction.button != null)
        {
            saveAction.button.IsActive = profile.Legs != null;
        }

        // A stale preview must not outlive an input change.
        if (profile.Legs == null)
        {
            // RebuildSegmentList clears legPanel and returns at once when Legs is null, so
            // here it only empties the leg list.
            RebuildSegmentList();
        }

        RedrawMap();
    }

    private void AddPointFromMap(GeoPoint point)
    {
        // EditedLeg at 0 or above means a leg is being drawn by hand (BeginSegmentEdit sets it,
        // CommitSegment resets it to -1), so the click becomes another candidate point of that
        // leg.
        if (profile.EditedLeg >= 0)
        {
            profile.DrawnPoints.Add(point);
            UpdateSegmentStatus();
            RedrawMap();
        }
        else
        {
            string text = CoordinateParser.Format(point, 10);
            // TapMode, compared with localized strings, decides where a click lands: in the start
            // box, only while StartsAtBeacon is false, after which TapMode moves to the next mode; in
            // the waypoint list; or, in any other case, in the end box.
            if (profile.TapMode == Localization.Strings.Gg() && !profile.StartsAtBeacon)
            {
                startBox.Text = text;
                profile.TapMode = Localization.Strings.GH();
                SetStatus(Localization.Strings.Gh(), false);
            }
            else if (profile.TapMode == Localization.Strings.GI())
            {
                AppendPoint(point);
            }
            else
            {
                endBox.Text = text;
                SetStatus(Localization.Strings.Gi(), false);
            }
        }
    }

    private void AppendPoint(GeoPoint point)
    {
        // At most five waypoints; a further click only sets an error status.
        if (profile.Waypoints.Count >= 5)
        {
            SetStatus(Localization.Strings.GJ() + 5 + Localization.Strings.Gj(), true);
        }
        else
        {
            // The default caption numbers the point by its coming position: with two waypoints
            // already listed, the new one gets number 3.
            profile.Waypoints.Add(new PlannerWaypoint
            {
                Point = point,
                Caption = Localization.Strings.GK() + (profile.Waypoints.Count + 1)
            });
            waypointBox.Text = Localization.Strings.f();
            waypointLabel.Text = Localization.Strings.f();
            waypointLabel.IsVisible = false;
            // Clearing Legs drops the computed route, whose legs no longer match the points;
            // RefreshPlanner below then empties the leg list and the map falls back to the dashed
            // preview.
            profile.Legs = null;
            // Captions are renumbered before the rows are rebuilt, so the rows show the current
            // numbers.
            NormalizeLabels();
            RebuildPointList();
            RefreshPlanner();
            SetStatus(Localization.Strings.Gk() + profile.Waypoints.Count + Localization.Strings.GL(), false);
        }
    }

    private void NormalizeLabels()
    {
        for (int i = 0; i < profile.Waypoints.Count; i++)
        {
            // Only captions matching the pattern from Gl() are rewritten to the default prefix
            // plus their 1-based position, so the waypoint at index 2 gets number 3; other
            // captions are kept.
            if (Regex.IsMatch(profile.Waypoints[i].Caption, Localization.Strings.Gl()))
            {
                profile.Waypoints[i].Caption = Localization.Strings.GK() + (i + 1);
            }
        }
    }

    private static Border CreateActionChip(string text, Action onClick)
    {
        // The chip is a plain Border rather than a Button, and its action runs on PointerReleased.
        var result = new Border
        {
            CornerRadius = new CornerRadius(5.0),
            BorderBrush = Palette.BorderSubtle,
            BorderThickness = new Thickness(1.0),
            Background = Palette.SurfaceRaised,
            Padding = new Thickness(7.0, 2.0),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Palette.CreateText(text, Palette.TextPrimary, 11.5, FontWeight.SemiBold)
        };
        result.PointerReleased += delegate { onClick(); };
        return result;
    }

    private void RebuildPointList()
    {
        // The header shows the current count against the same limit of five that AppendPoint
        // enforces.
        waypointHeader.Text = Localization.Strings.GM() + profile.Waypoints.Count + Localization.Strings.Gm() + 5 + Localization.Strings.aZ();
        pointList.Children.Clear();
        for (int i = 0; i < profile.Waypoints.Count; i++)
        {
            // j copies the loop index because the chip delegates run later; capturing i itself
            // would give every row the final value of i.
            int j = i;
            PlannerWaypoint waypoint = profile.Waypoints[i];
            var child = new Border
            {
                Width = 20.0,
                Height = 20.0,
                CornerRadius = new CornerRadius(10.0),
                Background = Palette.Amber,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontSize = 11.0,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Palette.DarkAmber,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            var stackPanel = new StackPanel();
            stackPanel.Children.Add(Palette.CreateText(waypoint.Caption, Palette.TextPrimary, 14.0, FontWeight.SemiBold));
            stackPanel.Children.Add(Palette.CreateText(CoordinateParser.Format(waypoint.Point, 10), Palette.TextMuted, 12.5));
            var chipRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3.0
            };
            // The two move chips call MoveWaypoint with offsets -1 and +1 for this row.
            chipRow.Children.Add(CreateActionChip(Localization.Strings.GN(), delegate { MoveWaypoint(j, -1); }));
            chipRow.Children.Add(CreateActionChip(Localization.Strings.Gn(), delegate { MoveWaypoint(j, 1); }));
            // The edit chip opens leg j, the leg that reaches this waypoint, and the remove chip
            // removes the waypoint at position j in Waypoints.
            chipRow.Children.Add(CreateActionChip(Localization.Strings.GO(), delegate { BeginSegmentEdit(j); }));
            chipRow.Children.Add(CreateActionChip(Localization.Strings.Go(), delegate { RemoveWaypoint(j); }));
            // Columns come from the string returned by DK(): the badge goes in column 0, the
            // caption and coordinates in 1, and the chips in 2.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(Localization.Strings.DK()),
                ColumnSpacing = 8.0
            };
            grid.Children.Add(child);
            Grid.SetColumn(stackPanel, 1);
            grid.Children.Add(stackPanel);
            Grid.SetColumn(chipRow, 2);
            grid.Children.Add(chipRow);
            pointList.Children.Add(new Border
            {
                Background = Palette.SurfaceRaised,
                BorderBrush = Palette.BorderSubtle,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(7.0),
                Padding = new Thickness(8.0, 5.0),
                Child = grid
            });
        }
    }

    // Path points in order: the start, the waypoints in order, then the end.
    private List<GeoPoint> BuildPathPoints()
    {
        // .Value throws InvalidOperationException when start or end is unset, so both must have
        // values first. With n waypoints the list holds n + 2 points, and leg i runs from point i
        // to point i + 1.
        var list = new List<GeoPoint>
        {
            profile.Start.Value
        };
        list.AddRange(profile.Waypoints.Select((PlannerWaypoint item) => item.Point));
        list.Add(profile.End.Value);
        return list;
    }

    private void RebuildSegmentList()
    {
        if (legPanel == null)
        {
            return;
        }

        legPanel.Children.Clear();
        if (profile.Legs == null)
        {
            return;
        }

        // Total and on-trail distances are summed over all legs, and the total is shown divided by
        // 1000.
        double totalDistance = profile.Legs.Sum((RouteLeg leg) => leg.Distance());
        double trailDistance = profile.Legs.Sum((RouteLeg leg) => leg.TrailDistance());
        // Trail share example: a total of 4200 with 3150 on trail gives round(75.0) = 75.
        // Math.Max(1.0, …) keeps a zero-length route from dividing by zero. The threshold suffix
        // appears only when Climb is not NaN, and the plural suffix is empty for a single leg.
        legPanel.Children.Add(WrapInCard(new StackPanel
        {
            Children =
            {
                Palette.CreateText((totalDistance / 1000.0).ToString(Localization.Strings.Fm()) + Localization.Strings.GP() + profile.Legs.Count + Localization.Strings.Gp() + (profile.Legs.Count == 1 ? Localization.Strings.f() : Localization.Strings.FP()) + (!double.IsNaN(profile.Climb) ? Localization.Strings.FN() + profile.Climb.ToString(Localization.Strings.BK()) + Localization.Strings.FO() : Localization.Strings.f()), Palette.TextPrimary, 13.5, FontWeight.SemiBold),
                Palette.CreateText(Math.Round(trailDistance / Math.Max(1.0, totalDistance) * 100.0) + Localization.Strings.GQ(), Palette.AccentCyan, 12.0)
            }
        }));
        for (int i = 0; i < profile.Legs.Count; i++)
        {
            int j = i;
            RouteLeg leg = profile.Legs[i];
            // Leg captions assume Legs.Count equals Waypoints.Count + 1: leg 0 starts at the
            // start label, the last leg ends at the end label, and leg i otherwise runs from
            // waypoint i - 1 to waypoint i.
            string fromCaption = ((i != 0) ? profile.Waypoints[i - 1].Caption : Localization.Strings.Gq());
            string toCaption = ((i != profile.Legs.Count - 1) ? profile.Waypoints[i].Caption : Localization.Strings.GR());
            var stackPanel = new StackPanel
            {
                Spacing = 1.0
            };
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(Localization.Strings.DF())
            };
            grid.Children.Add(Palette.CreateText((i + 1) + Localization.Strings.Gr() + fromCaption + Localization.Strings.Dn() + toCaption, Palette.TextPrimary, 13.0, FontWeight.SemiBold));
            // The chip text differs for manual legs; either way, clicking reopens leg j for hand
            // drawing.
            Border border = CreateActionChip(leg.IsManual ? Localization.Strings.Gs() : Localization.Strings.GS(), delegate { BeginSegmentEdit(j); });
            Grid.SetColumn(border, 1);
            grid.Children.Add(border);
            stackPanel.Children.Add(grid);
            // Manual legs show a fixed note instead of a trail share; other legs show their share,
            // worked out like the total, plus a suffix when IsPartial.
            stackPanel.Children.Add(Palette.CreateText((leg.Distance() / 1000.0).ToString(Localization.Strings.Fm()) + Localization.Strings.GP() + (leg.IsManual ? Localization.Strings.GU() : (Math.Round(leg.TrailDistance() / Math.Max(1.0, leg.Distance()) * 100.0) + Localization.Strings.GT() + (leg.IsPartial ? Localization.Strings.Gt() : Localization.Strings.f()))), Palette.TextMuted, 12.0));
            // Each off-trail segment gets its own amber line with its distance, its gradient and
            // the class from CoordinateParser.GradientClass.
            foreach (RouteSegment item in leg.Segments.Where((RouteSegment segment) => !segment.IsOnTrail))
            {
                stackPanel.Children.Add(new TextBlock
                {
                    Text = Localization.Strings.Gu() + item.Distance.ToString(Localization.Strings.BK()) + Localization.Strings.GV() + item.Gradient.ToString(Localization.Strings.BK()) + Localization.Strings.Gv() + CoordinateParser.GradientClass(item.Gradient) + Localization.Strings.GW(),
                    FontSize = 12.5,
                    Foreground = Palette.Amber
                });
            }

            legPanel.Children.Add(WrapInCard(stackPanel));
        }

        // The map is redrawn so its lines match the rebuilt list.
        RedrawMap();
    }

    private void RebuildSavedFiles()
    {
        savedFilesPanel.Children.Clear();
        // With no names, the whole section, title included, is left out.
        if (profile.SavedFiles.Count == 0)
        {
            return;
        }

        savedFilesPanel.Children.Add(CreateSectionTitle(Localization.Strings.Gw()));
        foreach (string item in profile.SavedFiles)
        {
            savedFilesPanel.Children.Add(new Border
            {
                Background = Palette.SurfaceRaised,
                BorderBrush = Palette.BorderSubtle,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(7.0),
                Padding = new Thickness(10.0, 6.0),
                Child = new StackPanel
                {
                    Children =
                    {
                        Palette.CreateText(item, Palette.TextPrimary, 13.0, FontWeight.SemiBold),
                        Palette.CreateText(Localization.Strings.GX(), Palette.Green, 11.5)
                    }
                }
            });
        }
    }

    private void FitMapToRoute()
    {
        // Requires Legs to be non-null; it gathers every point of every segment of every leg.
        List<GeoPoint> list = profile.Legs.SelectMany((RouteLeg leg) => leg.Segments.SelectMany((RouteSegment segment) => segment.Points)).ToList();
        // With no points, no fitting happens and the view stays as it is.
        if (list.Count > 0)
        {
            mapView.Model.FitBounds(list, 0.1, 16.0);
        }
    }

    // Redraw the legs, the leg being drawn by hand and every marker.
    private void RedrawMap()
    {
        if (mapView == null)
        {
            return;
        }

        MapView view = mapView.Model;
        // Lines and markers are cleared and rebuilt on every call, so nothing from an earlier
        // state survives.
        view.Lines.Clear();
        view.Markers.Clear();
        if (profile.Legs != null)
        {
            foreach (RouteLeg leg in profile.Legs)
            {
                foreach (RouteSegment segment in leg.Segments)
                {
                    // Terrain, Manual and all other kinds each get one colour. Off-trail segments
                    // are dashed 9 on, 7 off, and on-trail ones are solid. The tooltip is fixed
                    // text for on-trail, Terrain and Manual segments; other off-trail segments
                    // show distance, gradient and class.
                    view.Lines.Add(new MapPolyline
                    {
                        Points = segment.Points,
                        Color = (segment.Kind == SegKind.Terrain) ? 0xFFFFB000u : ((segment.Kind == SegKind.Manual) ? 0xFFD88CFFu : 0xFF00E5FFu),
                        Width = 4.0f,
                        Dash = (segment.IsOnTrail ? null : new float[2]
                        {
                            9f,
                            7f
                        }),
                        Label = (segment.IsOnTrail ? Localization.Strings.gA() : ((segment.Kind == SegKind.Terrain) ? Localization.Strings.Gz() : ((segment.Kind == SegKind.Manual) ? Localization.Strings.GZ() : (Localization.Strings.Gx() + segment.Distance.ToString(Localization.Strings.BK()) + Localization.Strings.GV() + segment.Gradient.ToString(Localization.Strings.BK()) + Localization.Strings.GY() + CoordinateParser.GradientClass(segment.Gradient) + Localization.Strings.Gy()))))
                    });
                }
            }
        }
        else if (profile.Start.HasValue && profile.End.HasValue)
        {
            // Without legs but with both ends, a thin dashed line through start, waypoints and end
            // previews the order of the points.
            view.Lines.Add(new MapPolyline
            {
                Points = BuildPathPoints(),
                Color = 3439308800u,
                Width = 2f,
                Dash = new float[2]
                {
                    4f,
                    6f
                },
                Shadow = false
            });
        }

        // The leg being edited is drawn from its own start point through the candidates to its end
        // point, so EditedLeg + 1 must be a valid index. Example: with two waypoints, leg 1 runs
        // from the first waypoint to the second.
        if (profile.EditedLeg >= 0 && profile.Start.HasValue && profile.End.HasValue)
        {
            List<GeoPoint> list = BuildPathPoints();
            var editPoints = new List<GeoPoint>
            {
                list[profile.EditedLeg]
            };
            editPoints.AddRange(profile.DrawnPoints);
            editPoints.Add(list[profile.EditedLeg + 1]);
            view.Lines.Add(new MapPolyline
            {
                Points = editPoints,
                Color = 4292381951u,
                Width = 3f,
                Dash = new float[2]
                {
                    2f,
                    6f
                }
            });
            foreach (GeoPoint candidate in profile.DrawnPoints)
            {
                view.Markers.Add(new MapMarker
                {
                    Position = candidate,
                    Kind = MarkerKind.DrawPt
                });
            }
        }

        if (profile.Start.HasValue)
        {
            // While active, the start marker is of kind You with a label; otherwise it is a plain
            // start marker.
            view.Markers.Add(new MapMarker
            {
                Position = profile.Start.Value,
                Kind = (profile.StartsAtBeacon ? MarkerKind.Me : MarkerKind.Start),
                Label = (profile.StartsAtBeacon ? Localization.Strings.ga() : null)
            });
        }

        foreach (PlannerWaypoint waypoint in profile.Waypoints)
        {
            view.Markers.Add(new MapMarker
            {
                Position = waypoint.Point,
                Kind = MarkerKind.Pin,
                Label = waypoint.Caption
            });
        }

        if (profile.End.HasValue)
        {
            view.Markers.Add(new MapMarker
            {
                Position = profile.End.Value,
                Kind = MarkerKind.End
            });
        }

        // ViewChanged is called once, after all lines and markers are in place.
        view.ViewChanged();
    }

    private void BeginSegmentEdit(int index)
    {
        // Does nothing before a route exists, since only a computed leg can be replaced.
        if (profile.Legs != null)
        {
            // EditedLeg serves both as the edit flag and as the index of the leg being drawn.
            profile.EditedLeg = index;
            profile.DrawnPoints = new List<GeoPoint>();
            // Marker clicks are turned off for the editing session; CommitSegment turns them back
            // on.
            mapView.Model.markerClicksDisabled = true;
            mapView.Model.ActiveTrack = new MapBanner();
            // The map takes the side column's width while the leg is drawn, so the editor's banner
            // clears the layer button.
            sideScroller.IsVisible = false;
            // Adds the editor actions in this order: ApplySegmentEdit, RemoveLastDrawnPoint, CancelSegmentEdit.
            mapView.Model.ActiveTrack.Buttons.Add((Localization.Strings.Ey(), ApplySegmentEdit));
            mapView.Model.ActiveTrack.Buttons.Add((Localization.Strings.gB(), RemoveLastDrawnPoint));
            mapView.Model.ActiveTrack.Buttons.Add((Localization.Strings.gb(), CancelSegmentEdit));
            UpdateSegmentStatus();
            RedrawMap();
        }
    }

    private void UpdateSegmentStatus()
    {
        if (mapView.Model.ActiveTrack != null)
        {
            // The status shows the 1-based leg number and the candidate count, with an empty
            // plural suffix at exactly one.
            mapView.Model.ActiveTrack.Title = Localization.Strings.gC() + (profile.EditedLeg + 1) + Localization.Strings.gc() + profile.DrawnPoints.Count + Localization.Strings.gD() + (profile.DrawnPoints.Count == 1 ? Localization.Strings.f() : Localization.Strings.FP()) + Localization.Strings.aZ();
        }

        // ViewChanged runs even when no editor is active.
        mapView.Model.ViewChanged();
    }

    private void CommitSegment(bool apply)
    {
        int legIndex = profile.EditedLeg;
        // A hand-drawn leg is kept only when applied, while a leg is under edit and Legs
        // exists; otherwise the candidates are simply dropped.
        if (apply && legIndex >= 0 && profile.Legs != null)
        {
            List<GeoPoint> list = BuildPathPoints();
            var legPoints = new List<GeoPoint>
            {
                list[legIndex]
            };
            legPoints.AddRange(profile.DrawnPoints);
            legPoints.Add(list[legIndex + 1]);
            // Length sums straight distances between consecutive points: A through one candidate C
            // to B gives Distance(A, C) + Distance(C, B), and with no candidates it is the
            // straight distance from A to B.
            double length = 0.0;
            for (int i = 1; i < legPoints.Count; i++)
            {
                length += CoordinateParser.Distance(legPoints[i - 1], legPoints[i]);
            }

            // The leg is replaced in place by a single off-trail Manual segment, so its whole
            // length counts as off trail in the share.
            profile.Legs[legIndex] = new RouteLeg
            {
                IsManual = true,
                Segments =
                {
                    new RouteSegment
                    {
                        IsOnTrail = false,
                        Kind = SegKind.Manual,
                        Points = legPoints,
                        Distance = length
                    }
                }
            };
        }

        // The reset runs whether or not the leg was applied, returning EditedLeg to -1 and
        // re-enabling marker clicks.
        profile.EditedLeg = -1;
        profile.DrawnPoints = new List<GeoPoint>();
        mapView.Model.ActiveTrack = null;
        sideScroller.IsVisible = true;
        mapView.Model.markerClicksDisabled = false;
        // RebuildSegmentList also redraws the map, which removes the edit line and candidate
        // markers.
        RebuildSegmentList();
    }

    private string BuildTitle()
    {
        // Uses the trimmed notes or, if they are blank, a prefix plus the current time formatted
        // with DateCulture.
        string text = ((profile.RouteTitle.Trim().Length > 0) ? profile.RouteTitle.Trim() : (Localization.Strings.gd() + DateTime.Now.ToString(Localization.Strings.gE(), DateCulture)));
        // Capped at 24 characters, so a 30-character note keeps only its first 24.
        return (text.Length > 24) ? text.Substring(0, 24) : text;
    }

    private string BuildGpx(string title)
    {
        // Points are labelled in path order: the start and end under fixed labels and the
        // waypoints with their captions. Both ends must be set.
        var list = new List<(GeoPoint, string)>
        {
            (profile.Start.Value, Localization.Strings.Gq())
        };
        list.AddRange(profile.Waypoints.Select((PlannerWaypoint item) => (item.Point, item.Caption)));
        list.Add((profile.End.Value, Localization.Strings.GR()));
        return RouteExporter.Build(title, profile.Legs, list, profile.Preference);
    }
}
