using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using ReactiveUI.Builder;
using ServiceLib.Manager;
using ServiceLib.ViewModels;
using v2rayN.Manager;
using v2rayN.Views;

namespace v2rayN;

/// <summary>
/// The program: sets ReactiveUI up for WPF, shows the notices and opens the editor on the first stored
/// Aether profile, or on a new one when none is stored.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        RxAppBuilder.CreateReactiveUIBuilder().WithWpf().BuildApp();
        AppManager.Instance.WindowDialog = new WindowDialog();

        var window = new AddServerAetherWindow
        {
            ViewModel = new AddServerAetherViewModel(AppManager.Instance.Config.AetherItems.FirstOrDefault())
        };

        // The notices show in a snackbar laid over the window's own content; the queue takes them from any
        // thread.
        var notices = new SnackbarMessageQueue();
        var content = (UIElement)window.Content;
        window.Content = null;
        window.Content = new Grid { Children = { content, new Snackbar { MessageQueue = notices } } };
        NoticeManager.Instance.NoticeEnqueued += text => notices.Enqueue(text);

        MainWindow = window;
        window.Show();
    }
}
