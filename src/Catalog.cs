using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace App;

internal static class FieldCatalog
{
    public static Task<List<Manifest>> LoadFields() => throw new NotImplementedException();
    public static (string title, string detail) BuildMessagePair(ReleaseInfo release, string name, string version) => throw new NotImplementedException();
}

/// <summary>One map of the catalog.</summary>
internal sealed class Manifest
{
    public string DisplayName, Key, Tag, Source;
    public Dictionary<string, Record> Entries = new();
    public string ResolvePath() => throw new NotImplementedException();
}

internal sealed class Record
{
    public long Length;
}

internal static class BackendClient
{
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The backend's address: the one setting that names it, read here only.</summary>
    public static Uri BaseAddress => new(ConfigFile.ReadSetting(Localization.Strings.BackendSetting()) ?? "http://127.0.0.1:8765/");

    public static Manifest FindRecord(List<Manifest> manifests, string key) => throw new NotImplementedException();
}
