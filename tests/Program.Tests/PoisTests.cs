/*
 * Checks the POI page in two states. Without the licence settings it shows a locked page whose
 * single card starts the Install flow. With them it lists every waypoint of every route file and
 * links the list rows to the map markers, so selecting a row centres the map and tapping a marker
 * selects its row.
 */
using System.IO;
using System.Linq;
using App;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Localization;
using Xunit;

namespace Program.Tests;

public class PoisTests
{
    [AvaloniaFact]
    public void WithoutALicencePoisShowsTheLockedPageWhoseCardStartsTheInstall()
    {
        var window = WindowTests.Open();
        window.Call("NavigateTo", Step.Pois);
        var content = (Control)window.Get<ContentControl>("contentHost").Content!;
        Assert.Empty(content.GetLogicalDescendants().OfType<ListBox>());
        // Single also asserts that the locked page has exactly one OptionCard.
        WindowTests.Click(window, content.GetLogicalDescendants().OfType<OptionCard>().Single());
        Assert.Equal(Flow.Install, window.Get<Flow>("currentFlow"));
    }

    [AvaloniaFact]
    public void LicensedPoisListsTheWaypointsOfTheRouteFilesAndAMarkerSelectsItsRow()
    {
        ConfigFile.SaveSetting(Strings.HJ(), "POI1");
        ConfigFile.SaveSetting(Strings.aC() + "POI1", "app");
        ConfigFile.SaveSetting(Strings.Dm() + "POI1", "yes");
        // Route files left by other tests are cleared first: the list holds every file's waypoints.
        Directory.CreateDirectory(PlatformPaths.RoutesFolder);
        foreach (string file in Directory.GetFiles(PlatformPaths.RoutesFolder)) File.Delete(file);
        string with = Path.Combine(PlatformPaths.RoutesFolder, "pois-a.gpx"), without = Path.Combine(PlatformPaths.RoutesFolder, "pois-b.gpx");
        File.WriteAllText(with, "<gpx><wpt lat=\"3.2\" lon=\"101.8\"><name>Camp</name></wpt><wpt lat=\"3.3\" lon=\"101.9\"><name>Falls</name></wpt><trk><trkseg><trkpt lat=\"3.2\" lon=\"101.8\"/><trkpt lat=\"3.3\" lon=\"101.9\"/></trkseg></trk></gpx>");
        // This file holds only a track, so it must add no rows.
        File.WriteAllText(without, "<gpx><trk><trkseg><trkpt lat=\"3.2\" lon=\"101.8\"/><trkpt lat=\"3.3\" lon=\"101.9\"/></trkseg></trk></gpx>");
        try
        {
            var window = WindowTests.Open();
            window.Call("NavigateTo", Step.Pois);
            var list = window.Get<ListBox>("itemList");
            // Camp and Falls come from the first file's two wpt elements, in the order they appear
            // there.
            Assert.Equal(new[] { "Camp", "Falls" }, list.Items.Cast<ListEntry>().Select(entry => entry.Title));
            MapView map = ((Control)window.Get<ContentControl>("contentHost").Content!).GetLogicalDescendants().OfType<MapHost>().Single().Model;
            Assert.Equal(2, map.Markers.Count);
            list.SelectedIndex = 1;
            // Selecting Falls centres the map on its latitude, 3.3.
            Assert.Equal(3.3, map.Center().Lat, 3);
            ScreenPoint camp = map.ToScreen(map.Markers[0].Position);
            map.BeginPan(camp.X, camp.Y);
            // Pressing and releasing on the Camp marker without moving counts as a tap, which
            // selects Camp's row.
            map.HandleRelease(camp.X, camp.Y);
            Assert.Equal(0, list.SelectedIndex);
        }
        finally
        {
            // Runs even when an assertion fails, removing the two files and the HJ setting before
            // other tests run.
            File.Delete(with);
            File.Delete(without);
            ConfigFile.SaveSetting(Strings.HJ(), null);
        }
    }
}
