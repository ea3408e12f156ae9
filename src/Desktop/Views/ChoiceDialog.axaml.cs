/*
 * Shows a window with a message and one button per supplied label, and closes with the clicked
 * button's index as its result. The first button answers Enter, and the button at the cancel index
 * answers Escape.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace v2rayN.Desktop.Views;

public partial class ChoiceDialog : Window
{
    /// <summary>
    /// A cancel index of -1 matches no button, so none is marked as cancel.
    /// </summary>
    public ChoiceDialog() : this(string.Empty, string.Empty, [], -1) { }

    public ChoiceDialog(string title, string message, IReadOnlyList<string> buttons, int cancelIndex)
    {
        InitializeComponent();

        if (Design.IsDesignMode)
        {
            title = "Design Caption";
            message = "Design Message";
        }

        Title = title;
        txtMessage.Text = message;

        for (var i = 0; i < buttons.Count; i++)
        {
            // Copies the loop index so each click handler keeps its own value. Without it, every
            // handler would read the shared loop variable after the loop ends, which equals
            // buttons.Count.
            var choice = i;
            var b = new Button
            {
                Content = buttons[i],
                MinWidth = 90,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                IsDefault = i == 0,
                IsCancel = i == cancelIndex
            };

            b.Click += (_, _) =>
            {
                // Returns the button's position as the dialog result, so the second button yields
                // 1.
                Close(choice);
            };
            panelButtons.Children.Add(b);
        }

        CanMinimize = false;
    }
}
