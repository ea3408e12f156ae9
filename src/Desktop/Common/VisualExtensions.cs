using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace v2rayN.Desktop.Common;

public static class VisualExtensions
{
    /// <summary>Writes the text to the clipboard of the visual's top level.</summary>
    public static async Task SetClipboardData(this Visual visual, string text)
    {
        if (TopLevel.GetTopLevel(visual)?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(text);
        }
    }
}
