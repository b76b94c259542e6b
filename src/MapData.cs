using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace App;

public static class MapData
{
    public sealed class BaseLayerProfile
    {
        public string Id, Name, Description;
        public bool IsRaster;
        public uint Accent, Background, FillColor, GridColor, LabelColor, LineColor, MajorWayColor, MinorWayColor, PathColor, TrackColor, WayColor;
    }

    public sealed class VectorShape
    {
        public bool IsLine;
        public ScreenPoint[] Points;
    }

    public static readonly BaseLayerProfile[] Profiles = Array.Empty<BaseLayerProfile>();

    public static uint WithAlpha(uint color, double alpha) => throw new NotImplementedException();
    public static uint Blend(uint color, uint other, double amount) => throw new NotImplementedException();
    public static GeoPoint FromWorld(double x, double y, int zoom) => throw new NotImplementedException();
    public static double MetersPerPixel(double lat, int zoom) => throw new NotImplementedException();
    public static Task<int[]> FetchTerrainTileAsync(int z, int x, int y, bool terrain, bool raster, BaseLayerProfile profile) => throw new NotImplementedException();
    public static Task<List<VectorShape>> FetchVectorTileAsync(int z, int x, int y) => throw new NotImplementedException();
}

public static class TileFetcher
{
    public static Task<byte[]> FetchAsync(string url, string fallback, int timeoutSeconds) => throw new NotImplementedException();
}

public sealed class MapWay
{
    public int Kind;
    public double[] Lats, Lons;
    public bool IsOverlay() => throw new NotImplementedException();
}

public static class WayIndex
{
    public static List<MapWay> Query(double minLat, double minLon, double maxLat, double maxLon, Action onLoaded) => throw new NotImplementedException();
}
