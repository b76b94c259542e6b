/*
 * Follows the attached watch while the window is open (a poll every 1.5 s, off the UI thread) and
 * shows a change wherever the watch is shown; the Library page's actions on the watch's map and
 * the MyWatch page's rows and actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Localization;

namespace App;

public sealed partial class MainWindow
{
    private AttachedWatch session;
    private PairedDevice pairedDevice;
    private List<Manifest> routes;
    private bool catalogFailed;
    private string installedVersion;
    /// <summary>Why no watch was found at the last look, or null.</summary>
    private string lastFindError;
    private Task watchPoll = Task.CompletedTask;

    /// <summary>Starts following the attached watch.</summary>
    private void InitializeWatch()
    {
        pairedDevice = PairedDevice.Load();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        timer.Tick += (_, _) => PollWatchAsync(false);
        timer.Start();
        Closed += (_, _) => timer.Stop();
        PollWatchAsync(false);
    }

    /// <summary>Looks for the watch (reading it anew when reread) unless a look is running, and shows a change.</summary>
    private Task PollWatchAsync(bool reread) => watchPoll.IsCompleted ? watchPoll = FindWatchAsync(reread ? null : session) : watchPoll;

    private async Task FindWatchAsync(AttachedWatch current)
    {
        AttachedWatch next = await Task.Run(() => AttachedWatch.Find(current));
        string error = AttachedWatch.LastError();
        if (next == session && error == lastFindError)
        {
            return;
        }
        lastFindError = error;
        session = next;
        catalogFailed = next?.CatalogError != null;
        installedVersion = next?.Installed?.Version;
        // A watch is paired once the app is on it (found there, or installed by the flow).
        if (next?.IsInstalled() == true)
        {
            pairedDevice = PairedDevice.Save(next);
        }
        RefreshConnectStatus();
        if (currentStep == Step.Welcome || currentStep == Step.MyWatch)
        {
            SetStep(currentStep);
        }
        else
        {
            RefreshView();
        }
    }

    /// <summary>The map's file for this watch, or null.</summary>
    private Record GetWatchRecord(Manifest manifest) => session != null && manifest.Entries.TryGetValue(session.Model(), out Record record) ? record : null;

    /// <summary>Puts the selected map on the watch and makes it current.</summary>
    private async void SendMapToWatchAsync()
    {
        AttachedWatch current = session;
        if (GetSelectedTag<Manifest>() is not { } manifest || GetWatchRecord(manifest) is not { } record)
        {
            return;
        }
        // Progress reaches the page through the same queue as the end of the task, so it never shows after it.
        IProgress<double> shown = new Progress<double>(percent => SetStatus(Strings.MapSending() + manifest.DisplayName + Strings.Dg() + Math.Round(percent) + Strings.PercentSign(), false));
        try
        {
            await current.SendAsync(new[] { Strings.WatchMapsFolder() }, BackendClient.Resolve(record.Path), manifest.File, (done, total) => shown.Report(done * 100d / Math.Max(1, total)));
            ConfigFile.SaveSetting(Strings.Cz() + current.Title(), manifest.Key);
            RefreshMapList();
        }
        catch (Exception error)
        {
            SetStatus(manifest.DisplayName + Strings.ck() + error.Message, true);
        }
    }

    /// <summary>Saves the selected map's file for this watch to a path the user gives.</summary>
    private async void ExportMapAsync()
    {
        if (GetSelectedTag<Manifest>() is not { } manifest || GetWatchRecord(manifest) is not { } record
            || await Dialogs.PromptForTextAsync(this, Strings.ExportMapTitle(), Strings.ExportMapPrompt(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), manifest.File), 260) is not { Length: > 0 } path)
        {
            return;
        }
        try
        {
            await File.WriteAllBytesAsync(path, await BackendClient.Http.GetByteArrayAsync(BackendClient.Resolve(record.Path)));
            SetStatus(manifest.DisplayName + Strings.MapSaved() + path, false);
        }
        catch (Exception error)
        {
            SetStatus(manifest.DisplayName + Strings.ck() + error.Message, true);
        }
    }

    /// <summary>Removes the current map from the watch; the watch then has none.</summary>
    private async void RemoveMapFromWatchAsync()
    {
        AttachedWatch current = session;
        if (current == null || routes == null || BackendClient.FindMap(routes, GetInstalledMapKey()) is not { } manifest)
        {
            return;
        }
        try
        {
            await Task.Run(() =>
            {
                using IFileStore store = current.OpenStore();
                store.DeleteFile(Strings.WatchMapsFolder(), manifest.File);
            });
            ConfigFile.SaveSetting(Strings.Cz() + current.Title(), Strings.f());
            RefreshMapList();
        }
        catch (Exception error)
        {
            SetStatus(manifest.DisplayName + Strings.ck() + error.Message, true);
        }
    }

    private void OnMapDoubleTapped(object sender, TappedEventArgs e) => SendMapToWatchAsync();

    /// <summary>The catalog's app version for this watch, or null.</summary>
    private string GetTargetVersion() => session?.CurrentRelease()?.Version;

    /// <summary>The app on the watch is not the catalog's version.</summary>
    private bool NeedsUpdate() => session != null && session.IsInstalled() && GetTargetVersion() is { } target && target != installedVersion;

    /// <summary>The update waiting for the watch, or empty.</summary>
    private string GetPendingUpdateVersion() => NeedsUpdate() ? GetTargetVersion() : Strings.f();

    private sealed class LibraryCheckContext
    {
        public MainWindow Owner;
        public string WatchModel, CurrentMapKey;

        public void RefreshIfOnLibrary()
        {
            if (Owner.currentStep == Step.Library)
            {
                Owner.RefreshMapList();
            }
        }

        public void OnLibraryError(Exception error)
        {
            Owner.catalogFailed = true;
            if (Owner.currentStep == Step.Library)
            {
                Owner.SetStatus(Strings.CatalogUnreadable() + error.Message, true);
            }
        }

        public bool HasKey(Manifest manifest) => manifest.Entries.ContainsKey(WatchModel);

        public string GetTag(Manifest manifest) => manifest.Tag;
    }

    private sealed class DetailsPanel
    {
        public MainWindow Owner;
        public Grid Grid;
        public int RowIndex;
        public string Path, Key;
        public TextBlock VersionText, DetailText;

        /// <summary>A label and its value in the next row of the card; returns the value.</summary>
        public TextBlock AddRow(string label, string value, IBrush brush)
        {
            Grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            TextBlock caption = Palette.CreateText(label, Palette.TextMuted, 13, FontWeight.SemiBold, false);
            TextBlock text = Palette.CreateText(value, brush, 13.5);
            Grid.SetRow(caption, RowIndex);
            Grid.SetRow(text, RowIndex++);
            Grid.SetColumn(text, 1);
            Grid.Children.Add(caption);
            Grid.Children.Add(text);
            return text;
        }

        /// <summary>The update: the Install flow with the catalog's release.</summary>
        public void UpdateFlow() => Owner.StartUpdateFlow();

        public void InstallFlow() => Owner.StartInstallFlow();

        public void ActivateFlow() => Owner.StartFlow(Flow.Activate, Step.Connect);

        public void LogsFlow() => Owner.StartFlow(Flow.Logs, Step.Connect);

        /// <summary>Reads the watch and the catalog anew.</summary>
        public void RefreshDetails()
        {
            Owner.routes = null;
            Owner.PollWatchAsync(true);
        }

        /// <summary>Forgets the app and the map the settings hold for this watch, once confirmed; the licence mark stays.</summary>
        public async void ResetDetails()
        {
            string title = Owner.session?.Title();
            if (title == null || await Dialogs.ShowChoiceAsync(Owner, Strings.ResetWatchTitle(), Strings.ResetWatchMessage(), Strings.ResetWatchConfirm(), Strings.gb()) != 0)
            {
                return;
            }
            ConfigFile.SaveSetting(Strings.aC() + title, null);
            ConfigFile.SaveSetting(Strings.Cz() + title, null);
            Owner.SetStep(Step.MyWatch);
        }

        /// <summary>Reads the app's name and version from the watch (off the UI thread).</summary>
        public void LoadDisplayName()
        {
            string text;
            try
            {
                text = Owner.session?.ReadApp() is { } app ? app.a + Strings.Dg() + app.Version : Strings.AppNotOnWatch();
            }
            catch (Exception error)
            {
                text = error.Message;
            }
            Dispatcher.UIThread.Post(() => VersionText.Text = text);
        }

        /// <summary>The current map's name from the catalog.</summary>
        public void UpdateDetailText() => DetailText.Text = BackendClient.FindMap(Owner.routes, Key)?.DisplayName ?? Key;
    }
}
