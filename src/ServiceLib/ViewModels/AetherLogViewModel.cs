using System.Collections.ObjectModel;
using ServiceLib.Resx;

namespace ServiceLib.ViewModels;

/// <summary>
/// One log line: the core's output, a warning or an error.
/// </summary>
public record AetherLogEntry(string Text, bool IsOutput, bool IsWarn, bool IsError);

/// <summary>
/// The log of the core's runs, shown by AetherLogPanel. Entries are added on the thread that
/// created the log (the UI thread), wherever the line was read.
/// </summary>
public class AetherLogViewModel
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly Lock _lock = new();

    public ObservableCollection<AetherLogEntry> Entries { get; } = [];

    public string Text => string.Join(Environment.NewLine, Entries.Select(e => e.Text));

    public string EmptyText => ResUI.TbAetherLogEmpty;

    public void Add(AetherLogEntry entry)
    {
        if (_context is not null && SynchronizationContext.Current != _context)
        {
            _context.Post(_ => Entries.Add(entry), null);
            return;
        }

        lock (_lock)
        {
            Entries.Add(entry);
        }
    }
}
