using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using App;
using Xunit;

namespace Program.Tests;

/// <summary>
/// Plugs the emulated watch of the libusb stand-in in and out. It reads the process's native
/// environment, which Environment.SetEnvironmentVariable does not change on Unix.
/// </summary>
internal static class EmulatedWatch
{
    /// <summary>
    /// overwrite 1 replaces a value left over from an earlier Plug.
    /// </summary>
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    /// <summary>Attaches a watch whose storage is the folder; the folder's removal unplugs it too.</summary>
    public static void Plug(string folder, string serial = "EMU0001", int product = 20001)
    {
        setenv("WATCH_SERIAL", serial, 1);
        setenv("WATCH_PRODUCT", product.ToString(), 1);
        setenv("WATCH_STORAGE_DIR", folder, 1);
    }

    /// <summary>
    /// Only the storage variable is removed; the serial and product variables stay set.
    /// </summary>
    public static void Unplug() => unsetenv("WATCH_STORAGE_DIR");
}

public sealed class WatchStoreTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("watch-").FullName;
    private readonly WatchStore store;

    public WatchStoreTests()
    {
        // The layout is one file at the top level and one in the Maps folder, so root and folder
        // listings can be told apart.
        Directory.CreateDirectory(Path.Combine(folder, "Maps"));
        File.WriteAllText(Path.Combine(folder, "Maps", "a.img"), "map");
        File.WriteAllText(Path.Combine(folder, "top.txt"), "top");
        EmulatedWatch.Plug(folder, "SER42", 4242);
        (byte bus, byte address, ushort product) = UsbDevice.EnumerateDevices().Single();
        Assert.Equal(4242, product);
        store = WatchStore.Open(bus, address);
    }

    public void Dispose()
    {
        store.Dispose();
        EmulatedWatch.Unplug();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ListsAndReadsTheWatchsFiles()
    {
        Assert.Equal("SER42", store.Device.Serial);
        Assert.True(store.IsReady());
        // Listing without a path returns only top-level files; the Maps folder is not included.
        Assert.Equal(new[] { "top.txt" }, store.ListFiles());
        Assert.Equal(new[] { "a.img" }, store.ListFiles("Maps"));
        Assert.True(store.HasFile("Maps", "a.img"));
        // A path that names a folder does not count as a file.
        Assert.False(store.HasFile("Maps"));
        Assert.Equal("map"u8.ToArray(), store.ReadBytes("Maps", "a.img"));
    }

    [Fact]
    public void UploadsInChunksIntoNewFoldersAndReplacesTheFile()
    {
        byte[] content = new byte[600_000];
        // A fixed seed makes the content the same on every run.
        new Random(1).NextBytes(content);
        // The source file sits beside the watch folder, not inside it, so it never appears among
        // the watch's files.
        string source = Path.Combine(folder, "..", Path.GetFileName(folder) + ".bin");
        File.WriteAllBytes(source, content);
        List<(long Done, long Total)> progress = new();
        store.SendFile(new[] { "New", "Sub" }, source, "b.bin", (done, total) => progress.Add((done, total)));
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "New", "Sub", "b.bin")));
        Assert.Equal(3, progress.Count);
        // The last progress report gives the full size as both done and total.
        Assert.Equal((600_000L, 600_000L), progress[^1]);

        File.WriteAllText(source, "short");
        // A null progress callback is accepted, and the shorter content replaces the old file
        // completely.
        store.SendFile(new[] { "New", "Sub" }, source, "b.bin", null);
        File.Delete(source);
        Assert.Equal("short"u8.ToArray(), store.ReadBytes("New", "Sub", "b.bin"));
        Assert.Equal(new[] { "b.bin" }, store.ListFiles("New", "Sub"));
    }

    [Fact]
    public void DeletesFilesAndTreatsMissingPathsAsAbsent()
    {
        store.DeleteFile("Maps", "a.img");
        Assert.False(File.Exists(Path.Combine(folder, "Maps", "a.img")));
        Assert.False(store.HasFile("Maps", "a.img"));
        Assert.Empty(store.ListFiles("Nowhere"));
        // Deleting a path that does not exist does not throw.
        store.DeleteFile("Nowhere", "x");
        // Reading a deleted file throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => store.ReadBytes("Maps", "a.img"));

        Directory.Delete(folder, true);
        // Removing the storage folder makes the store not ready and hides the device.
        Assert.False(store.IsReady());
        Assert.Empty(UsbDevice.EnumerateDevices());
        // The folder is recreated so that Directory.Delete in Dispose still finds it.
        Directory.CreateDirectory(folder);
    }
}
