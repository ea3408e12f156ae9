/*
 * Starts the Avalonia desktop app: Main builds it with platform detection, ReactiveUI and trace
 * logging, then runs it under the classic desktop lifetime.
 */
using Avalonia;
using ReactiveUI.Avalonia;

namespace v2rayN.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>The app's builder; the designer uses it too.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .UseReactiveUI(_ => { })
            .LogToTrace();
    }
}
