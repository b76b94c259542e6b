using System;

namespace App;

/// <summary>The watch's storage over MTP: paths are folder and file names from the storage root.</summary>
internal sealed class WatchStore : IFileStore
{
    public static WatchStore Open(byte bus, byte address) => throw new NotImplementedException();
    public UsbDevice Device => throw new NotImplementedException();
    public string RootPath => throw new NotImplementedException();
    public bool IsReady() => throw new NotImplementedException();
    public byte[] ReadBytes(params string[] path) => throw new NotImplementedException();
    public bool HasFile(params string[] path) => throw new NotImplementedException();
    public void DownloadFiles(string[] path, string source, string target, Action<long, long> progress) => throw new NotImplementedException();
    public string[] ListFiles(params string[] folder) => throw new NotImplementedException();
    public void DeleteFiles(params string[] path) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
