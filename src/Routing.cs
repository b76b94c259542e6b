/*
 * The planner's model and its router. Router.Plan makes one RouteLeg per pair of consecutive
 * points: the shortest path over the graph of the ways (shared vertices join ways), each edge's
 * length weighted by its kind and the routing preference, with straight connectors from a point
 * to the nearest place on a way and back. A leg whose end cannot be reached on the ways ends with
 * a straight line from the reached vertex nearest to it and is partial. Heights, when given, set each
 * segment's gradient (the steepest stretch, in percent), mark steep connectors as Terrain and sum
 * the climb. RouteExporter writes the legs as a GPX route.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using App;
using CalnoRiaInstaller.Field;

namespace Routing;

/// <summary>One leg of a planned route, between two consecutive points.</summary>
internal sealed class RouteLeg
{
    public bool IsManual, IsPartial;
    public List<RouteSegment> Segments { get; } = new();
    public double Distance() => Segments.Sum(segment => segment.Distance);
    public double TrailDistance() => Segments.Where(segment => segment.IsOnTrail).Sum(segment => segment.Distance);
}

internal sealed class RouteSegment
{
    public List<GeoPoint> Points = new();
    public double Distance, Gradient;
    public bool IsOnTrail;
    public SegKind Kind;
}

/// <summary>A planner waypoint.</summary>
internal sealed class PlannerWaypoint
{
    public GeoPoint Point;
    public string Caption;
}

/// <summary>The planner's state.</summary>
internal sealed class PlannerProfile
{
    public GeoPoint? Start, End, BeaconPosition;
    public List<PlannerWaypoint> Waypoints = new();
    public List<RouteLeg> Legs;
    public List<GeoPoint> DrawnPoints = new();
    public List<string> SavedFiles = new();
    public int EditedLeg = -1;
    public string TapMode, RouteTitle, BeaconId;
    public bool StartsAtBeacon, IsBusy;
    public double Climb = double.NaN;
    public Prefer Preference;
}

internal static class Router
{
    // Metres: how far a point may lie from a way to join it, and the spacing of the height
    // samples. A connector whose steepest stretch passes Steep percent is Terrain.
    private const double Snap = 400, Step = 50, Steep = 25;

    // Cost per metre by preference (Trails, Shortest, Roads) and way kind (0 minor road, 1 major
    // road, 2 highway, 3 path, 4 track).
    private static readonly double[][] Weights = { new[] { 1.5, 2.5, 4, 1, 1 }, new[] { 1.0, 1, 1, 1, 1 }, new[] { 1.0, 1, 1, 2, 1.5 } };

    /// <summary>
    /// The legs between consecutive points; climb is the sum of the rises, NaN when height is null
    /// or has no value for some sample.
    /// </summary>
    public static List<RouteLeg> Plan(List<GeoPoint> points, List<MapWay> ways, Prefer prefer, Func<GeoPoint, double> height, out double climb)
    {
        var nodes = new List<GeoPoint>();
        var edges = new List<List<(int to, double length, double weight)>>();
        var index = new Dictionary<(long, long), int>();
        int Node(GeoPoint point)
        {
            var key = ((long)Math.Round(point.Lat * 1e6), (long)Math.Round(point.Lon * 1e6));
            if (!index.TryGetValue(key, out int id))
            {
                index[key] = id = nodes.Count;
                nodes.Add(point);
                edges.Add(new());
            }
            return id;
        }
        void Link(int from, int to, double weight)
        {
            double length = CoordinateParser.Distance(nodes[from], nodes[to]);
            edges[from].Add((to, length, weight));
            edges[to].Add((from, length, weight));
        }
        foreach (MapWay way in ways)
        {
            for (int i = 1; i < way.Lats.Length; i++)
            {
                Link(Node(new GeoPoint(way.Lats[i - 1], way.Lons[i - 1])), Node(new GeoPoint(way.Lats[i], way.Lons[i])), Weights[(int)prefer][Math.Clamp(way.Kind, 0, 4)]);
            }
        }
        // A point within Snap of a way joins it at the nearest place, a new vertex splitting that
        // edge; -1 when no way is near.
        int Join(GeoPoint point)
        {
            (int from, int to, double weight, double t) best = (-1, -1, 0, 0);
            double bestDistance = Snap, scale = Math.Cos(point.Lat * Math.PI / 180);
            for (int from = 0; from < nodes.Count; from++)
            {
                foreach (var (to, _, weight) in edges[from].Where(edge => edge.to > from))
                {
                    GeoPoint u = nodes[from], v = nodes[to];
                    double dx = (v.Lon - u.Lon) * scale, dy = v.Lat - u.Lat, square = dx * dx + dy * dy;
                    double t = square > 0 ? Math.Clamp(((point.Lon - u.Lon) * scale * dx + (point.Lat - u.Lat) * dy) / square, 0, 1) : 0;
                    double distance = CoordinateParser.Distance(point, Lerp(u, v, t));
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = (from, to, weight, t);
                    }
                }
            }
            if (best.from < 0) return -1;
            if (best.t <= 0 || best.t >= 1) return best.t <= 0 ? best.from : best.to;
            edges[best.from].RemoveAll(edge => edge.to == best.to);
            edges[best.to].RemoveAll(edge => edge.to == best.from);
            int id = nodes.Count;
            nodes.Add(Lerp(nodes[best.from], nodes[best.to], best.t));
            edges.Add(new());
            Link(best.from, id, best.weight);
            Link(id, best.to, best.weight);
            return id;
        }
        int[] joined = points.Select(Join).ToArray();

        double rise = 0;
        var legs = new List<RouteLeg>();
        for (int i = 1; i < points.Count; i++)
        {
            GeoPoint a = points[i - 1], b = points[i];
            int start = joined[i - 1], goal = joined[i];
            var leg = new RouteLeg();
            if (start < 0)
            {
                leg.IsPartial = true;
                leg.Segments.Add(Segment(new() { a, b }, false, height, ref rise));
            }
            else
            {
                // Dijkstra from where a joins the ways; when b's place is not reached, the path
                // ends at the reached vertex nearest b.
                var cost = new Dictionary<int, double> { [start] = 0 };
                var previous = new Dictionary<int, int>();
                var done = new HashSet<int>();
                var queue = new PriorityQueue<int, double>();
                queue.Enqueue(start, 0);
                while (queue.TryDequeue(out int node, out double sum) && node != goal)
                {
                    if (!done.Add(node)) continue;
                    foreach (var (to, length, weight) in edges[node])
                    {
                        if (!cost.TryGetValue(to, out double known) || sum + length * weight < known)
                        {
                            cost[to] = sum + length * weight;
                            previous[to] = node;
                            queue.Enqueue(to, sum + length * weight);
                        }
                    }
                }
                int end = goal >= 0 && cost.ContainsKey(goal) ? goal : cost.Keys.MinBy(node => CoordinateParser.Distance(nodes[node], b));
                leg.IsPartial = end != goal;
                var path = new List<GeoPoint> { nodes[end] };
                for (int node = end; node != start; node = previous[node]) path.Insert(0, nodes[previous[node]]);
                if (CoordinateParser.Distance(a, path[0]) >= 1) leg.Segments.Add(Segment(new() { a, path[0] }, false, height, ref rise));
                if (path.Count > 1) leg.Segments.Add(Segment(path, true, height, ref rise));
                if (CoordinateParser.Distance(path[^1], b) >= 1) leg.Segments.Add(Segment(new() { path[^1], b }, false, height, ref rise));
            }
            legs.Add(leg);
        }
        climb = rise;
        return legs;
    }

    private static GeoPoint Lerp(GeoPoint from, GeoPoint to, double t) => new(from.Lat + (to.Lat - from.Lat) * t, from.Lon + (to.Lon - from.Lon) * t);

    // A segment through the points; heights are sampled every Step metres along it.
    private static RouteSegment Segment(List<GeoPoint> points, bool onTrail, Func<GeoPoint, double> height, ref double rise)
    {
        var segment = new RouteSegment { Points = points, IsOnTrail = onTrail, Kind = onTrail ? SegKind.Trail : SegKind.Straight };
        var samples = new List<(GeoPoint point, double at)> { (points[0], 0) };
        for (int i = 1; i < points.Count; i++)
        {
            GeoPoint a = points[i - 1], b = points[i];
            double length = CoordinateParser.Distance(a, b);
            int count = Math.Max(1, (int)Math.Ceiling(length / Step));
            for (int s = 1; s <= count; s++)
            {
                samples.Add((Lerp(a, b, (double)s / count), segment.Distance + length * s / count));
            }
            segment.Distance += length;
        }
        double[] heights = samples.Select(sample => height?.Invoke(sample.point) ?? double.NaN).ToArray();
        for (int i = 1; i < heights.Length; i++)
        {
            // Math.Max keeps a NaN, so one unknown height leaves the climb NaN.
            double change = heights[i] - heights[i - 1], run = samples[i].at - samples[i - 1].at;
            rise += Math.Max(0, change);
            if (run > 0 && !double.IsNaN(change)) segment.Gradient = Math.Max(segment.Gradient, Math.Abs(change) / run * 100);
        }
        if (!onTrail && segment.Gradient >= Steep) segment.Kind = SegKind.Terrain;
        return segment;
    }
}

internal static class RouteExporter
{
    private static readonly XNamespace Gpx = "http://www.topografix.com/GPX/1/1";

    /// <summary>A GPX route of the legs' points, the labelled points as waypoints, the preference as the route's type.</summary>
    public static string Build(string title, List<RouteLeg> legs, List<(GeoPoint, string)> points, Prefer preference)
    {
        var route = new XElement(Gpx + "rte", new XElement(Gpx + "name", title), new XElement(Gpx + "type", preference.ToString()));
        GeoPoint? last = null;
        foreach (GeoPoint point in legs.SelectMany(leg => leg.Segments.SelectMany(segment => segment.Points)))
        {
            if (last is { } previous && previous.Lat == point.Lat && previous.Lon == point.Lon) continue;
            route.Add(Point("rtept", point));
            last = point;
        }
        var gpx = new XElement(Gpx + "gpx", new XAttribute("version", "1.1"), new XAttribute("creator", Localization.Strings.GpxCreator()), new XElement(Gpx + "metadata", new XElement(Gpx + "name", title)));
        foreach ((GeoPoint point, string label) in points) gpx.Add(Point("wpt", point, new XElement(Gpx + "name", label)));
        gpx.Add(route);
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), gpx).Declaration + "\n" + gpx;
    }

    private static XElement Point(string name, GeoPoint point, params object[] content) =>
        new(Gpx + name, new XAttribute("lat", point.Lat.ToString("0.0000000", CultureInfo.InvariantCulture)), new XAttribute("lon", point.Lon.ToString("0.0000000", CultureInfo.InvariantCulture)), content);
}
