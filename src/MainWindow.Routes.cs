/*
 * The actions of the Routes page (route files in the data folder: import, delete, share, send to
 * the watch, an activity turned into a route) and of the Activities page (the watch's recorded
 * activities copied into the scan folder, drawn, exported as routes and linked to beacon
 * sessions). Work on the watch and the backend runs off the UI thread; what a handler shows after
 * it waited is shown only while its page is still the current one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using App.Map;
using Localization;

namespace App;

public sealed partial class MainWindow
{
    private MapHost routeMap, activityMap;
    private string scanDirectory = PlatformPaths.ActivitiesFolder;
    /// <summary>The title of the watch whose activities were copied last.</summary>
    private string lastSyncedWatch;

    private void ReloadRoutes() => ReloadFileList();

    /// <summary>Asks for route files (several joined by the path separator) and imports them.</summary>
    private async void ImportRouteFilesAsync()
    {
        string paths = await Dialogs.PromptForTextAsync(this, Strings.ImportRouteTitle(), Strings.ImportRoutePrompt(), null, 4096);
        if (!string.IsNullOrWhiteSpace(paths))
        {
            ImportFiles(paths.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
    }

    private async void DeleteRouteAsync()
    {
        string path = GetSelectionOrSay<string>();
        if (path == null || await Dialogs.ShowChoiceAsync(this, Strings.DeleteRouteTitle(), Path.GetFileName(path), Strings.DeleteRouteConfirm(), Strings.gb()) != 0)
        {
            return;
        }
        File.Delete(path);
        // The file's layer stays under MY PLACES, marked as deleted.
        foreach (TrackLayer layer in routeMap.Model.Tracks.Where(layer => layer.Key == Strings.cT() + Path.GetFileName(path)))
        {
            layer.Deleted = true;
        }
        // A file of the same name imported later starts without the mark of this one.
        ConfigFile.SaveSetting(Strings.Fp() + Path.GetFileName(path), null);
        ReloadFileList();
    }

    /// <summary>Saves a copy of the selected route file at a path asked for (a folder takes the file's name).</summary>
    private async void ShareRouteAsync()
    {
        string path = GetSelectionOrSay<string>();
        string target = path == null ? null : (await Dialogs.PromptForTextAsync(
            this, Strings.ShareRouteTitle(), Strings.ShareRoutePrompt(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Path.GetFileName(path)), 4096))?.Trim();
        if (string.IsNullOrEmpty(target))
        {
            return;
        }
        try
        {
            File.Copy(path, Directory.Exists(target) ? Path.Combine(target, Path.GetFileName(path)) : target);
            SetStatus(Strings.RouteShared() + target, false);
        }
        catch (Exception ex)
        {
            SetStatus(Path.GetFileName(path) + Strings.ck() + ex.Message, true);
        }
    }

    /// <summary>Puts the selected route file into the watch's route folder and marks it in the list.</summary>
    private async void SendRouteToWatchAsync()
    {
        string path = GetSelectionOrSay<string>();
        AttachedWatch watch = session;
        if (path == null || !HasWatchOrSay(watch))
        {
            return;
        }
        string name = Path.GetFileName(path);
        try
        {
            await watch.SendAsync(new[] { Strings.WatchRoutesFolder() }, path, name, (done, total) =>
                Dispatcher.UIThread.Invoke(() => SetStatus(Strings.RouteSending() + name + Strings.Dg() + done * 100 / Math.Max(total, 1) + Strings.RoutePercent(), false)));
            ConfigFile.SaveSetting(Strings.Fp() + name, watch.Title() ?? watch.Name());
            if (currentStep == Step.Routes)
            {
                ReloadFileList();
                SetStatus(Strings.RouteSent() + name, false);
            }
        }
        catch (Exception ex)
        {
            SetStatus(name + Strings.ck() + ex.Message, true);
        }
    }

    /// <summary>Asks for an activity file (FIT) and imports its track as a route file.</summary>
    private async void ImportActivityAsync()
    {
        string path = (await Dialogs.PromptForTextAsync(this, Strings.ImportActivityTitle(), Strings.ImportActivityPrompt(), null, 4096))?.Trim();
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        Reading reading;
        try
        {
            reading = FitFile.Read(path);
        }
        catch (Exception ex)
        {
            SetStatus(Path.GetFileName(path) + Strings.ck() + ex.Message, true);
            return;
        }
        SaveAsRoute(reading);
    }

    private void OnRouteSelectionChanged(object sender, SelectionChangedEventArgs e) => DrawSelectedRoute();

    /// <summary>Copies the activity files of the watch that the scan folder does not have yet.</summary>
    private async void SyncActivitiesAsync()
    {
        AttachedWatch watch = session;
        if (!HasWatchOrSay(watch))
        {
            return;
        }
        SetStatus(Strings.ActivitiesSyncing(), false);
        try
        {
            string folder = scanDirectory;
            int copied = await Task.Run(() =>
            {
                Directory.CreateDirectory(folder);
                using IFileStore store = watch.OpenStore();
                string[] names = store.ListFiles(Strings.WatchActivitiesFolder()).Where(name => !File.Exists(Path.Combine(folder, name))).ToArray();
                foreach (string name in names)
                {
                    File.WriteAllBytes(Path.Combine(folder, name), store.ReadBytes(Strings.WatchActivitiesFolder(), name));
                }
                return names.Length;
            });
            lastSyncedWatch = watch.Title() ?? watch.Name();
            if (currentStep == Step.Activities && !demoActivities)
            {
                LoadActivityList(copied + Strings.ActivitiesCopied() + lastSyncedWatch);
            }
        }
        catch (Exception ex)
        {
            SetStatus(Strings.ActivitiesSyncing() + Strings.ck() + ex.Message, true);
        }
    }

    private void StartActivitySync() => SyncActivitiesAsync();

    private void ExportRoute()
    {
        Reading reading = GetSelectionOrSay<EntryWrapper>()?.Reading;
        if (reading != null)
        {
            SaveAsRoute(reading);
        }
    }

    /// <summary>
    /// Marks as linked each listed activity whose time overlaps a session of the configured beacon,
    /// as the backend reports them (an open session lasts until its last fix).
    /// </summary>
    private async void ResolveBeaconsAsync()
    {
        string id = ConfigFile.ReadSetting(Strings.cw());
        if (string.IsNullOrEmpty(id))
        {
            SetStatus(Strings.ActivitiesNoBeacon(), true);
            return;
        }
        try
        {
            JsonObject data = await FetchBeaconAsync(id);
            List<(long start, long end)> sessions = ((data?[Strings.HD()] as JsonArray) ?? new JsonArray()).OfType<JsonObject>()
                .Select(item => (GetLong(item, Strings.Gg()), Math.Max(GetLong(item, Strings.GH()), GetLong(item, Strings.gV())))).ToList();
            int linked = 0;
            foreach (EntryWrapper entry in itemList.Items.OfType<ListEntry>().Select(row => row.Payload as EntryWrapper))
            {
                if (entry?.FilePath == null || entry.Reading?.Start == null)
                {
                    continue;
                }
                long start = new DateTimeOffset(entry.Reading.Start.Value).ToUnixTimeSeconds();
                if (sessions.Any(item => start <= item.end && start + (long)entry.Reading.Duration >= item.start))
                {
                    ConfigFile.SaveSetting(Strings.FX() + Path.GetFileName(entry.FilePath), id);
                    linked++;
                }
            }
            if (currentStep == Step.Activities && !demoActivities)
            {
                LoadActivityList(linked + Strings.ActivitiesLinked() + id);
            }
        }
        catch (Exception ex)
        {
            SetStatus(id + Strings.ck() + ex.Message, true);
        }
    }

    private void OnActivitySelectionChanged(object sender, SelectionChangedEventArgs e) => DrawSelectedActivity();

    /// <summary>The activity's figures, samples and file in a notice.</summary>
    private async void OnActivityDoubleTappedAsync(object sender, TappedEventArgs e)
    {
        EntryWrapper entry = GetSelectedTag<EntryWrapper>();
        if (entry == null)
        {
            return;
        }
        Reading reading = entry.Reading;
        string details = reading == null ? Strings.Fw() : DescribeActivity(reading) + Environment.NewLine + reading.Samples.Count + Strings.ActivitySamples();
        await Dialogs.ShowChoiceAsync(this, reading?.DisplayName() ?? Path.GetFileName(entry.FilePath), details + Environment.NewLine + entry.FilePath, Strings.gf());
    }

    /// <summary>Two activities built here, without files, for the demonstration option; the first is linked.</summary>
    private void LoadSampleData()
    {
        var entries = new List<ListEntry>();
        for (int sample = 0; sample < 2; sample++)
        {
            var reading = new Reading { Start = DateTime.UtcNow.Date.AddDays(-1 - 2 * sample).AddHours(7), Distance = 5200 - 1400 * sample, Duration = 5600 - 2000 * sample, Ascent = 310 - 120 * sample };
            for (int index = 0; index < 40; index++)
            {
                reading.Samples.Add(new ReadingSample
                {
                    Lat = 3.225 + sample * 0.02 + index * 0.0009 + Math.Sin(index / 4.0) * 0.0012,
                    Lon = 101.865 + index * 0.0008 + Math.Cos(index / 5.0) * 0.001,
                    Height = 420 + index * (8 - 3 * sample),
                    Time = reading.Start.Value.AddSeconds(index * 140),
                });
            }
            entries.Add(CreateListRow(new EntryWrapper { Reading = reading }, sample == 0));
        }
        itemList.ItemsSource = entries;
        SetStatus(Strings.ActivitiesSamples(), false);
    }

    private ListEntry CreateListRow(EntryWrapper entry, bool linked) => new()
    {
        Title = entry.Reading.DisplayName(),
        Subtitle = DescribeActivity(entry.Reading),
        Payload = entry,
        Hint = linked ? Strings.ActivityLinked() : Strings.f(),
        Accent = Palette.Green,
    };

    /// <summary>The selected row's payload, or null after saying in the status line that nothing is selected.</summary>
    private T GetSelectionOrSay<T>() where T : class
    {
        T tag = GetSelectedTag<T>();
        if (tag == null)
        {
            SetStatus(Strings.RoutesNothingSelected(), true);
        }
        return tag;
    }

    private bool HasWatchOrSay(AttachedWatch watch)
    {
        if (watch == null)
        {
            SetStatus(Strings.RoutesNoWatch(), true);
        }
        return watch != null;
    }

    /// <summary>Writes the activity's track as a route file and imports it into the data folder.</summary>
    private void SaveAsRoute(Reading reading)
    {
        if (!reading.HasTrack())
        {
            SetStatus(Strings.ActivityHasNoTrack(), true);
            return;
        }
        string folder = Directory.CreateTempSubdirectory().FullName;
        string file = Path.Combine(folder, string.Join("_", reading.DisplayName().Split(Path.GetInvalidFileNameChars())) + Strings.Fs());
        GpxFile.Save(reading, file);
        ImportFiles(new[] { file });
        Directory.Delete(folder, true);
    }

    private sealed class ItemKeyFilter
    {
        public string Key;
        public bool Matches(ListEntry entry) => Equals(entry.Payload, Key);
    }

    internal sealed partial class DelegateCache
    {
        public GeoPoint TrackPointToGeoPoint(TrackPoint point) => new(point.Lat, point.Lon);
        public GeoPoint SampleToGeoPoint(ReadingSample sample) => new(sample.Lat, sample.Lon);

        /// <summary>Creates the activity folder and opens it in the system's file manager.</summary>
        public void OpenActivityFolder()
        {
            Directory.CreateDirectory(PlatformPaths.ActivitiesFolder);
            PlatformPaths.OpenUrl(PlatformPaths.ActivitiesFolder);
        }

        public bool HasLinkedSource(ListEntry entry) => entry.Hint == Strings.ActivityLinked();
    }
}
