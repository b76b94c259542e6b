using System;

namespace App;

public static class GridMath
{
    public static int ZoneOf(double lat, double lon) => throw new NotImplementedException();
    public static void ToUtm(double lat, double lon, int zone, out double easting, out double northing) => throw new NotImplementedException();
    public static GeoPoint? FromUtm(double easting, double northing, int zone, bool north) => throw new NotImplementedException();
    public static string FormatUtm(GeoPoint point) => throw new NotImplementedException();
    public static string FormatMgrs(GeoPoint point, int digits) => throw new NotImplementedException();
    public static double[] ToRso(GeoPoint point, out bool inside) => throw new NotImplementedException();
    public static GeoPoint? FromRso(double easting, double northing, bool west, GeoPoint near) => throw new NotImplementedException();
    public static string FormatRso(GeoPoint point) => throw new NotImplementedException();
}

public static class CoordinateParser
{
    public static string Format(GeoPoint point, int digits) => throw new NotImplementedException();
    public static double Distance(GeoPoint from, GeoPoint to) => throw new NotImplementedException();
    public static double a(GeoPoint from, GeoPoint to) => throw new NotImplementedException();
    public static string A(double heading) => throw new NotImplementedException();
    public static string GradientClass(double gradient) => throw new NotImplementedException();
}
