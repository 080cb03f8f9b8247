/*
 * Entry point for the Linux build: it runs the Velopack hook, then either returns the smoke-test
 * result or installs the Linux head and starts Avalonia's classic desktop lifetime.
 */
using System;
using Avalonia;
using BRIDATIA.App.Desktop;
using BRIDATIA.App.Linux.Platform;

namespace BRIDATIA.App.Linux;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack hook FIRST.
        Velopack.VelopackApp.Build().Run();

        LinuxHead head = new();

        // The smoke test returns before any UI is built.
        if (args.Contains("--smoke-test"))
            return Desktop.App.SmokeTest(head);

        Desktop.App.Head = head;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<Desktop.App>().UsePlatformDetect().LogToTrace();
}
