using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using ReactiveUI.Avalonia;
using v2rayN.Desktop;

[assembly: AvaloniaTestApplication(typeof(Desktop.Tests.TestAppBuilder))]

namespace Desktop.Tests;

/// <summary>The program's App on the headless platform.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DesktopApp>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI(_ => { });
}

/// <summary>
/// The program's App under a desktop lifetime, as on a desktop; the headless platform sets none,
/// and it can be set only before the services are registered.
/// </summary>
public class DesktopApp : App
{
    public override void RegisterServices()
    {
        ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime();
        base.RegisterServices();
    }
}
