using System.Windows;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Manager;
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using v2rayN.Common;

namespace v2rayN.Views;

/// <summary>
/// Un panel de log: botón Copiar + lista virtualizada.
/// </summary>
public partial class AetherLogPanel
{
    // ReactiveUI (xaml): el ViewModel ya tipado, para no castearlo en el Subscribe.
    public AetherLogPanel()
    {
        InitializeComponent();

        btnCopy.Click += (_, _) =>
        {
            var vm = ViewModel;
            // Without a view model or entries there is nothing to copy, and no success notice is
            // shown.
            if (vm is not null && vm.Entries.Count > 0)
            {
                WindowsUtils.SetClipboardData(vm.Text);
                NoticeManager.Instance.Enqueue(ResUI.OperationSuccess);
            }
        };

        this.WhenActivated(disposables =>
        {
            // ReactiveUI también refresca el ViewModel si la vista llega antes que él — no
            // depende de quién se instaló primero.
            this.WhenAnyValue(v => v.ViewModel)
                .Subscribe(Show)
                .DisposeWith(disposables);
        });
    }

    private AetherLogViewModel? _shown;

    /// <summary>Engancha la lista al log que toca y, si ya hay entradas, las pinta. Si ya había
    /// un log enganchado, se desengancha.</summary>
    private void Show(AetherLogViewModel? log)
    {
        if (_shown is not null)
        {
            // Detach the previous log first, otherwise its changes would keep repainting this
            // panel after a swap.
            _shown.Entries.CollectionChanged -= OnEntriesChanged;
        }

        _shown = log;
        lstLog.ItemsSource = log?.Entries;
        txtEmpty.Text = log?.EmptyText ?? string.Empty;
        if (log is not null)
        {
            log.Entries.CollectionChanged += OnEntriesChanged;
        }

        // No change event fires on hook-up, so sync once now: a null or empty log shows the empty
        // text and disables the copy button.
        OnEntriesChanged(null, null);
    }

    private void OnEntriesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs? e)
    {
        var entries = _shown?.Entries;
        var empty = entries is null || entries.Count == 0;
        txtEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        btnCopy.IsEnabled = !empty;
        if (!empty)
        {
            // Reached only with at least one entry, so [^1] is the newest one and stays in view.
            lstLog.ScrollIntoView(entries![^1]);
        }
    }
}
