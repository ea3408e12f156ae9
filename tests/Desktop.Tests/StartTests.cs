using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Views;
using Xunit;

namespace Desktop.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void Start_OpensEditor_WhoseRenewKeyOpensKeysWindow()
    {
        // The test app's main window must be the server editor.
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        var editor = Assert.IsType<AddServerAetherWindow>(desktop.MainWindow);
        Assert.IsType<AddServerAetherViewModel>(editor.ViewModel);
        editor.Show();

        var renew = editor.FindControl<Button>("btnRenewKey")!;
        // Bounds.Center minus Bounds.Position is the button's centre in its own coordinates. It is
        // then translated into the editor's coordinates for the simulated click.
        var centre = renew.TranslatePoint(renew.Bounds.Center - renew.Bounds.Position, editor)!.Value;
        editor.MouseDown(centre, MouseButton.Left);
        editor.MouseUp(centre, MouseButton.Left);
        // This runs queued UI work so the keys window is open and owned before the check.
        Dispatcher.UIThread.RunJobs();

        var keys = Assert.IsType<AetherKeysWindow>(Assert.Single(editor.OwnedWindows));
        Assert.IsType<AetherKeysViewModel>(keys.ViewModel);
    }

    [AvaloniaFact]
    public void PsiphonCdnMode_ShowsCdnSetRow_DirectModeHidesIt()
    {
        var editor = new AddServerAetherWindow { ViewModel = new AddServerAetherViewModel(null) };
        editor.Show();
        var sets = editor.FindControl<Grid>("rowPsiphonCdnSets")!;

        // Psiphon is turned on first. Mode index 1 is the CDN mode, which shows the CDN set row.
        editor.ViewModel!.PsiphonIndex = 1;
        editor.ViewModel.PsiphonModeIndex = 1;
        Dispatcher.UIThread.RunJobs();
        Assert.True(sets.IsVisible);

        editor.ViewModel.PsiphonModeIndex = 0;
        Dispatcher.UIThread.RunJobs();
        Assert.False(sets.IsVisible);
    }
}
