/*
 * Walks the Install, Update, Activate and Logs flows step by step in a headless window, against a
 * watch folder plugged as FLOW1 that the constructor fills with a copied description file. Start
 * gives a window whose session is already read. Reread keeps polling until a condition holds, and
 * Continue advances one step and checks where it landed. The settings under HJ and under Dm plus
 * FLOW1 are cleared around each test, so values one test sets do not carry into the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Localization;
using Xunit;
using static Program.Tests.Window;

namespace Program.Tests;

public sealed class FlowTests : IDisposable
{
    private readonly string watch = Directory.CreateTempSubdirectory("watch-").FullName;

    public FlowTests()
    {
        File.Copy(Path.Combine(Backend.Stubs, "watch", Strings.WatchDescriptionFile()), Path.Combine(watch, Strings.WatchDescriptionFile()));
        EmulatedWatch.Plug(watch, "FLOW1");
        // Each test starts with a watch that is not paired and has no licence.
        ConfigFile.SaveSetting(Strings.HJ(), null);
        ConfigFile.SaveSetting(Strings.Dm() + "FLOW1", null);
    }

    public void Dispose()
    {
        EmulatedWatch.Unplug();
        // Cleared again because
        // AWatchIsPairedOnceTheAppIsOnItAndGetsTheUpgradeCardWhenTheAppIsGone leaves it set to
        // FLOW1.
        ConfigFile.SaveSetting(Strings.HJ(), null);
        Directory.Delete(watch, true);
    }

    /// <summary>A window on Welcome with the name given and the watch found.</summary>
    private static MainWindow Start()
    {
        var window = WindowTests.Open();
        ConfigFile.SaveSetting(Strings.UserNameKey(), "Ana");
        Task poll = window.Call<Task>("PollWatchAsync", true);
        // Waits for a session as well as for the finished poll, because the later steps need the
        // watch already read.
        Until(() => poll.IsCompleted && window.Get<AttachedWatch>("session") != null);
        return window;
    }

    /// <summary>Reads the watch anew until the condition holds.</summary>
    private static void Reread(MainWindow window, Func<bool> done)
    {
        // Starting from a finished task makes the first check issue a poll at once when the
        // condition fails. A new poll is begun only after the previous one finishes, so polls
        // never overlap.
        Task poll = Task.CompletedTask;
        Until(() =>
        {
            if (poll.IsCompleted && !done()) poll = window.Call<Task>("PollWatchAsync", true);
            return done();
        });
    }

    /// <summary>
    /// Matches each TextBlock's whole text exactly and case-sensitively, which is why callers pass
    /// DW upper-cased.
    /// </summary>
    private static bool Shows(MainWindow window, string text) =>
        ((Control)window.Get<ContentControl>("contentHost").Content!).GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);

    private static void Continue(MainWindow window, Step expected)
    {
        window.Call("GoToNextStep");
        Assert.Equal(expected, window.Get<Step>("currentStep"));
    }

    /// <summary>Connect, Licence and ChooseMap of the Install flow, up to the start of Installing.</summary>
    private static ReleaseInfo ChooseMapAndInstall(MainWindow window)
    {
        window.Call("StartInstallFlow");
        Assert.Equal(Step.Connect, window.Get<Step>("currentStep"));
        // Connect goes on by itself once the supported watch is shown.
        Until(() => window.Get<Step>("currentStep") == Step.Licence);
        Continue(window, Step.ChooseMap);
        // On ChooseMap the loading overlay is expected disabled; the tests below wait for it to
        // become enabled as the sign that installing has ended.
        Assert.False(window.Get<ActionButton>("loadingOverlay").IsEnabled);
        var list = ((Control)window.Get<ContentControl>("contentHost").Content!).GetLogicalDescendants().OfType<ListBox>().Single();
        Until(() => list.ItemCount > 0);
        list.SelectedIndex = 0;
        Continue(window, Step.Installing);
        return window.Get<AttachedWatch>("session").CurrentRelease();
    }

    [AvaloniaFact]
    public void InstallFlowPutsTheAppAndTheMapOnTheWatchAndLeavesTheLicenceNotActivated()
    {
        using var backend = new Backend();
        var window = Start();
        ReleaseInfo release = ChooseMapAndInstall(window);
        Manifest map = window.Get<Manifest>("chosenMap");
        Until(() => window.Get<ActionButton>("loadingOverlay").IsEnabled);
        // Both files must match the sizes the backend gave: the app file against the release, and
        // the map file against the map's trail2 entry.
        Assert.Equal(release.Length, new FileInfo(Path.Combine(watch, Strings.WatchAppsFolder(), Strings.WatchAppFile())).Length);
        Assert.Equal(map.Entries["trail2"].Length, new FileInfo(Path.Combine(watch, Strings.WatchMapsFolder(), map.File)).Length);
        Assert.Equal(map.Key, ConfigFile.ReadSetting(Strings.Cz() + "FLOW1"));
        Assert.NotNull(ConfigFile.ReadSetting(Strings.aC() + "FLOW1"));
        // A fresh install leaves the Dm setting at Ca; AnUpdateOfTheAppKeepsAnActivatedLicence
        // checks that an update keeps Activated instead.
        Assert.Equal(Strings.Ca(), ConfigFile.ReadSetting(Strings.Dm() + "FLOW1"));

        Continue(window, Step.Register);
        // ActivateAsync returns whether activation was accepted and why; the backend is expected
        // to refuse the code 1234 with a reason that contains refused.
        var activation = window.Call<Task<(bool, string)>>("ActivateAsync", "FLOW1", "1234");
        Until(() => activation.IsCompleted);
        (bool accepted, string reason) = activation.Result;
        Assert.False(accepted);
        Assert.Contains("refused", reason);
        Continue(window, Step.Done);
        Continue(window, Step.Welcome);
        Assert.False(window.Call<bool>("HasValidInstall"));
    }

    [AvaloniaFact]
    public void AWatchIsPairedOnceTheAppIsOnItAndGetsTheUpgradeCardWhenTheAppIsGone()
    {
        var window = Start();
        Assert.True(Shows(window, Strings.DY()));
        Assert.False(Shows(window, Strings.DW().ToUpperInvariant()));
        Assert.Null(ConfigFile.ReadSetting(Strings.HJ()));

        string app = Path.Combine(watch, Strings.WatchAppsFolder(), Strings.WatchAppFile());
        Directory.CreateDirectory(Path.GetDirectoryName(app)!);
        // A minimal app file is written, and Reread polls until the session reports it installed;
        // at that point the HJ setting is expected to hold the serial.
        File.WriteAllText(app, "{\"a\": \"App\", \"Version\": \"1\"}");
        Reread(window, () => window.Get<AttachedWatch>("session").IsInstalled());
        Assert.Equal("FLOW1", ConfigFile.ReadSetting(Strings.HJ()));
        File.Delete(app);
        // Once the app file is deleted, the page must switch from the DY text to the upper-cased
        // DW text.
        Reread(window, () => Shows(window, Strings.DW().ToUpperInvariant()));
        Assert.False(Shows(window, Strings.DY()));
    }

    [AvaloniaFact]
    public void AnUpdateOfTheAppKeepsAnActivatedLicence()
    {
        using var backend = new Backend();
        var window = Start();
        // Set before the update, so installing must leave Activated in place rather than writing
        // the Ca value a fresh install writes.
        ConfigFile.SaveSetting(Strings.Dm() + "FLOW1", Strings.Activated());
        window.Call("StartUpdateFlow");
        Until(() => window.Get<Step>("currentStep") == Step.Licence);
        // An update goes from Licence straight to Installing, with no ChooseMap step.
        Continue(window, Step.Installing);
        Until(() => window.Get<ActionButton>("loadingOverlay").IsEnabled);
        Assert.True(File.Exists(Path.Combine(watch, Strings.WatchAppsFolder(), Strings.WatchAppFile())));
        Assert.Equal(Strings.Activated(), ConfigFile.ReadSetting(Strings.Dm() + "FLOW1"));
    }

    [AvaloniaFact]
    public void AWatchWhoseDescriptionCannotBeReadShowsWhyOnConnect()
    {
        // The constructor plugged the watch; unplugging first lets the window open with no watch
        // attached.
        EmulatedWatch.Unplug();
        var window = WindowTests.Open();
        ConfigFile.SaveSetting(Strings.UserNameKey(), "Ana");
        window.Call("StartFlow", Flow.Activate, Step.Connect);
        // Waits until a poll leaves no error before the description is deleted, so the error seen
        // later comes from the missing file.
        Reread(window, () => AttachedWatch.LastError() == null);
        File.Delete(Path.Combine(watch, Strings.WatchDescriptionFile()));
        EmulatedWatch.Plug(watch, "FLOW1");
        Until(() => window.Get<TextBlock>("detailText").Text == Strings.WatchFileMissing());
    }

    [AvaloniaFact]
    public void FailedDownloadMarksTheBadgeAndResetReturnsToWelcome()
    {
        // Not in a using block, because the backend is disposed by hand below.
        var backend = new Backend();
        var window = Start();
        window.Call("StartInstallFlow");
        Until(() => window.Get<Step>("currentStep") == Step.Licence);
        Continue(window, Step.ChooseMap);
        var list = ((Control)window.Get<ContentControl>("contentHost").Content!).GetLogicalDescendants().OfType<ListBox>().Single();
        Until(() => list.ItemCount > 0);
        list.SelectedIndex = 0;
        // Stopping the backend after the map is chosen but before Installing makes the download
        // fail.
        backend.Dispose();
        Continue(window, Step.Installing);
        var badge = ((Control)window.Get<ContentControl>("contentHost").Content!).GetLogicalDescendants().OfType<StatusBadge>().First();
        Until(() => badge.GetState() == StatusBadge.StatusBadgeState.Failed);
        // A failed install writes no Dm value for the watch.
        Assert.Null(ConfigFile.ReadSetting(Strings.Dm() + "FLOW1"));
        window.Call("Reset");
        Assert.Equal(Step.Welcome, window.Get<Step>("currentStep"));
    }

    [AvaloniaFact]
    public void ActivateAndLogsFlowsRunToDone()
    {
        Directory.CreateDirectory(Path.Combine(watch, Strings.WatchLogsFolder()));
        File.WriteAllText(Path.Combine(watch, Strings.WatchLogsFolder(), "watch.log"), "boot");
        var window = Start();
        window.Call("StartFlow", Flow.Activate, Step.Connect);
        Continue(window, Step.Licence);
        Continue(window, Step.Register);
        Continue(window, Step.Done);
        Continue(window, Step.Welcome);

        window.Call("StartFlow", Flow.Logs, Step.Connect);
        Continue(window, Step.Done);
        // The Logs flow copies the watch's log files into a folder named by the serial under the
        // app folder.
        Assert.Equal("boot", File.ReadAllText(Path.Combine(PlatformPaths.AppFolder, Strings.LogsFolder(), "FLOW1", "watch.log")));
    }
}
