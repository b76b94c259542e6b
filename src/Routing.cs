using System;
using System.Collections.Generic;
using App;
using CalnoRiaInstaller.Field;

namespace Routing;

/// <summary>One leg of a planned route, between two consecutive points.</summary>
internal sealed class RouteLeg
{
    public bool IsManual, IsPartial;
    public List<RouteSegment> Segments { get; } = new();
    public double Distance() => throw new NotImplementedException();
    public double TrailDistance() => throw new NotImplementedException();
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

internal static class RouteExporter
{
    public static string Build(string title, List<RouteLeg> legs, List<(GeoPoint, string)> points, Prefer preference) => throw new NotImplementedException();
}
