/*
 * Drives watch detection and the map catalog through a headless window, with each test getting its
 * own temporary watch folder that Dispose unplugs and deletes. Plug writes a model's description
 * file into a serial-named subfolder and plugs it in. Poll runs one PollWatchAsync and waits for
 * it, so the asserts after it see that read. Catalog loads need a running Backend, and one test
 * also loads with it stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using App;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Localization;
using Xunit;
using static Program.Tests.Window;

namespace Program.Tests;

public sealed class CatalogTests : IDisposable
{
    private readonly string watch = Directory.CreateTempSubdirectory("watch-").FullName;

    public void Dispose()
    {
        // Unplugged first, so the emulated watch no longer points into the folder being deleted.
        EmulatedWatch.Unplug();
        Directory.Delete(watch, true);
    }

    /// <summary>A watch folder with the description file for the model, plugged in.</summary>
    private string Plug(string model, string serial)
    {
        string folder = Directory.CreateDirectory(Path.Combine(watch, serial)).FullName;
        // The Name value, Trail, is the text that the unsupported-model title starts with in
        // ConnectFollowsThePluggedWatch.
        File.WriteAllText(Path.Combine(folder, Strings.WatchDescriptionFile()), $"{{\"Model\": \"{model}\", \"Name\": \"Trail\", \"Platform\": \"m4\", \"Firmware\": \"3.1\"}}");
        EmulatedWatch.Plug(folder, serial);
        return folder;
    }

    private static void Poll(MainWindow window)
    {
        Task poll = window.Call<Task>("PollWatchAsync", false);
        Until(() => poll.IsCompleted);
    }

    [AvaloniaFact]
    public void ConnectFollowsThePluggedWatch()
    {
        using var backend = new Backend();
        var window = WindowTests.Open();
        window.Call("StartFlow", Flow.Logs, Step.Connect);
        Poll(window);
        TextBlock title = window.Get<TextBlock>("statusTitle");
        Assert.Null(window.Get<AttachedWatch>("session"));
        Assert.Equal(Strings.dU(), title.Text);

        Plug("trail2", "SUP1");
        Poll(window);
        AttachedWatch session = window.Get<AttachedWatch>("session");
        // A supported model gives a session titled by its serial, with Field App offered and not
        // yet installed; HasError is expected true while the title turns green.
        Assert.Equal(("SUP1", "Field App", true, false, true), (session.Title(), session.CurrentRelease().a, session.HasError(), session.IsInstalled(), session.CanInstall()));
        Assert.Equal(Palette.Green, title.Foreground);

        Plug("sprint1", "UNS1");
        Poll(window);
        // An unsupported model is not a session error; it shows as a red title that names the
        // watch.
        Assert.False(window.Get<AttachedWatch>("session").HasError());
        Assert.Equal(Palette.Red, title.Foreground);
        Assert.Equal("Trail" + Strings.WatchNotSupported(), title.Text);

        EmulatedWatch.Unplug();
        Poll(window);
        Assert.Null(window.Get<AttachedWatch>("session"));
        Assert.Equal(Palette.Amber, title.Foreground);
    }

    [AvaloniaFact]
    public void CatalogListsTheStandInsMapsAndFailsWithTheBackendStopped()
    {
        List<Manifest> maps;
        using (new Backend())
        {
            // Result is read inside the using block, so the load ends while the backend still
            // runs.
            maps = Task.Run(FieldCatalog.LoadFields).Result;
        }
        Manifest alps = BackendClient.FindMap(maps, "alps");
        Assert.Equal(new[] { "trail2", "trail3" }, alps.Entries.Keys.OrderBy(key => key));
        Assert.Equal(25, alps.Entries["trail2"].Length);
        Assert.Null(BackendClient.FindMap(maps, "nowhere"));
        // After the using block the backend is stopped, so the same load must throw
        // HttpRequestException.
        Assert.ThrowsAny<HttpRequestException>(() => Task.Run(FieldCatalog.LoadFields).GetAwaiter().GetResult());

        var window = WindowTests.Open();
        window.Call("NavigateTo", Step.Library);
        TextBlock status = window.Get<TextBlock>("statusText");
        // With no backend, the Library page's own load must leave a status text that begins with
        // CatalogUnreadable.
        Until(() => status.Text.StartsWith(Strings.CatalogUnreadable()));
        Assert.Equal(Palette.Red, status.Foreground);
    }

    [AvaloniaFact]
    public void LibraryPutsTheMapOnTheWatchAndClearsIt()
    {
        using var backend = new Backend();
        string folder = Plug("trail2", "LIB1");
        var window = WindowTests.Open();
        Poll(window);
        window.Call("NavigateTo", Step.Library);
        ListBox list = window.Get<ListBox>("itemList");
        Until(() => list.ItemCount == 2);
        list.SelectedIndex = 0;
        window.Call("SendMapToWatchAsync");
        Until(() => ConfigFile.ReadSetting(Strings.Cz() + "LIB1") == "alps");
        string file = Path.Combine(folder, Strings.WatchMapsFolder(), "alps.img");
        // 25 bytes is the length the catalog gives trail2's alps entry in the test above.
        Assert.Equal(25, new FileInfo(file).Length);
        Assert.Equal(Strings.eS(), ((ListEntry)window.Get<ListBox>("itemList").Items[0]).Hint);

        window.Call("RemoveMapFromWatchAsync");
        // Removal ends when that setting reads Strings.f(), by which time the map file is gone
        // from the watch.
        Until(() => ConfigFile.ReadSetting(Strings.Cz() + "LIB1") == Strings.f());
        Assert.False(File.Exists(file));
    }
}
