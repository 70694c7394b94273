/*
 * Window whose only code-behind action is closing itself from its Close button handler.
 */
using System.Windows;

namespace MaterialManager.Views.Dialogs;

public partial class KeyboardShortcutsDialog : Window
{
    public KeyboardShortcutsDialog()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
