/*
 * Checks how routes and activities are read and moved around. GpxFile parses the Ridge and Plain
 * strings after they are written to throwaway files, and FitFile reads the byte sequence that Fit
 * assembles. The headless MainWindow then imports, lists, draws and sends routes. Write gives
 * every call its own folder under TestApp.Home, so inputs never collide. The window tests reach
 * private members through the Window helpers Call, Get and Until. The watch test plugs the
 * emulated watch before it opens the window and unplugs it in a finally block, so later tests see
 * no device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using App;
using App.Map;
using CalnoRiaInstaller.Field;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;
using static Program.Tests.Window;

namespace Program.Tests;

public class RoutesTests
{
    private const string Ns = "<gpx xmlns=\"http://www.topografix.com/GPX/1/1\" version=\"1.1\">";
    /// <summary>
    /// Holds two waypoints and one three-point track at the equator. The metadata name differs from
    /// the track's name, so the test can show which of the two becomes the session name. Internal
    /// because other test classes reuse it.
    /// </summary>
    internal const string Ridge = Ns + "<metadata><name>Ridge</name></metadata><wpt lat=\"3.25\" lon=\"101.9\"><name>Camp</name></wpt><wpt lat=\"3.26\" lon=\"101.91\"><name>Peak</name></wpt>"
        + "<trk><name>Other</name><trkseg><trkpt lat=\"0\" lon=\"0\"><ele>100</ele></trkpt><trkpt lat=\"0\" lon=\"0.001\"><ele>140.5</ele></trkpt><trkpt lat=\"0\" lon=\"0.002\"><ele>90</ele></trkpt></trkseg></trk></gpx>";
    /// <summary>
    /// Has no name, no heights and no waypoints, only two route points, so it covers the fallbacks.
    /// </summary>
    private const string Plain = Ns + "<rte><rtept lat=\"1\" lon=\"2\"/><rtept lat=\"1.001\" lon=\"2\"/></rte></gpx>";
    /// <summary>
    /// Sample and session times in the FIT test are expected as whole seconds counted from this UTC
    /// instant.
    /// </summary>
    private static readonly DateTime Epoch = new(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every call makes a new folder named by a 32-hex-digit Guid, so the same file name can be
    /// written many times. It returns the full path of the written file.
    /// </summary>
    internal static string Write(string name, string text)
    {
        string folder = Path.Combine(TestApp.Home, "data-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name), text);
        return Path.Combine(folder, name);
    }

    /// <summary>A small activity file: a record with a full timestamp, one with a compressed one (+3 s), then the session.</summary>
    internal static byte[] Fit(uint start)
    {
        var body = new List<byte>();
        void Add(params long[] values) => body.AddRange(values.Select(value => (byte)value));
        void U32(long value) => body.AddRange(BitConverter.GetBytes((uint)value));
        // The byte values are taken as they stand. Add keeps only the low byte of each value, and
        // U32 appends four bytes in the machine's byte order.
        Add(0x40, 0, 0, 20, 0, 4, 253, 4, 134, 0, 4, 133, 1, 4, 133, 2, 2, 132);
        Add(0x41, 0, 0, 20, 0, 3, 0, 4, 133, 1, 4, 133, 2, 2, 132);
        Add(0x42, 0, 0, 18, 0, 4, 2, 4, 134, 7, 4, 134, 9, 4, 134, 22, 2, 132);
        Add(0);
        U32(start);
        U32(1L << 29);
        U32(-(1L << 30));
        Add(0xB8, 0x0B);
        // In C# & binds tighter than |, so only the low five bits of start + 3 are ORed with 0xA0.
        Add(0x80 | 0x20 | (start + 3) & 31);
        U32(1L << 29);
        U32((1L << 30) + 1000);
        Add(0xFF, 0xFF);
        Add(2);
        U32(start);
        U32(600000);
        U32(123450);
        Add(42, 0);
        // The header is 14 bytes long: these four, the four-byte body length, the four marker
        // bytes, and the two zero bytes added on return. Two more zero bytes close the body.
        var header = new List<byte> { 14, 0x10, 0, 0 };
        header.AddRange(BitConverter.GetBytes(body.Count));
        header.AddRange(".FIT"u8.ToArray());
        return header.Concat(new byte[2]).Concat(body).Concat(new byte[2]).ToArray();
    }

    [Fact]
    public void ReadsGpxPointsWaypointsAndHeights()
    {
        // The out value is discarded because only the returned session is checked.
        TrackSession track = GpxFile.Read(Write("a.gpx", Ridge), out _);
        // The name comes from the metadata, not from the track's own name.
        Assert.Equal("Ridge", track.Name);
        Assert.Equal(3, track.Points.Count);
        Assert.Equal(new[] { "Camp", "Peak" }, track.Waypoints.Select(w => w.Label));
        Assert.Equal((3.26, 101.91), (track.Waypoints[1].Lat, track.Waypoints[1].Lon));
        // Each 0.001 degree step of longitude at the equator is about 111.2 m, so the two steps
        // give about 222.4 m. The range allows a metre either way.
        Assert.InRange(track.Distance, 221.4, 223.4);
        Assert.True(track.HasHeights);
        Assert.Equal((90d, 140.5), (track.MinHeight, track.MaxHeight));

        TrackSession plain = GpxFile.Read(Write("plain.gpx", Plain), out _);
        // With no name in the file, the name falls back to the file name without its extension.
        // Route points count as points.
        Assert.Equal(("plain", 2, false, 0), (plain.Name, plain.Points.Count, plain.HasHeights, plain.Waypoints.Count));

        // A document cut off in the middle must make Read throw rather than return a partial
        // session.
        Assert.ThrowsAny<Exception>(() => GpxFile.Read(Write("broken.gpx", Ns + "<trk><trkpt lat=\"1\""), out _));
    }

    [Fact]
    public void ReadsFitRecordsAndSessionAndRefusesATruncatedFile()
    {
        byte[] fit = Fit(1_000_000_000);
        // An empty file is written only to get a fresh folder; its content is then replaced with
        // the FIT bytes.
        string folder = Path.GetDirectoryName(Write("b.fit", ""));
        File.WriteAllBytes(Path.Combine(folder, "b.fit"), fit);
        // Dropping the last 10 bytes gives a second file that must be skipped, not crash the scan.
        File.WriteAllBytes(Path.Combine(folder, "c.fit"), fit[..^10]);

        var found = FitFile.ReadFolder(folder).ToList();
        Assert.Equal(new[] { "b.fit", "c.fit" }, found.Select(f => Path.GetFileName(f.path)));
        Reading reading = found[0].reading;
        // A truncated file still shows up in the listing, but its reading is null.
        Assert.Null(found[1].reading);
        Assert.Equal(2, reading.Samples.Count);
        Assert.True(reading.HasTrack());
        Assert.Equal((45d, -90d, (double?)100), (reading.Samples[0].Lat, reading.Samples[0].Lon, reading.Samples[0].Height));
        // The second record has no height field, so the sample's height stays null.
        Assert.Null(reading.Samples[1].Height);
        Assert.Equal(Epoch.AddSeconds(1_000_000_003), reading.Samples[1].Time);
        // The session bytes 600000 and 123450 are expected to read as 600 seconds and 1234.5.
        Assert.Equal(((DateTime?)Epoch.AddSeconds(1_000_000_000), 1234.5, 600d, (double?)42), (reading.Start, reading.Distance, reading.Duration, reading.Ascent));
        Assert.Equal("b", reading.DisplayName());
        // A folder that does not exist yields an empty sequence instead of an exception.
        Assert.Empty(FitFile.ReadFolder(Path.Combine(folder, "missing")));
    }

    [AvaloniaFact]
    public void ImportNumbersATakenName()
    {
        var window = WindowTests.Open();
        string name = Guid.NewGuid().ToString("N");
        string source = Write(name + ".gpx", Ridge);
        // ImportFiles takes one string array, so it is wrapped in an object array for reflection.
        window.Call("ImportFiles", new object[] { new[] { source } });
        window.Call("ImportFiles", new object[] { new[] { source } });
        Assert.True(File.Exists(Path.Combine(PlatformPaths.RoutesFolder, name + ".gpx")));
        // The second import of the same file keeps the first copy. It is stored under the name
        // joined with ay(), the number 2 and Fs().
        Assert.True(File.Exists(Path.Combine(PlatformPaths.RoutesFolder, name + Localization.Strings.ay() + 2 + Localization.Strings.Fs())));
    }

    [AvaloniaFact]
    public void RoutesPageListsTheFilesAndDrawsTheSelectedOne()
    {
        // Emptying the routes folder first makes the listing hold only the files added here.
        Directory.CreateDirectory(PlatformPaths.RoutesFolder);
        Array.ForEach(Directory.GetFiles(PlatformPaths.RoutesFolder), File.Delete);
        var window = WindowTests.Open();
        window.Call("ImportFiles", new object[] { new[] { Write("ridge.gpx", Ridge), Write("plain.gpx", Plain) } });
        // A file that cannot be parsed is placed directly in the folder, bypassing import, so the
        // page has to show a broken entry.
        File.WriteAllText(Path.Combine(PlatformPaths.RoutesFolder, "zz.gpx"), "<gpx");
        window.Call("NavigateTo", Step.Routes);
        var list = window.Get<ListBox>("itemList");
        var rows = list.Items.Cast<ListEntry>().ToList();
        // Ridge's title comes from its GPX name, while the file itself is ridge.gpx.
        Assert.Equal(new[] { "plain", "Ridge", "zz" }, rows.Select(row => row.Title));
        // A readable route gets the green accent and the unparseable zz gets the red one.
        Assert.Equal((Palette.Green, Palette.Red), (rows[1].Accent, rows[2].Accent));
        // The 2 matches the two wpt elements in Ridge.
        Assert.Contains(Localization.Strings.Dg() + 2 + Localization.Strings.Fo(), rows[1].Subtitle);
        list.SelectedIndex = 1;
        MapView map = window.Get<MapHost>("routeMap").Model;
        // Selecting Ridge draws one line through its three track points.
        Assert.Equal(3, map.Lines.Single().Points.Count);
        // Two Dot markers come before the Start and End markers; Ridge has two waypoints.
        Assert.Equal(new[] { MarkerKind.Dot, MarkerKind.Dot, MarkerKind.Start, MarkerKind.End }, map.Markers.Select(marker => marker.Kind));
    }

    [AvaloniaFact]
    public void TheWatchTakesARouteAndGivesItsActivities()
    {
        string watch = Directory.CreateTempSubdirectory("watch-").FullName;
        string activities = Directory.CreateDirectory(Path.Combine(watch, Localization.Strings.WatchActivitiesFolder())).FullName;
        File.WriteAllText(Path.Combine(watch, Localization.Strings.WatchDescriptionFile()), "{\"Model\": \"trail2\", \"Name\": \"Trail\"}");
        // The activities folder gets one whole FIT file and one cut short by 10 bytes.
        File.WriteAllBytes(Path.Combine(activities, "run.fit"), Fit(1_000_000_000));
        File.WriteAllBytes(Path.Combine(activities, "cut.fit"), Fit(1_000_000_000)[..^10]);
        EmulatedWatch.Plug(watch, "ROUTE1");
        try
        {
            var window = WindowTests.Open();
            // The window finds the watch on its own timers, so the test waits until the session
            // field is set.
            Until(() => window.Get<AttachedWatch>("session") != null);
            window.Call("ImportFiles", new object[] { new[] { Write("w.gpx", Ridge) } });
            window.Call("NavigateTo", Step.Routes);
            var list = window.Get<ListBox>("itemList");
            // Rows are matched by their Payload path, since the title comes from the GPX name.
            list.SelectedItem = list.Items.Cast<ListEntry>().First(row => Equals(row.Payload, Path.Combine(PlatformPaths.RoutesFolder, "w.gpx")));
            window.Call("SendRouteToWatchAsync");
            // Sending runs asynchronously; completion is taken as the selected row's Hint becoming
            // FQ().
            Until(() => ((ListEntry)window.Get<ListBox>("itemList").SelectedItem)?.Hint == Localization.Strings.FQ());
            // The route reaches the watch's routes folder byte for byte as it was imported.
            Assert.Equal(Ridge, File.ReadAllText(Path.Combine(watch, Localization.Strings.WatchRoutesFolder(), "w.gpx")));

            window.Call("NavigateTo", Step.Activities);
            // The activities page syncs from the watch and records the serial when it is done.
            Until(() => window.Get<string>("lastSyncedWatch") == "ROUTE1");
            var rows = window.Get<ListBox>("itemList").Items.Cast<ListEntry>().ToList();
            // The first row carries the red accent and the second is the whole file run.
            Assert.Equal((Palette.Red, "run"), (rows[0].Accent, rows[1].Title));
            Assert.True(File.Exists(Path.Combine(PlatformPaths.ActivitiesFolder, "run.fit")));
        }
        finally
        {
            EmulatedWatch.Unplug();
            // Deleting the storage folder after unplugging leaves no watch behind for later tests.
            Directory.Delete(watch, true);
        }
    }
}
