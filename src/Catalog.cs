/*
 * The backend's catalog: the maps (each with a file per watch key) and the app release per watch
 * model, read as JSON whose field names are those of the classes below. Addresses in it (Path)
 * are relative to the backend's base address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Localization;

namespace App;

internal static class FieldCatalog
{
    public static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

    /// <summary>The whole catalog; throws when the backend cannot be read.</summary>
    public static async Task<CatalogData> LoadCatalog() => JsonSerializer.Deserialize<CatalogData>(await BackendClient.Http.GetByteArrayAsync(BackendClient.Resolve(Strings.Catalog())), Options);

    /// <summary>The catalog's maps.</summary>
    public static async Task<List<Manifest>> LoadFields() => (await LoadCatalog()).Maps;

    /// <summary>The title and detail shown for a watch that the app does not support.</summary>
    public static (string title, string detail) BuildMessagePair(ReleaseInfo release, string name, string version) =>
        (name + Strings.WatchNotSupported(), (release?.a ?? Strings.NoAppForWatch()) + Strings.Dg() + Strings.WatchFirmware() + version);
}

/// <summary>What the backend's catalog holds: the maps and the app release per watch model.</summary>
internal sealed class CatalogData
{
    public List<Manifest> Maps = new();
    public Dictionary<string, ReleaseInfo> Apps = new();
}

/// <summary>One map of the catalog.</summary>
internal sealed class Manifest
{
    /// <summary>File is the map's file name on the watch.</summary>
    public string DisplayName, Key, Tag, Source, File;
    public Dictionary<string, Record> Entries = new();

    /// <summary>Where the map lies on the watch, from its storage root.</summary>
    public string ResolvePath() => Path.Combine(Strings.WatchMapsFolder(), File);
}

/// <summary>The map's file for one watch key: its size and its address on the backend.</summary>
internal sealed class Record
{
    public long Length;
    public string Path;
}

internal static class BackendClient
{
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The backend's address: the one setting that names it, read here only.</summary>
    public static Uri BaseAddress => new(ConfigFile.ReadSetting(Strings.BackendSetting()) ?? "http://127.0.0.1:8765/");

    /// <summary>The full address of a path on the backend.</summary>
    public static string Resolve(string path) => new Uri(BaseAddress, path).AbsoluteUri;

    /// <summary>The map whose key is given, or null.</summary>
    public static Manifest FindMap(List<Manifest> manifests, string key) => manifests.FirstOrDefault(manifest => manifest.Key == key);
}
