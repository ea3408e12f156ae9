using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ServiceLib.Manager;
using v2rayN.Desktop.Manager;
using v2rayN.Desktop.Views;

namespace v2rayN.Desktop;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = OpenEditor();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Sets up the window dialogs and opens the editor on the first stored profile, or on a new one
    /// when none is stored; the notices show on it.
    /// </summary>
    private static AddServerAetherWindow OpenEditor()
    {
        AppManager.Instance.WindowDialog = new WindowDialog();
        var window = new AddServerAetherWindow
        {
            ViewModel = new AddServerAetherViewModel(AppManager.Instance.Config.AetherItems.FirstOrDefault())
        };
        var notices = new WindowNotificationManager(window);
        NoticeManager.Instance.NoticeEnqueued += text => Dispatcher.UIThread.Post(() => notices.Show(text));
        return window;
    }
}
