/*
 * Starts the desktop app: Main builds an Avalonia app for the detected platform and runs it under
 * a classic desktop lifetime, and DesktopApp then applies the dark Fluent theme and opens
 * MainWindow.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace App;

public static class Program
{
    /// <summary>Starts the window; --demo shows the sample data on the Beacon and Activities pages.</summary>
    [STAThread]
    public static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<DesktopApp>().UsePlatformDetect();
}

public sealed class DesktopApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Null arguments give null here, and == true turns that into no demo mode.
            desktop.MainWindow = new MainWindow(desktop.Args?.Contains("--demo") == true);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
