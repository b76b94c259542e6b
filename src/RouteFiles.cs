using System;
using System.Collections.Generic;

namespace App.Map;

/// <summary>Reads route files (GPX).</summary>
internal static class LinkParser
{
    public static TrackSession A(string path, out string error) => throw new NotImplementedException();
}

/// <summary>A parsed route file.</summary>
internal sealed class TrackSession
{
    public string bpd;
    public List<TrackPoint> bpe = new();
    public List<TrackWaypoint> bpf = new();
    public double B, b, C;
    public bool bpg;
}

internal struct TrackPoint
{
    public double Lat, Lon, Height;
}

internal sealed class TrackWaypoint
{
    public double Percent, Rate;
    public string Label;
}

/// <summary>Reads the recorded activities (FIT) of a folder.</summary>
internal static class Channels
{
    public static IEnumerable<(string path, Reading reading)> A(string folder) => throw new NotImplementedException();
}

/// <summary>One recorded activity.</summary>
internal sealed class Reading
{
    public DateTime? bqe;
    public double bqf, bqg;
    public double? bqh;
    public List<ReadingSample> bqj = new();
    public bool A() => throw new NotImplementedException();
    public string a() => throw new NotImplementedException();
}

internal struct ReadingSample
{
    public double Lat, Lon;
}

internal sealed class EntryWrapper
{
    public string Label;
    public Reading Detail;
}
