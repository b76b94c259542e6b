/*
 * The attached watch: the first one on the bus, kept while it stays there. It is described by a
 * JSON file at its storage root (Strings.WatchDescriptionFile()) with the fields of
 * WatchDescription, e.g. {"Model": "trail2", "Name": "Trail 2", "Platform": "m4",
 * "Firmware": "3.1.0", "Channel": "stable"}; Model is the key of the watch's files in the catalog.
 * The app on the watch is the package file Strings.WatchAppFile() in Strings.WatchAppsFolder(),
 * whose JSON gives its name and version (the fields a and Version of ReleaseInfo).
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Localization;

namespace App;

/// <summary>The attached watch.</summary>
internal sealed class AttachedWatch
{
    private static string lastError;
    private readonly byte bus, address;
    private readonly string serial;
    private readonly WatchDescription description;
    private readonly ReleaseInfo release;
    /// <summary>The app on the watch, or null.</summary>
    public readonly ReleaseInfo Installed;
    /// <summary>Why the catalog could not be read when the watch was found, or null.</summary>
    public readonly string CatalogError;

    private AttachedWatch(byte bus, byte address)
    {
        this.bus = bus;
        this.address = address;
        using (WatchStore store = WatchStore.Open(bus, address))
        {
            serial = store.Device.Serial;
            description = JsonSerializer.Deserialize<WatchDescription>(store.ReadBytes(Strings.WatchDescriptionFile()), FieldCatalog.Options);
            Installed = ReadApp(store);
        }
        try
        {
            FieldCatalog.LoadCatalog().GetAwaiter().GetResult().Apps.TryGetValue(description.Model ?? Strings.f(), out release);
        }
        catch (Exception error)
        {
            CatalogError = error.Message;
        }
    }

    /// <summary>Why no watch was found (e.g. no libusb), or null.</summary>
    public static string LastError() => lastError;

    /// <summary>The attached watch: current while it is still attached, else the first one found, or null.</summary>
    public static AttachedWatch Find(AttachedWatch current)
    {
        try
        {
            if (!LibUsbNative.IsAvailable)
            {
                lastError = Strings.UsbLibraryMissing();
                return null;
            }
            lastError = null;
            if (current != null && UsbDevice.Exists(current.bus, current.address))
            {
                return current;
            }
            foreach ((byte bus, byte address, _) in UsbDevice.EnumerateDevices())
            {
                return new AttachedWatch(bus, address);
            }
        }
        catch (Exception error)
        {
            lastError = error.Message;
        }
        return null;
    }

    private static ReleaseInfo ReadApp(IFileStore store) =>
        store.HasFile(Strings.WatchAppsFolder(), Strings.WatchAppFile()) ? JsonSerializer.Deserialize<ReleaseInfo>(store.ReadBytes(Strings.WatchAppsFolder(), Strings.WatchAppFile()), FieldCatalog.Options) : null;

    /// <summary>Reads the app on the watch anew.</summary>
    public ReleaseInfo ReadApp()
    {
        using IFileStore store = OpenStore();
        return ReadApp(store);
    }

    /// <summary>The watch's own id (its serial), the key of its settings.</summary>
    public string Title() => serial;
    public string Name() => description.Name;
    public string Version() => description.Firmware;
    public string Platform() => description.Platform;
    public string Channel() => description.Channel;
    /// <summary>The key of the watch's files in the catalog: its model.</summary>
    public string Model() => description.Model;
    /// <summary>The catalog's app release for this model, or null.</summary>
    public ReleaseInfo CurrentRelease() => release;
    /// <summary>True when the app supports this watch: the catalog has a release for its model (or could not be read).</summary>
    public bool HasError() => release != null || CatalogError != null;
    public bool IsInstalled() => Installed != null;
    /// <summary>The catalog's release is not the one on the watch.</summary>
    public bool CanInstall() => release != null && release.Version != Installed?.Version;
    /// <summary>The app on the watch, or null.</summary>
    public string InstalledAppText() => Installed == null ? null : Installed.a + Strings.Dg() + Installed.Version;
    /// <summary>The watch's storage; the caller disposes it.</summary>
    public IFileStore OpenStore() => WatchStore.Open(bus, address);

    /// <summary>Brings source into the folder on the watch as target (IFileStore.SendFile), off the calling thread.</summary>
    public Task SendAsync(string[] folder, string source, string target, Action<long, long> progress) => Task.Run(() =>
    {
        using IFileStore store = OpenStore();
        store.SendFile(folder, source, target, progress);
    });
}

/// <summary>The description file at the watch's storage root.</summary>
internal sealed class WatchDescription
{
    public string Model, Name, Platform, Firmware, Channel;
}

/// <summary>The watch last seen, kept in the settings.</summary>
internal sealed class PairedDevice
{
    public string Name;
    public DeviceProfile Profile;

    /// <summary>The watch last seen, or null before any.</summary>
    public static PairedDevice Load() => ConfigFile.ReadSetting(Strings.HJ()) is { } title ? new PairedDevice { Name = title, Profile = new DeviceProfile { Name = ConfigFile.ReadSetting(Strings.PairedWatchName()) } } : null;

    /// <summary>Keeps the watch as the last seen.</summary>
    public static PairedDevice Save(AttachedWatch watch)
    {
        ConfigFile.SaveSetting(Strings.HJ(), watch.Title());
        ConfigFile.SaveSetting(Strings.PairedWatchName(), watch.Name());
        return Load();
    }
}

/// <summary>The paired watch's name.</summary>
internal sealed class DeviceProfile
{
    public string Name;
}

/// <summary>An app release for one watch model: a is its name, Path its address on the backend.</summary>
internal sealed class ReleaseInfo
{
    public string a, Version, Path;
    public long Length;
}
