/*
 * The files behind the Routes and Activities pages: route files (GPX) read into a TrackSession,
 * the watch's recorded activities (FIT) read into a Reading, and an activity's track written back
 * as a route file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Localization;

namespace App.Map;

/// <summary>Reads route files (GPX).</summary>
internal static class GpxFile
{
    /// <summary>Track and route points, waypoints and heights of a GPX file; throws on a file it cannot read.</summary>
    public static TrackSession Read(string path, out string error)
    {
        // Nothing the file holds is only half read: it is read whole or it throws.
        error = null;
        XElement root = XDocument.Load(path).Root;
        if (root.Name.LocalName != "gpx")
        {
            throw new InvalidDataException(path);
        }
        XNamespace ns = root.Name.Namespace;
        var track = new TrackSession
        {
            Name = new[] { "metadata", "trk", "rte" }.Select(name => (string)root.Element(ns + name)?.Element(ns + "name"))
                .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? Path.GetFileNameWithoutExtension(path),
        };
        foreach (XElement point in root.Descendants(ns + "trkpt").Concat(root.Descendants(ns + "rtept")))
        {
            track.Points.Add(new TrackPoint { Lat = (double)point.Attribute("lat"), Lon = (double)point.Attribute("lon"), Height = (double?)point.Element(ns + "ele") });
        }
        foreach (XElement point in root.Elements(ns + "wpt"))
        {
            track.Waypoints.Add(new TrackWaypoint { Lat = (double)point.Attribute("lat"), Lon = (double)point.Attribute("lon"), Label = (string)point.Element(ns + "name") });
        }
        for (int index = 1; index < track.Points.Count; index++)
        {
            track.Distance += CoordinateParser.Distance(new GeoPoint(track.Points[index - 1].Lat, track.Points[index - 1].Lon), new GeoPoint(track.Points[index].Lat, track.Points[index].Lon));
        }
        List<double> heights = track.Points.Where(point => point.Height.HasValue).Select(point => point.Height.Value).ToList();
        track.HasHeights = heights.Count > 0;
        if (track.HasHeights)
        {
            track.MinHeight = heights.Min();
            track.MaxHeight = heights.Max();
        }
        return track;
    }

    /// <summary>Writes an activity's track, with its heights and times, as a GPX route file.</summary>
    public static void Save(Reading reading, string path)
    {
        XNamespace ns = "http://www.topografix.com/GPX/1/1";
        new XDocument(new XElement(ns + "gpx", new XAttribute("version", "1.1"), new XAttribute("creator", Strings.GpxCreator()),
            new XElement(ns + "trk", new XElement(ns + "name", reading.DisplayName()), new XElement(ns + "trkseg",
                reading.Samples.Select(sample => new XElement(ns + "trkpt", new XAttribute("lat", sample.Lat), new XAttribute("lon", sample.Lon),
                    sample.Height.HasValue ? new XElement(ns + "ele", sample.Height.Value) : null, new XElement(ns + "time", sample.Time))))))).Save(path);
    }
}

/// <summary>A parsed route file.</summary>
internal sealed class TrackSession
{
    public string Name;
    public List<TrackPoint> Points = new();
    public List<TrackWaypoint> Waypoints = new();
    public double Distance, MinHeight, MaxHeight;
    public bool HasHeights;
}

internal struct TrackPoint
{
    public double Lat, Lon;
    public double? Height;
}

internal sealed class TrackWaypoint
{
    public double Lat, Lon;
    public string Label;
}

/// <summary>Reads the recorded activities (FIT) of a folder.</summary>
internal static class FitFile
{
    private static readonly DateTime Epoch = new(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>Each activity file of the folder with its reading, null for one that cannot be read; nothing for a missing folder.</summary>
    public static IEnumerable<(string path, Reading reading)> ReadFolder(string folder)
    {
        if (!Directory.Exists(folder))
        {
            yield break;
        }
        foreach (string path in Directory.GetFiles(folder, "*.fit").Order())
        {
            Reading reading;
            try
            {
                reading = Read(path);
            }
            catch
            {
                reading = null;
            }
            yield return (path, reading);
        }
    }

    /// <summary>
    /// One activity file: its record messages (position, altitude) and its session message
    /// (start, distance, time, ascent). Throws on a file it cannot read, a truncated one included.
    /// </summary>
    public static Reading Read(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        int at = data[0];
        int end = at + BitConverter.ToInt32(data, 4);
        if (data.Length < end || Encoding.ASCII.GetString(data, 8, 4) != ".FIT")
        {
            throw new InvalidDataException(path);
        }
        var reading = new Reading { Name = Path.GetFileNameWithoutExtension(path) };
        // Per local message type: the global message, its byte order, its fields and the bytes of
        // developer fields to skip.
        var definitions = new (int message, bool big, (int number, int size)[] fields, int extra)[16];
        var values = new Dictionary<int, ulong>();
        uint time = 0;
        while (at < end)
        {
            int header = data[at++];
            if ((header & 0xC0) == 0x40)
            {
                bool big = data[at + 1] == 1;
                var fields = new (int, int)[data[at + 4]];
                for (int index = 0; index < fields.Length; index++)
                {
                    fields[index] = (data[at + 5 + 3 * index], data[at + 6 + 3 * index]);
                }
                int message = big ? data[at + 2] << 8 | data[at + 3] : data[at + 3] << 8 | data[at + 2];
                at += 5 + 3 * fields.Length;
                int extra = 0;
                if ((header & 0x20) != 0)
                {
                    int count = data[at++];
                    for (int index = 0; index < count; index++)
                    {
                        extra += data[at + 3 * index + 1];
                    }
                    at += 3 * count;
                }
                definitions[header & 15] = (message, big, fields, extra);
                continue;
            }
            // A compressed timestamp header carries the local type in bits 5-6 and five bits of
            // seconds that roll the last full timestamp forward.
            bool compressed = (header & 0x80) != 0;
            var definition = definitions[compressed ? header >> 5 & 3 : header & 15];
            if (definition.fields == null)
            {
                throw new InvalidDataException(path);
            }
            values.Clear();
            foreach ((int number, int size) in definition.fields)
            {
                ulong value = 0;
                for (int index = 0; index < size && index < 8; index++)
                {
                    value |= (ulong)data[at + (definition.big ? size - 1 - index : index)] << 8 * index;
                }
                values[number] = value;
                at += size;
            }
            at += definition.extra;
            if (values.TryGetValue(253, out ulong stamp))
            {
                time = (uint)stamp;
            }
            else if (compressed)
            {
                time += (uint)((header & 31) - (time & 31)) & 31;
            }
            double? Get(int number, ulong invalid, double scale, double offset = 0) =>
                values.TryGetValue(number, out ulong value) && value != invalid ? value / scale - offset : null;
            if (definition.message == 20)
            {
                reading.Start ??= Epoch.AddSeconds(time);
                if (values.TryGetValue(0, out ulong lat) && values.TryGetValue(1, out ulong lon) && lat != 0x7FFFFFFF && lon != 0x7FFFFFFF)
                {
                    reading.Samples.Add(new ReadingSample
                    {
                        Lat = (int)lat * (180d / 2147483648d),
                        Lon = (int)lon * (180d / 2147483648d),
                        Height = Get(78, 0xFFFFFFFF, 5, 500) ?? Get(2, 0xFFFF, 5, 500),
                        Time = Epoch.AddSeconds(time),
                    });
                }
            }
            else if (definition.message == 18)
            {
                reading.Start = Get(2, 0xFFFFFFFF, 1) is double start ? Epoch.AddSeconds(start) : reading.Start;
                reading.Distance = Get(9, 0xFFFFFFFF, 100) ?? 0;
                reading.Duration = Get(7, 0xFFFFFFFF, 1000) ?? Get(8, 0xFFFFFFFF, 1000) ?? 0;
                reading.Ascent = Get(22, 0xFFFF, 1);
            }
        }
        return reading;
    }
}

/// <summary>One recorded activity.</summary>
internal sealed class Reading
{
    /// <summary>The start (UTC), the distance in metres, the duration in seconds and the ascent in metres.</summary>
    public DateTime? Start;
    public double Distance, Duration;
    public double? Ascent;
    public List<ReadingSample> Samples = new();
    /// <summary>The file's name without its extension; null for an activity without a file.</summary>
    public string Name;

    /// <summary>Whether it has a track to draw: two or more samples with positions.</summary>
    public bool HasTrack() => Samples.Count > 1;

    /// <summary>Its name: the file's, else its local start time.</summary>
    public string DisplayName() => Name ?? Start?.ToLocalTime().ToString(Strings.Fz(), CultureInfo.InvariantCulture);
}

internal struct ReadingSample
{
    public double Lat, Lon;
    public double? Height;
    /// <summary>When it was recorded (UTC).</summary>
    public DateTime Time;
}

/// <summary>A row of the activity list: the file's path and its reading, null when unreadable.</summary>
internal sealed class EntryWrapper
{
    public string FilePath;
    public Reading Reading;
}
