/*
 * Starts the Python backend script from the stubs folder on a free loopback port, optionally with
 * a data folder, and saves its URL as the backend setting. Dispose saves a different local address
 * and kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using App;

namespace Program.Tests;

/// <summary>The backend stand-in (stubs/backend.py) on a free port, named in the settings for the test's run.</summary>
internal sealed class Backend : IDisposable
{
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
    private readonly Process process;
    public readonly int Port;

    public Backend(string dataFolder = null)
    {
        // Port 0 makes the OS choose a free port; the listener is stopped at once so the script
        // can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, ArgumentList = { Path.Combine(Stubs, "backend.py"), "--port", Port.ToString() } };
        if (dataFolder != null)
        {
            start.ArgumentList.Add("--data");
            start.ArgumentList.Add(dataFolder);
        }
        process = Process.Start(start)!;
        // The script's first output line is read before the constructor returns, so tests don't
        // send requests before that line is printed.
        process.StandardOutput.ReadLine();
        ConfigFile.SaveSetting(Localization.Strings.BackendSetting(), Url);
    }

    public string Url => $"http://127.0.0.1:{Port}/";

    public void Dispose()
    {
        ConfigFile.SaveSetting(Localization.Strings.BackendSetting(), "http://127.0.0.1:9/");
        process.Kill();
        process.WaitForExit();
    }
}
