using System;
using System.IO;
using System.Reflection;
using App;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(Program.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
// One application for all tests: a new one per test lets work left over from the test before take its dispatcher.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace Program.Tests;

/// <summary>The headless application the window tests run in; its settings live in a new temporary folder.</summary>
public sealed class TestApp
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>Every test, with or without the window, keeps its settings in the temporary folder.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseTemporaryHome() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);

    public static AppBuilder BuildAvaloniaApp()
    {
        // The font manager is made once, on the UI thread, before the first window asks for it.
        return AppBuilder.Configure<DesktopApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .AfterSetup(builder => Avalonia.Media.FontManager.Current.SystemFonts.ToString());
    }
}

/// <summary>Reaches the window's private members the way its own handlers do.</summary>
internal static class Window
{
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    public static T Get<T>(this MainWindow window, string name)
    {
        var field = typeof(MainWindow).GetField(name, Flags);
        return (T)(field != null ? field.GetValue(window) : typeof(MainWindow).GetProperty(name, Flags)!.GetValue(window));
    }

    public static void Set(this MainWindow window, string name, object value)
    {
        var field = typeof(MainWindow).GetField(name, Flags);
        if (field != null) field.SetValue(window, value); else typeof(MainWindow).GetProperty(name, Flags)!.SetValue(window, value);
    }

    /// <summary>Runs the window's jobs until the condition holds (or about five seconds passed).</summary>
    public static void Until(Func<bool> done)
    {
        // A nested frame of the dispatcher runs its timers too, not only the queued jobs.
        var frame = new DispatcherFrame();
        DateTime end = DateTime.UtcNow.AddSeconds(5);
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Background, (_, _) =>
        {
            // A condition that throws ends the wait; the assertion below shows why.
            try { frame.Continue = !done() && DateTime.UtcNow < end; }
            catch { frame.Continue = false; }
        });
        timer.Start();
        Dispatcher.UIThread.PushFrame(frame);
        timer.Stop();
        Xunit.Assert.True(done());
    }

    public static T Call<T>(this MainWindow window, string name, params object[] args) => (T)Call(window, name, args);

    public static object Call(this MainWindow window, string name, params object[] args)
    {
        object result = typeof(MainWindow).GetMethod(name, Flags)!.Invoke(window, args);
        Dispatcher.UIThread.RunJobs();
        return result;
    }
}
