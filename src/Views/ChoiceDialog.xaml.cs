using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ServiceLib.Manager;
using v2rayN.Common;

namespace v2rayN.Views;

/// <summary>
/// Diálogo modal de N botones: el que le pide al usuario decidir entre varias opciones, que el
/// <c>MessageBox</c> de dos botones no sabe.
/// </summary>
public partial class ChoiceDialog
{
    /// <summary>Lo que eligió el usuario: el índice del botón, o <c>-1</c> si cerró la ventana.</summary>
    public int Choice { get; private set; } = -1;

    /// <summary>
    /// With no buttons, only closing the window ends this dialog, and Choice stays -1.
    /// </summary>
    public ChoiceDialog()
        : this(string.Empty, string.Empty, System.Array.Empty<string>(), -1)
    {
    }

    /// <param name="cancelIndex">Botón que responde a Escape; <c>-1</c> si no lo hay.</param>
    public ChoiceDialog(string title, string message, IReadOnlyList<string> buttons, int cancelIndex)
    {
        InitializeComponent();

        Title = title;
        txtMessage.Text = message;

        for (var i = 0; i < buttons.Count; i++)
        {
            // Una copia por vuelta, para que cada botón capture su propio índice.
            var choice = i;
            var button = new Button
            {
                Content = buttons[i],
                MinWidth = 100,
                Margin = (Thickness)FindResource("MarginLeftRight4"),
                Style = (Style)FindResource("DefButton"),
                IsDefault = i == 0,
                IsCancel = i == cancelIndex,
            };
            // Cualquier botón cierra con DialogResult true; el índice elegido queda en Choice.
            button.Click += (_, _) =>
            {
                Choice = choice;
                // Setting DialogResult closes the modal dialog; closing it any other way leaves
                // Choice at -1.
                DialogResult = true;
            };
            panelButtons.Children.Add(button);
        }

        WindowsUtils.SetDarkBorder(this, AppManager.Instance.Config.UiItem.CurrentTheme);
    }
}
