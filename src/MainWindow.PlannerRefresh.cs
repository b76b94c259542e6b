/*
 * Keeps the planner window in step with its profile state. RefreshPlanner reads the start and end
 * boxes into StartBound and EndBound, enables or highlights the buttons, and redraws the map. A
 * map click does one of four things: it fills the start or end box, appends a waypoint (at most
 * five), or adds a candidate point to a leg being drawn by hand. Changing the waypoints clears
 * profile.Entries, so the leg list empties and the map shows a straight dashed preview until
 * Entries is set again. Hand-drawing runs from BeginSegmentEdit through UpdateSegmentStatus to
 * CommitSegment, sharing MaxItems and Candidates with RedrawMap.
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
        // created along with nameBox.
        if (nameBox == null) return;

        distanceLabel.IsVisible = profile.IsActive;
        nameBox.IsVisible = !profile.IsActive;
        // While active, the start comes from Cutoff rather than from typed text, so nameBox is
        // hidden and not read; otherwise UpdateCoordinateLabel reads the start box and updates
        // startLabel.
        profile.StartBound = profile.IsActive ? profile.Cutoff : UpdateCoordinateLabel(nameBox, startLabel);

        if (profile.IsActive)
        {
            startLabel.IsVisible = false;
            // With a cutoff, the label joins a prefix, the cutoff formatted with 10, a separator
            // and Title; without one it shows Title, or a fallback string when Title is null.
            distanceLabel.Text = profile.Cutoff.HasValue ? Localization.Strings.GG() + CoordinateParser.Format(profile.Cutoff.Value, 10) + Localization.Strings.GF() + profile.Title : profile.Title ?? Localization.Strings.Gf();
        }

        distanceLabel.Foreground = profile.Cutoff.HasValue ? Palette.Amber : Palette.TextMuted;
        profile.EndBound = UpdateCoordinateLabel(addressBox, codeHint);
        // Computing needs both ends read and profile.IsEnabled false; filesRow also needs at least
        // two waypoints.
        primaryButton.IsEnabled = profile.StartBound.HasValue && profile.EndBound.HasValue && !profile.IsEnabled;
        filesRow.IsEnabled = profile.Choices.Count >= 2 && profile.StartBound.HasValue && profile.EndBound.HasValue && !profile.IsEnabled;
        // Export and import stay disabled until legs exist.
        exportButton.IsEnabled = !profile.IsEnabled && profile.Entries != null;
        importButton.IsEnabled = !profile.IsEnabled && profile.Entries != null;

        // The primary button is highlighted before a route exists and the export button after, so
        // at most one of the two is highlighted.
        if (primaryButton.button != null)
        {
            primaryButton.button.IsActive = profile.Entries == null;
        }

        if (exportButton.button != null)
        {
            exportButton.button.IsActive = profile.Entries != null;
        }

        // A stale preview must not outlive an input change.
        if (profile.Entries == null)
        {
            // RebuildSegmentList clears filesPanel and returns at once when Entries is null, so
            // here it only empties the leg list.
            RebuildSegmentList();
        }

        RedrawMap();
    }

    private void AddPointFromMap(GeoPoint point)
    {
        // MaxItems at 0 or above means a leg is being drawn by hand (BeginSegmentEdit sets it,
        // CommitSegment resets it to -1), so the click becomes another candidate point of that
        // leg.
        if (profile.MaxItems >= 0)
        {
            profile.Candidates.Add(point);
            UpdateSegmentStatus();
            RedrawMap();
        }
        else
        {
            string text = CoordinateParser.Format(point, 10);
            // RootPath, compared with localized strings, decides where a click lands: in the start
            // box, only while IsActive is false, after which RootPath moves to the next mode; in
            // the waypoint list; or, in any other case, in the end box.
            if (profile.RootPath == Localization.Strings.Gg() && !profile.IsActive)
            {
                nameBox.Text = text;
                profile.RootPath = Localization.Strings.GH();
                SetStatus(Localization.Strings.Gh(), false);
            }
            else if (profile.RootPath == Localization.Strings.GI())
            {
                AppendPoint(point);
            }
            else
            {
                addressBox.Text = text;
                SetStatus(Localization.Strings.Gi(), false);
            }
        }
    }

    private void AppendPoint(GeoPoint point)
    {
        // At most five waypoints; a further click only sets an error status.
        if (profile.Choices.Count >= 5)
        {
            SetStatus(Localization.Strings.GJ() + 5 + Localization.Strings.Gj(), true);
        }
        else
        {
            // The default caption numbers the point by its coming position: with two waypoints
            // already listed, the new one gets number 3.
            profile.Choices.Add(new PlannerWaypoint
            {
                Point = point,
                Caption = Localization.Strings.GK() + (profile.Choices.Count + 1)
            });
            codeBox.Text = Localization.Strings.f();
            hintLabel.Text = Localization.Strings.f();
            hintLabel.IsVisible = false;
            // Clearing Entries drops the computed route, whose legs no longer match the points;
            // RefreshPlanner below then empties the leg list and the map falls back to the dashed
            // preview.
            profile.Entries = null;
            // Captions are renumbered before the rows are rebuilt, so the rows show the current
            // numbers.
            NormalizeLabels();
            RebuildPointList();
            RefreshPlanner();
            SetStatus(Localization.Strings.Gk() + profile.Choices.Count + Localization.Strings.GL(), false);
        }
    }

    private void NormalizeLabels()
    {
        for (int i = 0; i < profile.Choices.Count; i++)
        {
            // Only captions matching the pattern from Gl() are rewritten to the default prefix
            // plus their 1-based position, so the waypoint at index 2 gets number 3; other
            // captions are kept.
            if (Regex.IsMatch(profile.Choices[i].Caption, Localization.Strings.Gl()))
            {
                profile.Choices[i].Caption = Localization.Strings.GK() + (i + 1);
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
        appText.Text = Localization.Strings.GM() + profile.Choices.Count + Localization.Strings.Gm() + 5 + Localization.Strings.aZ();
        pointList.Children.Clear();
        for (int i = 0; i < profile.Choices.Count; i++)
        {
            // j copies the loop index because the chip delegates run later; capturing i itself
            // would give every row the final value of i.
            int j = i;
            PlannerWaypoint num = profile.Choices[i];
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
            stackPanel.Children.Add(Palette.CreateText(num.Caption, Palette.TextPrimary, 14.0, FontWeight.SemiBold));
            stackPanel.Children.Add(Palette.CreateText(CoordinateParser.Format(num.Point, 10), Palette.TextMuted, 12.5));
            var stackPanel2 = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3.0
            };
            // The two move chips call AnimateSegmentAsync with offsets -1 and +1 for this row.
            stackPanel2.Children.Add(CreateActionChip(Localization.Strings.GN(), delegate { AnimateSegmentAsync(j, -1); }));
            stackPanel2.Children.Add(CreateActionChip(Localization.Strings.Gn(), delegate { AnimateSegmentAsync(j, 1); }));
            // The edit chip opens leg j, the leg that reaches this waypoint, and the remove chip
            // removes the waypoint at position j in Choices.
            stackPanel2.Children.Add(CreateActionChip(Localization.Strings.GO(), delegate { BeginSegmentEdit(j); }));
            stackPanel2.Children.Add(CreateActionChip(Localization.Strings.Go(), delegate { RemoveWaypoint(j); }));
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
            Grid.SetColumn(stackPanel2, 2);
            grid.Children.Add(stackPanel2);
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
            profile.StartBound.Value
        };
        list.AddRange(profile.Choices.Select((PlannerWaypoint item) => item.Point));
        list.Add(profile.EndBound.Value);
        return list;
    }

    private void RebuildSegmentList()
    {
        if (filesPanel == null)
        {
            return;
        }

        filesPanel.Children.Clear();
        if (profile.Entries == null)
        {
            return;
        }

        // Total and on-trail distances are summed over all legs, and the total is shown divided by
        // 1000.
        double num = profile.Entries.Sum((RouteLeg leg) => leg.Distance());
        double num2 = profile.Entries.Sum((RouteLeg leg) => leg.TrailDistance());
        // Trail share example: a total of 4200 with 3150 on trail gives round(75.0) = 75.
        // Math.Max(1.0, …) keeps a zero-length route from dividing by zero. The threshold suffix
        // appears only when Threshold is not NaN, and the plural suffix is empty for a single leg.
        filesPanel.Children.Add(WrapInCard(new StackPanel
        {
            Children =
            {
                Palette.CreateText((num / 1000.0).ToString(Localization.Strings.Fm()) + Localization.Strings.GP() + profile.Entries.Count + Localization.Strings.Gp() + (profile.Entries.Count == 1 ? Localization.Strings.f() : Localization.Strings.FP()) + (!double.IsNaN(profile.Threshold) ? Localization.Strings.FN() + profile.Threshold.ToString(Localization.Strings.BK()) + Localization.Strings.FO() : Localization.Strings.f()), Palette.TextPrimary, 13.5, FontWeight.SemiBold),
                Palette.CreateText(Math.Round(num2 / Math.Max(1.0, num) * 100.0) + Localization.Strings.GQ(), Palette.AccentCyan, 12.0)
            }
        }));
        for (int i = 0; i < profile.Entries.Count; i++)
        {
            int j = i;
            RouteLeg num3 = profile.Entries[i];
            // Leg captions assume Entries.Count equals Choices.Count + 1: leg 0 starts at the
            // start label, the last leg ends at the end label, and leg i otherwise runs from
            // waypoint i - 1 to waypoint i.
            string text = ((i != 0) ? profile.Choices[i - 1].Caption : Localization.Strings.Gq());
            string text2 = ((i != profile.Entries.Count - 1) ? profile.Choices[i].Caption : Localization.Strings.GR());
            var stackPanel = new StackPanel
            {
                Spacing = 1.0
            };
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(Localization.Strings.DF())
            };
            grid.Children.Add(Palette.CreateText((i + 1) + Localization.Strings.Gr() + text + Localization.Strings.Dn() + text2, Palette.TextPrimary, 13.0, FontWeight.SemiBold));
            // The chip text differs for manual legs; either way, clicking reopens leg j for hand
            // drawing.
            Border border = CreateActionChip(num3.IsManual ? Localization.Strings.Gs() : Localization.Strings.GS(), delegate { BeginSegmentEdit(j); });
            Grid.SetColumn(border, 1);
            grid.Children.Add(border);
            stackPanel.Children.Add(grid);
            // Manual legs show a fixed note instead of a trail share; other legs show their share,
            // worked out like the total, plus a suffix when IsPartial.
            stackPanel.Children.Add(Palette.CreateText((num3.Distance() / 1000.0).ToString(Localization.Strings.Fm()) + Localization.Strings.GP() + (num3.IsManual ? Localization.Strings.GU() : (Math.Round(num3.TrailDistance() / Math.Max(1.0, num3.Distance()) * 100.0) + Localization.Strings.GT() + (num3.IsPartial ? Localization.Strings.Gt() : Localization.Strings.f()))), Palette.TextMuted, 12.0));
            // Each off-trail segment gets its own amber line with its distance, its gradient and
            // the class from CoordinateParser.GradientClass.
            foreach (RouteSegment item in num3.Segments.Where((RouteSegment segment) => !segment.IsOnTrail))
            {
                stackPanel.Children.Add(new TextBlock
                {
                    Text = Localization.Strings.Gu() + item.Distance.ToString(Localization.Strings.BK()) + Localization.Strings.GV() + item.Gradient.ToString(Localization.Strings.BK()) + Localization.Strings.Gv() + CoordinateParser.GradientClass(item.Gradient) + Localization.Strings.GW(),
                    FontSize = 12.5,
                    Foreground = Palette.Amber
                });
            }

            filesPanel.Children.Add(WrapInCard(stackPanel));
        }

        // The map is redrawn so its lines match the rebuilt list.
        RedrawMap();
    }

    private void RebuildNotes()
    {
        groupTwo.Children.Clear();
        // With no names, the whole section, title included, is left out.
        if (profile.Names.Count == 0)
        {
            return;
        }

        groupTwo.Children.Add(CreateSectionTitle(Localization.Strings.Gw()));
        foreach (string item in profile.Names)
        {
            groupTwo.Children.Add(new Border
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

    private void UpdateHeatLayer()
    {
        // Requires Entries to be non-null; it gathers every point of every segment of every leg.
        List<GeoPoint> list = profile.Entries.SelectMany((RouteLeg leg) => leg.Segments.SelectMany((RouteSegment segment) => segment.Points)).ToList();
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

        MapView biz = mapView.Model;
        // Lines and markers are cleared and rebuilt on every call, so nothing from an earlier
        // state survives.
        biz.Lines.Clear();
        biz.Markers.Clear();
        if (profile.Entries != null)
        {
            foreach (RouteLeg item in profile.Entries)
            {
                foreach (RouteSegment item2 in item.Segments)
                {
                    // Terrain, Manual and all other kinds each get one colour. Off-trail segments
                    // are dashed 9 on, 7 off, and on-trail ones are solid. The tooltip is fixed
                    // text for on-trail, Terrain and Manual segments; other off-trail segments
                    // show distance, gradient and class.
                    biz.Lines.Add(new MapPolyline
                    {
                        Points = item2.Points,
                        Color = (item2.Kind == SegKind.Terrain) ? 0xFFFFB000u : ((item2.Kind == SegKind.Manual) ? 0xFFD88CFFu : 0xFF00E5FFu),
                        Width = 4.0f,
                        Dash = (item2.IsOnTrail ? null : new float[2]
                        {
                            9f,
                            7f
                        }),
                        Label = (item2.IsOnTrail ? Localization.Strings.gA() : ((item2.Kind == SegKind.Terrain) ? Localization.Strings.Gz() : ((item2.Kind == SegKind.Manual) ? Localization.Strings.GZ() : (Localization.Strings.Gx() + item2.Distance.ToString(Localization.Strings.BK()) + Localization.Strings.GV() + item2.Gradient.ToString(Localization.Strings.BK()) + Localization.Strings.GY() + CoordinateParser.GradientClass(item2.Gradient) + Localization.Strings.Gy()))))
                    });
                }
            }
        }
        else if (profile.StartBound.HasValue && profile.EndBound.HasValue)
        {
            // Without legs but with both ends, a thin dashed line through start, waypoints and end
            // previews the order of the points.
            biz.Lines.Add(new MapPolyline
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
        // point, so MaxItems + 1 must be a valid index. Example: with two waypoints, leg 1 runs
        // from the first waypoint to the second.
        if (profile.MaxItems >= 0 && profile.StartBound.HasValue && profile.EndBound.HasValue)
        {
            List<GeoPoint> list = BuildPathPoints();
            var list2 = new List<GeoPoint>
            {
                list[profile.MaxItems]
            };
            list2.AddRange(profile.Candidates);
            list2.Add(list[profile.MaxItems + 1]);
            biz.Lines.Add(new MapPolyline
            {
                Points = list2,
                Color = 4292381951u,
                Width = 3f,
                Dash = new float[2]
                {
                    2f,
                    6f
                }
            });
            foreach (GeoPoint item3 in profile.Candidates)
            {
                biz.Markers.Add(new MapMarker
                {
                    Position = item3,
                    Kind = MarkerKind.DrawPt
                });
            }
        }

        if (profile.StartBound.HasValue)
        {
            // While active, the start marker is of kind You with a label; otherwise it is a plain
            // start marker.
            biz.Markers.Add(new MapMarker
            {
                Position = profile.StartBound.Value,
                Kind = (profile.IsActive ? MarkerKind.Me : MarkerKind.Start),
                Label = (profile.IsActive ? Localization.Strings.ga() : null)
            });
        }

        foreach (PlannerWaypoint item4 in profile.Choices)
        {
            biz.Markers.Add(new MapMarker
            {
                Position = item4.Point,
                Kind = MarkerKind.Pin,
                Label = item4.Caption
            });
        }

        if (profile.EndBound.HasValue)
        {
            biz.Markers.Add(new MapMarker
            {
                Position = profile.EndBound.Value,
                Kind = MarkerKind.End
            });
        }

        // ViewChanged is called once, after all lines and markers are in place.
        biz.ViewChanged();
    }

    private void BeginSegmentEdit(int index)
    {
        // Does nothing before a route exists, since only a computed leg can be replaced.
        if (profile.Entries != null)
        {
            // MaxItems serves both as the edit flag and as the index of the leg being drawn.
            profile.MaxItems = index;
            profile.Candidates = new List<GeoPoint>();
            // Marker clicks are turned off for the editing session; CommitSegment turns them back
            // on.
            mapView.Model.markerClicksDisabled = true;
            mapView.Model.ActiveTrack = new TrackEditor();
            // The map takes the side column's width while the leg is drawn, so the editor's banner
            // clears the layer button.
            sideScroller.IsVisible = false;
            // Adds the editor actions in this order: GoForward, RemoveLastWaypoint, GoBack.
            mapView.Model.ActiveTrack.Buttons.Add((Localization.Strings.Ey(), GoForward));
            mapView.Model.ActiveTrack.Buttons.Add((Localization.Strings.gB(), RemoveLastWaypoint));
            mapView.Model.ActiveTrack.Buttons.Add((Localization.Strings.gb(), GoBack));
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
            mapView.Model.ActiveTrack.Title = Localization.Strings.gC() + (profile.MaxItems + 1) + Localization.Strings.gc() + profile.Candidates.Count + Localization.Strings.gD() + (profile.Candidates.Count == 1 ? Localization.Strings.f() : Localization.Strings.FP()) + Localization.Strings.aZ();
        }

        // ViewChanged runs even when no editor is active.
        mapView.Model.ViewChanged();
    }

    private void CommitSegment(bool apply)
    {
        int num = profile.MaxItems;
        // A hand-drawn leg is kept only when applied, while a leg is under edit and Entries
        // exists; otherwise the candidates are simply dropped.
        if (apply && num >= 0 && profile.Entries != null)
        {
            List<GeoPoint> list = BuildPathPoints();
            var list2 = new List<GeoPoint>
            {
                list[num]
            };
            list2.AddRange(profile.Candidates);
            list2.Add(list[num + 1]);
            // Length sums straight distances between consecutive points: A through one candidate C
            // to B gives Distance(A, C) + Distance(C, B), and with no candidates it is the
            // straight distance from A to B.
            double num2 = 0.0;
            for (int i = 1; i < list2.Count; i++)
            {
                num2 += CoordinateParser.Distance(list2[i - 1], list2[i]);
            }

            // The leg is replaced in place by a single off-trail Manual segment, so its whole
            // length counts as off trail in the share.
            profile.Entries[num] = new RouteLeg
            {
                IsManual = true,
                Segments =
                {
                    new RouteSegment
                    {
                        IsOnTrail = false,
                        Kind = SegKind.Manual,
                        Points = list2,
                        Distance = num2
                    }
                }
            };
        }

        // The reset runs whether or not the leg was applied, returning MaxItems to -1 and
        // re-enabling marker clicks.
        profile.MaxItems = -1;
        profile.Candidates = new List<GeoPoint>();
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
        string text = ((profile.Notes.Trim().Length > 0) ? profile.Notes.Trim() : (Localization.Strings.gd() + DateTime.Now.ToString(Localization.Strings.gE(), DateCulture)));
        // Capped at 24 characters, so a 30-character note keeps only its first 24.
        return (text.Length > 24) ? text.Substring(0, 24) : text;
    }

    private string ComputeReport(string title)
    {
        // Points are labelled in path order: the start and end under fixed labels and the
        // waypoints with their captions. Both ends must be set.
        var list = new List<(GeoPoint, string)>
        {
            (profile.StartBound.Value, Localization.Strings.Gq())
        };
        list.AddRange(profile.Choices.Select((PlannerWaypoint item) => (item.Point, item.Caption)));
        list.Add((profile.EndBound.Value, Localization.Strings.GR()));
        return RouteExporter.Build(title, profile.Entries, list, profile.Weights);
    }
}
