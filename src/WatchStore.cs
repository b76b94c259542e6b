using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Localization;

namespace App;

/// <summary>The watch's storage over MTP: paths are folder and file names from the storage root.</summary>
internal sealed class WatchStore : IFileStore
{
    /// <summary>
    /// The parent handle that names the storage root; 0 is never an object handle, so it marks a
    /// missing folder.
    /// </summary>
    private const uint Root = uint.MaxValue;

    /// <summary>
    /// UsbDevice shares one buffer and transaction counter per instance, so every call on it goes
    /// through this lock.
    /// </summary>
    private readonly object gate = new();
    private readonly uint storageId;

    private WatchStore(UsbDevice device, uint storageId)
    {
        Device = device;
        this.storageId = storageId;
    }

    public UsbDevice Device { get; }

    /// <summary>
    /// Opens the watch at this bus and address and takes its first storage; the device is disposed
    /// again when that fails.
    /// </summary>
    public static WatchStore Open(byte bus, byte address)
    {
        UsbDevice device = UsbDevice.Open(bus, address);
        try
        {
            uint storage = device.GetStorageIds().FirstOrDefault();
            return storage != 0u ? new WatchStore(device, storage) : throw new IOException(Strings.WatchStorageMissing());
        }
        catch
        {
            device.Dispose();
            throw;
        }
    }

    public string RootPath => $"{Device.BusNumber}:{Device.DeviceAddress}/{storageId:X8}";

    public bool IsReady() => !Device.IsFaulted && UsbDevice.Exists(Device.BusNumber, Device.DeviceAddress);

    /// <summary>A missing file throws FileNotFoundException.</summary>
    public byte[] ReadBytes(params string[] path)
    {
        lock (gate)
        {
            UsbDevice.ObjectInfo? file = Find(path);
            return file != null && !file.IsFolder ? Device.GetObject(file.Handle) : throw new FileNotFoundException(Strings.WatchFileMissing(), string.Join('/', path));
        }
    }

    public bool HasFile(params string[] path)
    {
        lock (gate)
        {
            return Find(path) is { IsFolder: false };
        }
    }

    /// <summary>
    /// Brings source (a local file, or an address relative to the backend) into the folder path as
    /// target, creating the folders on the way and replacing a file of that name.
    /// </summary>
    public void SendFile(string[] path, string source, string target, Action<long, long> progress)
    {
        using HttpResponseMessage? response = File.Exists(source) ? null : BackendClient.Http.Send(new HttpRequestMessage(HttpMethod.Get, new Uri(BackendClient.BaseAddress, source)));
        using Stream content = response == null ? File.OpenRead(source) : response.EnsureSuccessStatusCode().Content.ReadAsStream();
        lock (gate)
        {
            uint folder = Folder(path, true);
            UsbDevice.ObjectInfo? old = Device.ListObjects(storageId, folder).Find(o => o.Filename == target);
            if (old != null)
            {
                Device.DeleteObject(old.Handle);
            }

            Device.SendFile(storageId, folder, target, content, content.Length, progress);
        }
    }

    /// <summary>The names of the files in the folder; a missing folder has none.</summary>
    public string[] ListFiles(params string[] folder)
    {
        lock (gate)
        {
            uint handle = Folder(folder, false);
            return handle == 0u ? new string[0] : Device.ListObjects(storageId, handle).Where(o => !o.IsFolder).Select(o => o.Filename).ToArray();
        }
    }

    /// <summary>Deletes the file (or empty folder) at the path; a missing one is left alone.</summary>
    public void DeleteFile(params string[] path)
    {
        lock (gate)
        {
            UsbDevice.ObjectInfo? found = Find(path);
            if (found != null)
            {
                Device.DeleteObject(found.Handle);
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            Device.Dispose();
        }
    }

    /// <summary>
    /// The handle of the folder at the path (Root for none), creating missing folders when asked,
    /// or 0 when one is missing.
    /// </summary>
    private uint Folder(string[] path, bool create)
    {
        uint parent = Root;
        foreach (string name in Names(path))
        {
            UsbDevice.ObjectInfo? folder = Device.ListObjects(storageId, parent).Find(o => o.IsFolder && o.Filename == name);
            parent = folder != null ? folder.Handle : create ? Device.CreateFolder(storageId, parent, name) : 0u;
            if (parent == 0u)
            {
                return 0u;
            }
        }

        return parent;
    }

    /// <summary>The folder and file names of a path; a segment may hold several joined with '/'.</summary>
    private static string[] Names(string[] path) => path.SelectMany(p => p.Split('/', StringSplitOptions.RemoveEmptyEntries)).ToArray();

    /// <summary>The object at the path, or null when it or a folder on the way is missing.</summary>
    private UsbDevice.ObjectInfo? Find(string[] path)
    {
        string[] names = Names(path);
        uint folder = names.Length == 0 ? 0u : Folder(names[..^1], false);
        return folder == 0u ? null : Device.ListObjects(storageId, folder).Find(o => o.Filename == names[^1]);
    }
}
