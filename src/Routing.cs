/*
 * The planner's model and its router. Router.Plan makes one RouteLeg per pair of consecutive
 * points: the shortest path over the graph of the ways (shared vertices join ways), each edge's
 * length weighted by its kind and the routing preference, with straight connectors from a point
 * to the nearest way vertex and back. A leg whose end cannot be reached on the ways ends with a
 * straight line from the vertex nearest to it and is partial. Heights, when given, set each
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
internal sealed class ChoiceItem
{
    public GeoPoint Choice;
    public string Caption;
}

/// <summary>The planner's state.</summary>
internal sealed class PlannerProfile
{
    public GeoPoint? StartBound, EndBound, Cutoff;
    public List<ChoiceItem> Choices = new();
    public List<RouteLeg> Entries;
    public List<GeoPoint> Candidates = new();
    public List<string> Names = new();
    public int MaxItems = -1;
    public string RootPath, Notes, Title;
    public bool IsActive, IsEnabled;
    public double Threshold = double.NaN;
    public Prefer Weights;
}

internal static class Router
{
    // Metres: how far a point may lie from a way vertex to join the ways, and the spacing of the
    // height samples. A connector whose steepest stretch passes Steep percent is Terrain.
    private const double Snap = 250, Step = 50, Steep = 25;

    // Cost per metre by preference (Trails, Shortest, Roads) and way kind (0 minor road, 1 major
    // road, 2 motorway, 3 path, 4 track).
    private static readonly double[][] Weights = { new[] { 1.5, 2.5, 4, 1, 1 }, new[] { 1.0, 1, 1, 1, 1 }, new[] { 1.0, 1, 1, 2, 1.5 } };

    /// <summary>
    /// The legs between consecutive points; climb is the sum of the rises, NaN when height is null
    /// or has no value for some sample.
    /// </summary>
    public static List<RouteLeg> Plan(List<GeoPoint> points, List<MapWay> ways, Prefer prefer, Func<GeoPoint, double> height, out double climb)
    {
        var nodes = new List<GeoPoint>();
        var edges = new List<List<(int to, double length, double cost)>>();
        var index = new Dictionary<(long, long), int>();
        int Node(double lat, double lon)
        {
            var key = ((long)Math.Round(lat * 1e6), (long)Math.Round(lon * 1e6));
            if (!index.TryGetValue(key, out int id))
            {
                index[key] = id = nodes.Count;
                nodes.Add(new GeoPoint(lat, lon));
                edges.Add(new());
            }
            return id;
        }
        foreach (MapWay way in ways.Where(way => !way.IsOverlay()))
        {
            double weight = Weights[(int)prefer][Math.Clamp(way.Kind, 0, 4)];
            for (int i = 1; i < way.Lats.Length; i++)
            {
                int from = Node(way.Lats[i - 1], way.Lons[i - 1]), to = Node(way.Lats[i], way.Lons[i]);
                double length = CoordinateParser.Distance(nodes[from], nodes[to]);
                edges[from].Add((to, length, length * weight));
                edges[to].Add((from, length, length * weight));
            }
        }

        double rise = 0;
        var legs = new List<RouteLeg>();
        for (int i = 1; i < points.Count; i++)
        {
            GeoPoint a = points[i - 1], b = points[i];
            var leg = new RouteLeg();
            int start = Nearest(nodes, a, null), goal = Nearest(nodes, b, null);
            if (start < 0)
            {
                leg.IsPartial = true;
                leg.Segments.Add(Segment(new() { a, b }, false, height, ref rise));
            }
            else
            {
                // Dijkstra from the vertex nearest a; when b's vertex is not reached, the path
                // ends at the reached vertex nearest b.
                var cost = new Dictionary<int, double> { [start] = 0 };
                var previous = new Dictionary<int, int>();
                var done = new HashSet<int>();
                var queue = new PriorityQueue<int, double>();
                queue.Enqueue(start, 0);
                while (queue.TryDequeue(out int node, out double sum) && node != goal)
                {
                    if (!done.Add(node)) continue;
                    foreach (var edge in edges[node])
                    {
                        if (!cost.TryGetValue(edge.to, out double known) || sum + edge.cost < known)
                        {
                            cost[edge.to] = sum + edge.cost;
                            previous[edge.to] = node;
                            queue.Enqueue(edge.to, sum + edge.cost);
                        }
                    }
                }
                int end = goal >= 0 && cost.ContainsKey(goal) ? goal : Nearest(nodes, b, cost.Keys);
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

    // The vertex nearest the point among candidates (all vertices within Snap when null), or -1.
    private static int Nearest(List<GeoPoint> nodes, GeoPoint point, IEnumerable<int> candidates)
    {
        int best = -1;
        double bestDistance = candidates == null ? Snap : double.MaxValue;
        foreach (int node in candidates ?? Enumerable.Range(0, nodes.Count))
        {
            double distance = CoordinateParser.Distance(nodes[node], point);
            if (distance < bestDistance)
            {
                best = node;
                bestDistance = distance;
            }
        }
        return best;
    }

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
                samples.Add((new GeoPoint(a.Lat + (b.Lat - a.Lat) * s / count, a.Lon + (b.Lon - a.Lon) * s / count), segment.Distance + length * s / count));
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
        var gpx = new XElement(Gpx + "gpx", new XAttribute("version", "1.1"), new XAttribute("creator", typeof(RouteExporter).Assembly.GetName().Name), new XElement(Gpx + "metadata", new XElement(Gpx + "name", title)));
        foreach ((GeoPoint point, string label) in points) gpx.Add(Point("wpt", point, new XElement(Gpx + "name", label)));
        gpx.Add(route);
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), gpx).Declaration + "\n" + gpx;
    }

    private static XElement Point(string name, GeoPoint point, params object[] content) =>
        new(Gpx + name, new XAttribute("lat", point.Lat.ToString("0.0000000", CultureInfo.InvariantCulture)), new XAttribute("lon", point.Lon.ToString("0.0000000", CultureInfo.InvariantCulture)), content);
}
