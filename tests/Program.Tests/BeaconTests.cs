/*
 * Tests the Beacon page and the backend it polls. PostFixes sends five fixes to a Backend process;
 * one test checks the backend's JSON summary, and the others open a headless MainWindow, reach its
 * private members through Call and Get, and check its cards, session list, map and status line.
 * Tests that need fixes start their own Backend. OpenBeacon stops the page timer, so only the
 * polls a test awaits run.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using App;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using CalnoRiaInstaller.Field;
using Localization;
using Xunit;

namespace Program.Tests;

public class BeaconTests
{
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Now is read once, so the fix times and the expected times agree. For example, Now-9940 comes
    /// 60 s after Now-10000, and Now-120 comes 9820 s after that, which is the gap that splits the
    /// sessions.
    /// </summary>
    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Two fixes, a gap of hours, then three fixes 0.001° of latitude apart, the last two with SOS.</summary>
    private static async Task PostFixes(Backend backend, string id)
    {
        foreach ((long time, double lat, bool sos) in new[] { (Now - 10000, 3.240, false), (Now - 9940, 3.241, false), (Now - 120, 3.250, false), (Now - 60, 3.251, true), (Now, 3.252, true) })
        {
            // Each fix posts its latitude, time and SOS flag together with a fixed longitude
            // 101.88 and a fixed 420 under the keys that Strings returns.
            var fix = new JsonObject { [Strings.gX()] = lat, [Strings.gx()] = 101.88, [Strings.gY()] = 420, [Strings.gv()] = time, [Strings.gu()] = sos };
            (await Http.PostAsync(backend.Url + "beacon/" + id, new StringContent(fix.ToJsonString()))).EnsureSuccessStatusCode();
        }
    }

    /// <summary>The window on the Beacon page of the id, after one poll.</summary>
    private static async Task<MainWindow> OpenBeacon(string id)
    {
        ConfigFile.SaveSetting(Strings.cw(), id);
        MainWindow window = WindowTests.Open();
        window.Call("NavigateTo", Step.Beacon);
        // The test polls itself; the page's timer would go on polling after the test.
        window.Get<Avalonia.Threading.DispatcherTimer>("countdownTimer").Stop();
        // Awaiting one poll directly means that the cards, list and map are filled before the
        // caller asserts on them.
        await window.Call<Task>("PollAsync");
        return window;
    }

    private static string[] Texts(Control control) => control.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray();

    [Fact]
    public async Task StandInSplitsSessionsOnAGapAndSumsDistanceAndSos()
    {
        using var backend = new Backend();
        await PostFixes(backend, "trail-7");
        var data = (JsonObject)JsonNode.Parse(await Http.GetStringAsync(backend.Url + "beacon/trail-7"))!;
        Assert.True((bool)data[Strings.gH()]!);
        Assert.True((bool)data[Strings.gu()]!);
        // Now-60 is the time of the first fix with SOS set.
        Assert.Equal(Now - 60, (long)data[Strings.HB()]!);
        // The three entries match the three fixes after the gap.
        Assert.Equal(3, data[Strings.gr()]!.AsArray().Count);
        // All five posted fixes are counted here.
        Assert.Equal(5, (int)data[Strings.gV()]![Strings.gZ()]!);
        JsonArray sessions = data[Strings.HD()]!.AsArray();
        Assert.Equal(2, sessions.Count);
        Assert.Null(sessions[0]![Strings.GH()]);
        // Sessions come newest first: the three fixes after the gap, then the two before it.
        Assert.Equal(new[] { 3, 2 }, sessions.Select(s => (int)s![Strings.HF()]!));
        // Each step of 0.001° of latitude is about 111 m, so two steps give 222 and one step gives
        // 111.
        Assert.Equal(new[] { 222, 111 }, sessions.Select(s => (int)s![Strings.He()]!));
        Assert.Equal(new[] { true, false }, sessions.Select(s => (bool)s![Strings.gu()]!));
        // The older session carries the time of its last fix, Now-9940, under this key; the newest
        // has null there.
        Assert.Equal(Now - 9940, (long)sessions[1]![Strings.GH()]!);
        // An id that has no posted fixes returns a body without this key.
        Assert.Null(JsonNode.Parse(await Http.GetStringAsync(backend.Url + "beacon/nobody"))![Strings.ah()]);
    }

    [AvaloniaFact]
    public async Task PollFillsCardsListAndMap()
    {
        using var backend = new Backend();
        await PostFixes(backend, "trail-7");
        MainWindow window = await OpenBeacon("trail-7");
        Assert.Contains(Strings.gw(), Texts(window.Get<InfoCard>("statusCard")));
        // The 222 summed by the backend shows as 0.222, formatted with Strings.Fm and followed by
        // Strings.cW.
        Assert.Contains(0.222.ToString(Strings.Fm()) + Strings.cW(), Texts(window.Get<InfoCard>("distanceCard")));
        Assert.Equal(2, window.Get<ListBox>("itemList").ItemCount);
        MapView view = window.Get<MapHost>("beaconMap").Model;
        // With no session chosen, the map draws the three fixes of the newest session as one line,
        // and its last marker is BeaconSos because the last fix has SOS set.
        Assert.Equal(3, view.Lines.Single().Points.Count);
        Assert.Equal(new[] { MarkerKind.Start, MarkerKind.BeaconSos }, view.Markers.Select(m => m.Kind));
        Assert.NotNull(view.ActiveTrack);
    }

    [AvaloniaFact]
    public async Task ChosenSessionDrawsOnlyItsPartUntilTheChoiceIsCleared()
    {
        using var backend = new Backend();
        await PostFixes(backend, "trail-7");
        MainWindow window = await OpenBeacon("trail-7");
        var list = window.Get<ListBox>("itemList");
        MapView view = window.Get<MapHost>("beaconMap").Model;
        // Choosing the newest session draws its three points with Start and End markers in place
        // of the SOS marker.
        list.SelectedIndex = 0;
        Assert.Equal(3, view.Lines.Single().Points.Count);
        Assert.Equal(new[] { MarkerKind.Start, MarkerKind.End }, view.Markers.Select(m => m.Kind));
        // The older session has no part in the current track; a poll keeps the choice.
        list.SelectedIndex = 1;
        await window.Call<Task>("PollAsync");
        Assert.Equal(1, list.SelectedIndex);
        Assert.Empty(view.Lines);
        list.SelectedIndex = -1;
        // RunJobs runs the queued dispatcher work, so the cleared selection has reached
        // chosenSessionIndex before it is read.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(-1, window.Get<int>("chosenSessionIndex"));
        Assert.Contains(view.Markers, m => m.Kind == MarkerKind.BeaconSos);
    }

    [AvaloniaFact]
    public async Task ZoomingStopsFollowingAndTheActionFollowsAgain()
    {
        using var backend = new Backend();
        await PostFixes(backend, "trail-7");
        MainWindow window = await OpenBeacon("trail-7");
        MapView view = window.Get<MapHost>("beaconMap").Model;
        var action = window.Get<ActionButton>("followButton");
        // A zoom made by the user turns following off, and the action label changes to show that.
        view.ZoomAt(10, 10, 1);
        Assert.False(window.Get<bool>("isFollowing"));
        Assert.Equal(Strings.gG() + Strings.gg(), action.Label);
        WindowTests.Click(window, action);
        Assert.Equal(Strings.gG() + Strings.gH(), action.Label);
        // Following again centres the map on the latest fix, latitude 3.252, compared to six
        // decimal places.
        Assert.Equal(3.252, view.Center().Lat, 6);
    }

    [AvaloniaFact]
    public async Task StoppedBackendShowsTheErrorInTheStatusLine()
    {
        // No Backend is started; the setting points at port 9 on the local host, so the poll fails
        // and the status line shows the error in red.
        ConfigFile.SaveSetting(Strings.BackendSetting(), "http://127.0.0.1:9/");
        MainWindow window = await OpenBeacon("trail-7");
        var status = window.Get<TextBlock>("statusText");
        Assert.StartsWith(Strings.BeaconUnreachable(), status.Text);
        Assert.Equal(Palette.Red, status.Foreground);
    }

    [AvaloniaFact]
    public void WrongBeaconIdIsRefusedAndARightOneIsSaved()
    {
        ConfigFile.SaveSetting(Strings.cw(), null);
        MainWindow window = WindowTests.Open();
        window.Call("NavigateTo", Step.Beacon);
        // Answer opens the id dialog, types the id and presses Enter, then runs the dispatcher
        // jobs so the answer is handled before the asserts.
        void Answer(string id)
        {
            window.Call("AskBeaconIdAsync");
            Avalonia.Controls.Window dialog = window.OwnedWindows.Single();
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = id;
            dialog.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
        // An id that contains a space is refused, and the id setting stays null.
        Answer("no spaces");
        Assert.Equal(Strings.BeaconIdRefused(), window.Get<TextBlock>("statusText").Text);
        Assert.Null(ConfigFile.ReadSetting(Strings.cw()));
        Answer("trail-8");
        // Once an id is accepted, the countdown timer is stopped, as in OpenBeacon, so it doesn't
        // poll after the test.
        window.Get<Avalonia.Threading.DispatcherTimer>("countdownTimer").Stop();
        Assert.Equal("trail-8", ConfigFile.ReadSetting(Strings.cw()));
        Assert.Equal("trail-8", window.Get<string>("currentRouteId"));
    }
}
