/*
 * The steps of the Install, Activate and Logs flows: Licence (what will go onto the watch),
 * ChooseMap (the catalog's maps for this watch), Installing (the app and the map put onto the watch
 * with a badge each), Register (the activation code sent to the backend) and Done (what was done;
 * in the Logs flow the watch's log files are copied here). Also the dashboard cards' handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Localization;

namespace App;

public sealed partial class MainWindow
{
    private Manifest chosenMap;
    /// <summary>What the last install, activation or log copy did, shown on Done.</summary>
    private string flowResult;

    /// <summary>Licence: the release for this model and its size, before the install starts.</summary>
    private void ShowInstallStart()
    {
        ReleaseInfo release = session?.CurrentRelease();
        SetHeader(Strings.LicenceTitle(), Strings.LicenceSubtitle());
        loadingOverlay.IsEnabled = session != null && (release != null || currentFlow != Flow.Install);
        ShowCard(CreateNumberedList(
            release == null ? Strings.NoAppForWatch() : release.a + Strings.Dg() + release.Version + Strings.Dg() + Megabytes(release.Length) + Strings.MegabytesUnit(),
            session == null ? Strings.dU() : session.Name() + Strings.Dg() + session.Title(),
            Strings.LicenceNotice()));
    }

    /// <summary>A size in megabytes, with one decimal.</summary>
    private static string Megabytes(long bytes) => (bytes / 1048576d).ToString(Strings.cv());

    /// <summary>The page's one card, at the top of the content.</summary>
    private void ShowCard(Control child)
    {
        Border card = Palette.CreateCard(child, new Thickness(22));
        card.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        contentHost.Content = card;
    }

    /// <summary>Installing: one badge per part, each through IFileStore.SendFile.</summary>
    private async void ShowInstallProgress()
    {
        SetHeader(Strings.InstallingTitle(), Strings.InstallingSubtitle());
        loadingOverlay.IsEnabled = false;
        ReleaseInfo release = session?.CurrentRelease();
        var parts = new List<(StatusBadge badge, string[] folder, string source, string target)>();
        if (release != null)
        {
            parts.Add((new StatusBadge(release.a), new[] { Strings.WatchAppsFolder() }, installPath ?? release.Path, Strings.WatchAppFile()));
        }
        if (chosenMap != null && GetWatchRecord(chosenMap) is { } record)
        {
            parts.Add((new StatusBadge(chosenMap.DisplayName), new[] { Strings.WatchMapsFolder() }, record.Path, chosenMap.File));
        }
        var list = new StackPanel { Spacing = 18 };
        foreach (var part in parts)
        {
            list.Children.Add(part.badge);
        }
        ShowCard(list);
        if (session == null || parts.Count == 0)
        {
            flowResult = Strings.NothingInstalled();
            return;
        }
        AttachedWatch watch = session;
        cancelSource = new CancellationTokenSource();
        CancellationToken cancel = cancelSource.Token;
        isBusy = true;
        bool failed = false;
        foreach (var part in parts)
        {
            StatusBadge badge = part.badge;
            badge.ApplyState(StatusBadge.StatusBadgeState.Running);
            try
            {
                await watch.SendAsync(part.folder, part.source, part.target, (done, total) =>
                {
                    cancel.ThrowIfCancellationRequested();
                    Dispatcher.UIThread.Post(() => badge.SetSubtitle(Megabytes(done) + Strings.Dg() + Megabytes(total) + Strings.MegabytesUnit()));
                });
                badge.ApplyState(StatusBadge.StatusBadgeState.Done);
            }
            catch (Exception error)
            {
                badge.SetSubtitle(error.Message);
                badge.ApplyState(StatusBadge.StatusBadgeState.Failed);
                failed = true;
                break;
            }
        }
        isBusy = false;
        if (failed || currentStep != Step.Installing)
        {
            flowResult = null;
            return;
        }
        // The install is recorded for this watch; a licence not yet there is not activated until the
        // backend accepts a code, and an update keeps the one there.
        ConfigFile.SaveSetting(Strings.aC() + watch.Title(), release?.a);
        if (chosenMap != null)
        {
            ConfigFile.SaveSetting(Strings.Cz() + watch.Title(), chosenMap.Key);
        }
        if (ConfigFile.ReadSetting(Strings.Dm() + watch.Title()) == null)
        {
            ConfigFile.SaveSetting(Strings.Dm() + watch.Title(), Strings.Ca());
        }
        flowResult = Strings.InstalledResult() + string.Join(Strings.Dg(), parts.Select(part => part.target));
        loadingOverlay.IsEnabled = true;
        // The watch is read again, so the app now on it shows everywhere.
        await PollWatchAsync(true);
        RefreshView();
    }

    /// <summary>Register: the activation code is asked for and sent to the backend.</summary>
    private void ShowActivateStep()
    {
        SetHeader(Strings.RegisterTitle(), Strings.RegisterSubtitle());
        var badge = new DeviceStatusCard();
        if (session != null)
        {
            badge.SetState(session.HasError() ? DeviceStatusCard.BadgeState.Connected : DeviceStatusCard.BadgeState.Unsupported, session.Name(), session.Title() + Strings.Dg() + session.Version());
        }
        TextBlock answer = Palette.CreateText(Strings.f(), Palette.TextMuted, 13.5, FontWeight.Normal, true);
        var enter = new ActionButton(Strings.EnterCode(), true, 140, null, null, false) { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        enter.Clicked += async () =>
        {
            string code = await Dialogs.PromptForTextAsync(this, Strings.EnterCode(), Strings.EnterCodeMessage(), null, 64);
            if (string.IsNullOrWhiteSpace(code) || session == null)
            {
                return;
            }
            (bool accepted, string reason) = await ActivateAsync(session.Title(), code.Trim());
            if (accepted)
            {
                ConfigFile.SaveSetting(Strings.Dm() + session.Title(), Strings.Activated());
            }
            answer.Text = reason;
            answer.Foreground = accepted ? Palette.Green : Palette.Red;
            flowResult = flowResult == null ? reason : flowResult + Strings.Dg() + reason;
            RefreshView();
        };
        contentHost.Content = new StackPanel { Spacing = 16, Children = { badge, enter, answer } };
    }

    /// <summary>Sends the code; the answer's reason is shown as it is.</summary>
    private static async Task<(bool accepted, string reason)> ActivateAsync(string watch, string code)
    {
        try
        {
            using HttpResponseMessage response = await BackendClient.Http.PostAsJsonAsync(BackendClient.Resolve(Strings.Activate()), new { Watch = watch, Code = code });
            string reason = JsonNode.Parse(await response.Content.ReadAsStringAsync())?[Strings.Reason()]?.GetValue<string>();
            return (response.IsSuccessStatusCode, reason ?? response.ReasonPhrase);
        }
        catch (Exception error)
        {
            return (false, error.Message);
        }
    }

    /// <summary>Done: what the flow did; in the Logs flow the watch's log files are copied first.</summary>
    private void ShowDoneStep()
    {
        SetHeader(Strings.DoneTitle(), Strings.DoneSubtitle());
        if (currentFlow == Flow.Logs)
        {
            flowResult = CopyLogs();
        }
        ShowCard(Palette.CreateText(flowResult ?? Strings.NothingInstalled(), Palette.TextPrimary, 14, FontWeight.Normal, true));
    }

    /// <summary>The watch's log files, copied into the program's logs folder for this watch.</summary>
    private string CopyLogs()
    {
        if (session == null)
        {
            return Strings.dU();
        }
        try
        {
            string folder = Path.Combine(PlatformPaths.AppFolder, Strings.LogsFolder(), session.Title());
            Directory.CreateDirectory(folder);
            using IFileStore store = session.OpenStore();
            string[] files = store.ListFiles(Strings.WatchLogsFolder());
            foreach (string file in files)
            {
                File.WriteAllBytes(Path.Combine(folder, file), store.ReadBytes(Strings.WatchLogsFolder(), file));
            }
            return files.Length + Strings.LogsCopied() + folder;
        }
        catch (Exception error)
        {
            return error.Message;
        }
    }

    /// <summary>The Install flow for the update of the app: only the app goes onto the watch.</summary>
    private void StartUpdateFlow()
    {
        installPath = session?.CurrentRelease()?.Path;
        StartInstallFlow();
    }

    private sealed partial class StepNavigator
    {
        /// <summary>The upgrade card of the paired watch: the update.</summary>
        public void ShowUpgrade() => Owner.StartUpdateFlow();

        /// <summary>The watch card: the app is not on the watch yet.</summary>
        public void ShowAppInstall() => Owner.StartInstallFlow();

        /// <summary>The download card: the update.</summary>
        public void ShowUpdate() => Owner.StartUpdateFlow();
    }

    /// <summary>The map chooser: the catalog's maps for this watch, narrowed by the search box.</summary>
    private sealed class MapChooser
    {
        public MainWindow Owner;
        public string Key;
        public TextBox SearchBox;
        public ListBox ResultsList;
        public TextBlock StatusText;

        public void OnSearchTextChanged(object? sender, TextChangedEventArgs e) => Refresh();

        public void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            Owner.chosenMap = (ResultsList.SelectedItem as ListEntry)?.Payload as Manifest;
            Owner.loadingOverlay.IsEnabled = Owner.chosenMap != null;
        }

        public void OnDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (Owner.chosenMap != null)
            {
                Owner.GoToNextStep();
            }
        }

        public void Refresh()
        {
            string search = (SearchBox.Text ?? Strings.f()).Trim();
            var entries = Owner.routes
                .Where(manifest => manifest.Entries.ContainsKey(Key) && manifest.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Select(manifest => new ListEntry { Title = manifest.DisplayName, Subtitle = Megabytes(manifest.Entries[Key].Length) + Strings.MegabytesUnit() + Strings.Dg() + manifest.Tag, Hint = manifest == Owner.chosenMap ? Strings.eS() : Strings.f(), Accent = Palette.Green, Payload = manifest })
                .ToList();
            ResultsList.ItemsSource = entries;
            ResultsList.SelectedItem = entries.FirstOrDefault(entry => entry.Payload == Owner.chosenMap);
            StatusText.Text = entries.Count == 0 ? Strings.NoMapsFound() : Strings.f();
            StatusText.IsVisible = entries.Count == 0;
        }

        public void RefreshNow() => Refresh();

        public void ShowError(Exception error)
        {
            StatusText.Text = error.Message;
            StatusText.Foreground = Palette.Red;
        }
    }
}
