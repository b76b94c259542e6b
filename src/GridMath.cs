/*
 * Grid coordinates on the WGS 84 ellipsoid: UTM (Snyder's series), MGRS built on it, and the
 * Malaysian rectified skew orthomorphic grids (Hotine oblique Mercator, variant A) of the
 * peninsula and of Borneo. CoordinateParser formats, measures and reads typed coordinates.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Localization;

namespace App;

public static class GridMath
{
    private const double A = 6378137, F = 1 / 298.257223563, K0 = 0.9996, E2 = F * (2 - F), Ep2 = E2 / (1 - E2), Rad = Math.PI / 180;
    private const string Bands = "CDEFGHJKLMNPQRSTUVWX", Columns = "ABCDEFGHJKLMNPQRSTUVWXYZ", Rows = "ABCDEFGHJKLMNPQRSTUV";

    /// <summary>Six-degree zone, with the wider zones of south-west Norway and Svalbard.</summary>
    public static int ZoneOf(double lat, double lon)
    {
        if (lat >= 56 && lat < 64 && lon >= 3 && lon < 12) return 32;
        if (lat >= 72 && lon >= 0 && lon < 42) return lon < 9 ? 31 : lon < 21 ? 33 : lon < 33 ? 35 : 37;
        return (int)Math.Floor((lon + 180) / 6) % 60 + 1;
    }

    /// <summary>
    /// Easting with its 500 km false easting; northing from the equator, negative to the south
    /// (the texts add the southern 10 000 km false northing).
    /// </summary>
    public static void ToUtm(double lat, double lon, int zone, out double easting, out double northing)
    {
        double phi = lat * Rad, n = A / Math.Sqrt(1 - E2 * Math.Sin(phi) * Math.Sin(phi));
        double t = Math.Tan(phi) * Math.Tan(phi), c = Ep2 * Math.Cos(phi) * Math.Cos(phi), a = Math.Cos(phi) * (lon - (zone * 6 - 183)) * Rad;
        double e4 = E2 * E2, e6 = e4 * E2;
        double m = A * ((1 - E2 / 4 - 3 * e4 / 64 - 5 * e6 / 256) * phi - (3 * E2 / 8 + 3 * e4 / 32 + 45 * e6 / 1024) * Math.Sin(2 * phi)
            + (15 * e4 / 256 + 45 * e6 / 1024) * Math.Sin(4 * phi) - 35 * e6 / 3072 * Math.Sin(6 * phi));
        easting = K0 * n * (a + (1 - t + c) * Math.Pow(a, 3) / 6 + (5 - 18 * t + t * t + 72 * c - 58 * Ep2) * Math.Pow(a, 5) / 120) + 500000;
        northing = K0 * (m + n * Math.Tan(phi) * (a * a / 2 + (5 - t + 9 * c + 4 * c * c) * Math.Pow(a, 4) / 24
            + (61 - 58 * t + t * t + 600 * c - 330 * Ep2) * Math.Pow(a, 6) / 720));
    }

    /// <summary>The inverse of ToUtm; south says the northing carries the southern false northing.</summary>
    public static GeoPoint? FromUtm(double easting, double northing, int zone, bool south)
    {
        double e4 = E2 * E2, e6 = e4 * E2, e1 = (1 - Math.Sqrt(1 - E2)) / (1 + Math.Sqrt(1 - E2));
        double mu = (south ? northing - 10000000 : northing) / K0 / (A * (1 - E2 / 4 - 3 * e4 / 64 - 5 * e6 / 256));
        double p = mu + (3 * e1 / 2 - 27 * Math.Pow(e1, 3) / 32) * Math.Sin(2 * mu) + (21 * e1 * e1 / 16 - 55 * Math.Pow(e1, 4) / 32) * Math.Sin(4 * mu)
            + 151 * Math.Pow(e1, 3) / 96 * Math.Sin(6 * mu) + 1097 * Math.Pow(e1, 4) / 512 * Math.Sin(8 * mu);
        double s = Math.Sin(p), c = Ep2 * Math.Cos(p) * Math.Cos(p), t = Math.Tan(p) * Math.Tan(p);
        double n = A / Math.Sqrt(1 - E2 * s * s), r = A * (1 - E2) / Math.Pow(1 - E2 * s * s, 1.5), d = (easting - 500000) / (n * K0);
        double lat = p - n * Math.Tan(p) / r * (d * d / 2 - (5 + 3 * t + 10 * c - 4 * c * c - 9 * Ep2) * Math.Pow(d, 4) / 24
            + (61 + 90 * t + 298 * c + 45 * t * t - 252 * Ep2 - 3 * c * c) * Math.Pow(d, 6) / 720);
        double lon = (d - (1 + 2 * t + c) * Math.Pow(d, 3) / 6 + (5 - 2 * c + 28 * t - 3 * c * c + 8 * Ep2 + 24 * t * t) * Math.Pow(d, 5) / 120) / Math.Cos(p);
        return double.IsFinite(lat) && double.IsFinite(lon) ? new GeoPoint(lat / Rad, zone * 6 - 183 + lon / Rad) : null;
    }

    private static char Band(double lat) => Bands[Math.Clamp((int)Math.Floor((lat + 80) / 8), 0, 19)];

    /// <summary>Zone and band, then easting and northing in whole metres, e.g. "47N 820183 358288".</summary>
    public static string FormatUtm(GeoPoint point)
    {
        int zone = ZoneOf(point.Lat, point.Lon);
        ToUtm(point.Lat, point.Lon, zone, out double e, out double n);
        return FormattableString.Invariant($"{zone}{Band(point.Lat)} {Math.Floor(e)} {Math.Floor(n < 0 ? n + 10000000 : n)}");
    }

    /// <summary>
    /// Zone and band, the 100 km square, then digits/2 figures each of easting and northing
    /// (truncated), e.g. "47N QU 20183 58288" at 10 digits.
    /// </summary>
    public static string FormatMgrs(GeoPoint point, int digits)
    {
        int zone = ZoneOf(point.Lat, point.Lon), half = digits / 2;
        ToUtm(point.Lat, point.Lon, zone, out double e, out double n);
        if (n < 0) n += 10000000;
        double unit = Math.Pow(10, 5 - half);
        char column = Columns[(zone - 1) % 3 * 8 + ((int)(e / 100000) + 7) % 8], row = Rows[((int)(n / 100000) + (zone % 2 == 0 ? 5 : 0)) % 20];
        string figures = new('0', half);
        return $"{zone}{Band(point.Lat)} {column}{row} {Math.Floor(e % 100000 / unit).ToString(figures)} {Math.Floor(n % 100000 / unit).ToString(figures)}";
    }

    /// <summary>Reads the zone, band, square and figures of an MGRS text back to its square's south-west corner.</summary>
    internal static GeoPoint? ParseMgrs(int zone, char band, char column, char row, string figures)
    {
        int half = figures.Length / 2, col = Columns.IndexOf(column) - (zone - 1) % 3 * 8;
        if (figures.Length % 2 != 0 || col < 0 || col > 7) return null;
        double unit = Math.Pow(10, 5 - half);
        double e = (col + 1) * 100000 + (half > 0 ? double.Parse(figures[..half]) * unit : 0);
        double n = (Rows.IndexOf(row) - (zone % 2 == 0 ? 5 : 0) + 20) % 20 * 100000 + (half > 0 ? double.Parse(figures[half..]) * unit : 0);
        // The row letters repeat every 2000 km: take the first repeat at or above the band's
        // lowest northing, less a margin for the band's bulge away from the central meridian.
        bool south = band < 'N';
        ToUtm(-80 + 8 * Bands.IndexOf(band), zone * 6 - 183, zone, out _, out double bottom);
        while (n < bottom + (south ? 10000000 : 0) - 500000) n += 2000000;
        return FromUtm(e, n, zone, south);
    }

    // ---- RSO ------------------------------------------------------------------------------

    /// <summary>
    /// Centre latitude and longitude, azimuth of the initial line, angle from the rectified to the
    /// skew grid, false easting, and the area each grid serves (south, west, north, east): the
    /// peninsula first, then Borneo. Both have the scale 0.99984 on the initial line.
    /// </summary>
    private static readonly double[][] Rso =
    {
        new[] { 4, 102.25, 323.0257905, 323.130102361111, 804671, 1.2, 99.5, 6.8, 104.7 },
        new[] { 4, 115, 53.31580995, 53.130102354156, 0, 0.8, 109.5, 7.4, 119.3 },
    };

    private static bool Inside(double lat, double lon, double[] g) => lat >= g[5] && lon >= g[6] && lat <= g[7] && lon <= g[8];

    private static double[] Skew(double lat, double lon, double[] g)
    {
        double e = Math.Sqrt(E2), pc = g[0] * Rad, alpha = g[2] * Rad, gamma = g[3] * Rad;
        double b = Math.Sqrt(1 + E2 * Math.Pow(Math.Cos(pc), 4) / (1 - E2));
        double a = A * b * 0.99984 * Math.Sqrt(1 - E2) / (1 - E2 * Math.Sin(pc) * Math.Sin(pc));
        double T(double phi) => Math.Tan(Math.PI / 4 - phi / 2) / Math.Pow((1 - e * Math.Sin(phi)) / (1 + e * Math.Sin(phi)), e / 2);
        double d = b * Math.Sqrt(1 - E2) / (Math.Cos(pc) * Math.Sqrt(1 - E2 * Math.Sin(pc) * Math.Sin(pc)));
        double f = d + Math.Sqrt(Math.Max(0, d * d - 1)) * Math.Sign(pc), h = f * Math.Pow(T(pc), b), g0 = Math.Asin(Math.Sin(alpha) / d);
        double l0 = g[1] * Rad - Math.Asin((f - 1 / f) / 2 * Math.Tan(g0)) / b;
        double q = h / Math.Pow(T(lat * Rad), b), s = (q - 1 / q) / 2, t = (q + 1 / q) / 2, v = Math.Sin(b * (lon * Rad - l0));
        double u = (-v * Math.Cos(g0) + s * Math.Sin(g0)) / t;
        double vv = a * Math.Log((1 - u) / (1 + u)) / (2 * b), uu = a * Math.Atan2(s * Math.Cos(g0) + v * Math.Sin(g0), Math.Cos(b * (lon * Rad - l0))) / b;
        return new[] { vv * Math.Cos(gamma) + uu * Math.Sin(gamma) + g[4], uu * Math.Cos(gamma) - vv * Math.Sin(gamma) };
    }

    /// <summary>Easting and northing on the grid whose area holds the point (west says the peninsula's), or null outside both.</summary>
    public static double[] ToRso(GeoPoint point, out bool west)
    {
        west = Inside(point.Lat, point.Lon, Rso[0]);
        return west || Inside(point.Lat, point.Lon, Rso[1]) ? Skew(point.Lat, point.Lon, Rso[west ? 0 : 1]) : null;
    }

    /// <summary>
    /// The inverse by Newton's steps from near; null when they do not settle or the point lies
    /// outside the grid's area.
    /// </summary>
    public static GeoPoint? FromRso(double easting, double northing, bool west, GeoPoint near)
    {
        double[] g = Rso[west ? 0 : 1];
        double lat = near.Lat, lon = near.Lon, h = 1e-6;
        for (int i = 0; i < 20; i++)
        {
            double[] p = Skew(lat, lon, g), pl = Skew(lat + h, lon, g), pn = Skew(lat, lon + h, g);
            double a = (pl[0] - p[0]) / h, b = (pn[0] - p[0]) / h, c = (pl[1] - p[1]) / h, d = (pn[1] - p[1]) / h, det = a * d - b * c;
            double dLat = (d * (easting - p[0]) - b * (northing - p[1])) / det, dLon = (a * (northing - p[1]) - c * (easting - p[0])) / det;
            lat += dLat; lon += dLon;
            if (Math.Abs(dLat) + Math.Abs(dLon) < 1e-10) return Inside(lat, lon, g) ? new GeoPoint(lat, lon) : null;
        }
        return null;
    }

    /// <summary>Easting and northing in whole metres, or null outside both grids.</summary>
    public static string FormatRso(GeoPoint point) => ToRso(point, out _) is { } v ? FormattableString.Invariant($"{Math.Floor(v[0])} {Math.Floor(v[1])}") : null;
}

public static class CoordinateParser
{
    private const double Earth = 6371008.8, Rad = Math.PI / 180;

    /// <summary>The point as MGRS text with the given number of figures.</summary>
    public static string Format(GeoPoint point, int digits) => GridMath.FormatMgrs(point, digits);

    /// <summary>Great-circle distance in metres (haversine).</summary>
    public static double Distance(GeoPoint from, GeoPoint to)
    {
        double h = Math.Pow(Math.Sin((to.Lat - from.Lat) * Rad / 2), 2) + Math.Cos(from.Lat * Rad) * Math.Cos(to.Lat * Rad) * Math.Pow(Math.Sin((to.Lon - from.Lon) * Rad / 2), 2);
        return 2 * Earth * Math.Asin(Math.Sqrt(h));
    }

    /// <summary>Initial bearing in degrees clockwise from north, 0 up to 360.</summary>
    public static double Bearing(GeoPoint from, GeoPoint to)
    {
        double dLon = (to.Lon - from.Lon) * Rad;
        double y = Math.Sin(dLon) * Math.Cos(to.Lat * Rad), x = Math.Cos(from.Lat * Rad) * Math.Sin(to.Lat * Rad) - Math.Sin(from.Lat * Rad) * Math.Cos(to.Lat * Rad) * Math.Cos(dLon);
        return (Math.Atan2(y, x) / Rad + 360) % 360;
    }

    /// <summary>The nearest of the eight compass points.</summary>
    public static string CompassPoint(double heading) =>
        new[] { Strings.CompassN(), Strings.CompassNE(), Strings.CompassE(), Strings.CompassSE(), Strings.CompassS(), Strings.CompassSW(), Strings.CompassW(), Strings.CompassNW() }
            [(int)Math.Round((heading % 360 + 360) % 360 / 45) % 8];

    /// <summary>Class of a gradient in percent, uphill or down.</summary>
    public static string GradientClass(double gradient) =>
        Math.Abs(gradient) < 5 ? Strings.GradientFlat() : Math.Abs(gradient) < 10 ? Strings.GradientModerate() : Math.Abs(gradient) < 20 ? Strings.GradientSteep() : Strings.GradientVerySteep();

    /// <summary>
    /// Reads decimal degrees ("3.24, 101.88") or the UTM and MGRS texts that GridMath formats;
    /// null when the text is none of them or lies out of range.
    /// </summary>
    public static GeoPoint? Parse(string text)
    {
        text = text.Trim().ToUpperInvariant();
        Match m = Regex.Match(text, @"^(-?\d+(?:\.\d+)?)\s*[,\s]\s*(-?\d+(?:\.\d+)?)$");
        if (m.Success)
        {
            double lat = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), lon = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            return Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180 ? new GeoPoint(lat, lon) : null;
        }
        m = Regex.Match(text, @"^(\d{1,2})([C-HJ-NP-X])\s+(\d+(?:\.\d+)?)\s+(\d+(?:\.\d+)?)$");
        if (m.Success && int.Parse(m.Groups[1].Value) is >= 1 and <= 60 and var zone)
            return GridMath.FromUtm(double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture), zone, m.Groups[2].Value[0] < 'N');
        m = Regex.Match(text, @"^(\d{1,2})([C-HJ-NP-X])\s*([A-HJ-NP-Z])([A-HJ-NP-V])\s*(\d{0,5})\s*(\d{0,5})$");
        return m.Success && int.Parse(m.Groups[1].Value) is >= 1 and <= 60 and var mgrsZone
            ? GridMath.ParseMgrs(mgrsZone, m.Groups[2].Value[0], m.Groups[3].Value[0], m.Groups[4].Value[0], m.Groups[5].Value + m.Groups[6].Value)
            : null;
    }
}
