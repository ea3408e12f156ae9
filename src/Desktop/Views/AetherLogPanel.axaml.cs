/*
 * Shows the current view model's log entries in a list, with a placeholder text when empty and a
 * button that copies the whole log. Each time the view model changes, Show moves the
 * collection-change handler from the old entries to the new ones and runs it once. Scroll-to-end
 * requests are merged through a flag and a background-priority dispatcher post.
 */
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ServiceLib.Manager;
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Views;

public partial class AetherLogPanel : ReactiveUserControl<AetherLogViewModel>
{
    private AetherLogViewModel? _shown;
    /// <summary>
    /// True while a scroll is posted but not yet run, so a burst of changes queues only one post.
    /// </summary>
    private bool _scrollQueued;

    public AetherLogPanel()
    {
        InitializeComponent();

        // 复制整条日志。
        btnCopy.Click += async (_, _) =>
        {
            // An empty or missing log leaves the clipboard untouched and shows no notice.
            if (ViewModel is { } log && log.Entries.Count > 0)
            {
                await this.SetClipboardData(log.Text);
                NoticeManager.Instance.Enqueue(ResUI.OperationSuccess);
            }
        };

        this.WhenActivated(disposables =>
        {
            this.WhenAnyValue(v => v.ViewModel).Subscribe(Show).DisposeWith(disposables);
        });
    }

    private void Show(AetherLogViewModel? log)
    {
        // 切换数据源；订阅集合的增改事件做自动滚底。
        if (_shown is not null)
        {
            // Unhooking first keeps the old source's changes from driving this panel.
            _shown.Entries.CollectionChanged -= OnEntriesChanged;
        }

        _shown = log;
        lstLog.ItemsSource = log?.Entries;
        txtEmpty.Text = log?.EmptyText ?? string.Empty;
        if (log is not null)
        {
            log.Entries.CollectionChanged += OnEntriesChanged;
        }
        // A manual first run updates the placeholder, button and scroll for the new source at
        // once; the handler ignores its arguments.
        OnEntriesChanged(null, null!);
    }

    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        var entries = _shown?.Entries;
        var has = entries is { Count: > 0 };
        txtEmpty.IsVisible = !has;
        btnCopy.IsEnabled = has;
        if (has && !_scrollQueued)
        {
            // 合并多次变更，只滚到底一次。
            _scrollQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                _scrollQueued = false;
                // The source is re-read here because it may have been swapped or emptied after
                // posting.
                if (_shown?.Entries is { Count: > 0 } items)
                {
                    lstLog.ScrollIntoView(items.Count - 1);
                }
            }, DispatcherPriority.Background);
        }
    }
}
