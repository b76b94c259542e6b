/*
 * Tests the route planner on small hand-built ways, checks the GPX export by reading it back, and
 * drives the planner page once the licence settings are in place. Way turns an interleaved lat,
 * lon list into a MapWay. Router.Plan takes the points, the ways, a preference and an optional
 * height function, and returns legs, with the total climb in its out parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App;
using App.Map;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CalnoRiaInstaller.Field;
using Routing;
using Xunit;
using S = Localization.Strings;

namespace Program.Tests;

public class PlannerTests
{
    /// <summary>
    /// Even indices are latitudes and odd ones are longitudes: Way(3, 3.2, 101.8, 3.2, 101.81) has
    /// Lats [3.2, 3.2] and Lons [101.8, 101.81].
    /// </summary>
    private static MapWay Way(int kind, params double[] points) =>
        new() { Kind = kind, Lats = points.Where((_, i) => i % 2 == 0).ToArray(), Lons = points.Where((_, i) => i % 2 == 1).ToArray() };

    [Fact]
    public void LegsFollowTheTrailsJoinThemStraightAndEndPartialOffThem()
    {
        // An L of path; heights rise 0.4 m a metre north of 3.21.
        var ways = new List<MapWay> { Way(3, 3.200, 101.800, 3.200, 101.810, 3.210, 101.810) };
        var points = new List<GeoPoint> { new(3.2005, 101.800), new(3.210, 101.8105), new(3.230, 101.810) };
        List<RouteLeg> legs = Router.Plan(points, ways, Prefer.Trails, p => Math.Max(0, p.Lat - 3.21) * 111000 * 0.4, out double climb);

        Assert.Equal(2, legs.Count);
        // The first point is 0.0005 degree north of the trail's start and the second 0.0005 degree
        // east of its end, which gives a straight join at both ends.
        Assert.Equal(new[] { SegKind.Straight, SegKind.Trail, SegKind.Straight }, legs[0].Segments.Select(s => s.Kind));
        Assert.False(legs[0].IsPartial);
        // 0.01 degree east plus 0.01 degree north at this latitude is about 1110 m + 1112 m, some
        // 2222 m of trail.
        Assert.InRange(legs[0].TrailDistance(), 2200, 2250);
        // The third point lies 2 km past the trail's end: a steep straight line from there.
        Assert.True(legs[1].IsPartial);
        Assert.Equal(SegKind.Terrain, legs[1].Segments[^1].Kind);
        // The 0.02 degree northward stretch is about 2220 m, and the height function gives 0.02 *
        // 111000 * 0.4 = 888 m at its end: a 40 percent gradient and the 888 m climb checked next.
        Assert.InRange(legs[1].Segments[^1].Gradient, 39, 41);
        Assert.InRange(climb, 887, 889);
        // Without a height function the climb cannot be computed and comes back NaN.
        Router.Plan(points, ways, Prefer.Trails, null, out climb);
        Assert.True(double.IsNaN(climb));
    }

    [Fact]
    public void PreferenceChoosesBetweenRoadAndPath()
    {
        // A straight road and a longer path over a bend join the same two places.
        var ways = new List<MapWay> { Way(1, 3.200, 101.800, 3.200, 101.810, 3.200, 101.820), Way(3, 3.200, 101.800, 3.205, 101.810, 3.200, 101.820) };
        var points = new List<GeoPoint> { new(3.200, 101.800), new(3.200, 101.820) };
        // Trails takes the path over the bend, two stretches of about 556 m north by 1111 m east
        // for some 2485 m in all; Shortest takes the straight road of about 2222 m.
        Assert.InRange(Router.Plan(points, ways, Prefer.Trails, null, out _)[0].Distance(), 2470, 2490);
        Assert.InRange(Router.Plan(points, ways, Prefer.Shortest, null, out _)[0].Distance(), 2220, 2230);
    }

    [Fact]
    public void ExportedRouteReadsBackWithItsPointsAndWaypoints()
    {
        var leg = new RouteLeg { Segments = { new RouteSegment { Points = { new(3.2, 101.8), new(3.21, 101.8) } }, new RouteSegment { Points = { new(3.21, 101.8), new(3.21, 101.81) } } } };
        string gpx = RouteExporter.Build("Ridge", new() { leg }, new() { (new GeoPoint(3.2, 101.8), "From"), (new GeoPoint(3.21, 101.81), "To") }, Prefer.Roads);
        TrackSession route = GpxFile.Read(RoutesTests.Write("ridge.gpx", gpx), out _);
        Assert.Equal("Ridge", route.Name);
        // The two segments share the point 3.21, 101.8, so the read-back track has three points
        // rather than four.
        Assert.Equal(3, route.Points.Count);
        Assert.Equal(new[] { "From", "To" }, route.Waypoints.Select(w => w.Label));
        Assert.InRange(route.Distance, 2200, 2240);
    }

    [AvaloniaFact]
    public void LicensedPlannerComputesAndSavesTheRoute()
    {
        var window = WindowTests.Open();
        Assert.DoesNotContain(Step.Planner, window.Call<Step[]>("GetStepsFor", Section.Tactical));
        ConfigFile.SaveSetting(S.HJ(), "PlannerWatch");
        ConfigFile.SaveSetting(S.aC() + "PlannerWatch", "1");
        ConfigFile.SaveSetting(S.Dm() + "PlannerWatch", "on");
        try
        {
            Assert.Contains(Step.Planner, window.Call<Step[]>("GetStepsFor", Section.Tactical));
            window.Call("NavigateTo", Step.Planner);
            window.Get<TextBox>("waypointBox").Text = "3.2, north";
            // RunJobs runs the queued UI work, so the text change is handled before the label is
            // read.
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(S.CoordinateNotRead(), window.Get<TextBlock>("waypointLabel").Text);
            // Far from the ways of any other test's map, so no ways: one straight leg.
            window.Get<TextBox>("startBox").Text = "10.00, 20.00";
            window.Get<TextBox>("endBox").Text = "10.01, 20.00";
            Dispatcher.UIThread.RunJobs();
            var profile = window.Get<PlannerProfile>("profile");
            profile.RouteTitle = "Planner test";
            WindowTests.Click(window, window.Get<MenuAction>("computeAction").button);
            // The two ends are 0.01 degree of latitude apart, about 1112 m.
            Assert.InRange(profile.Legs.Single().Distance(), 1110, 1114);
            Assert.Equal(2, window.Get<StackPanel>("legPanel").Children.Count);

            WindowTests.Click(window, window.Get<MenuAction>("saveAction").button);
            string path = Path.Combine(PlatformPaths.RoutesFolder, "Planner test.gpx");
            Assert.Equal(new[] { "Planner test.gpx" }, profile.SavedFiles);
            Assert.Equal(2, GpxFile.Read(path, out _).Points.Count);
            File.Delete(path);

            // With a waypoint, its edit chip opens leg 0, which reaches it: a tap is then a point of that leg.
            window.Call("AppendPoint", new GeoPoint(10.005, 20.00));
            WindowTests.Click(window, window.Get<MenuAction>("computeAction").button);
            WindowTests.Click(window, window.Get<StackPanel>("pointList").GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == S.GO()));
            window.Call("AddPointFromMap", new GeoPoint(10.002, 20.00));
            Assert.Equal(0, profile.EditedLeg);
            Assert.Single(profile.DrawnPoints);
            Assert.Single(profile.Waypoints);
        }
        finally
        {
            // Kept in finally, so the setting is cleared even when an assertion fails.
            ConfigFile.SaveSetting(S.HJ(), null);
        }
    }
}
