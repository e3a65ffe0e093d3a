/*
 * Shows a title, a description and detail text from a MessageDetailsViewModel, sized to fit the
 * work area, and can copy CopyText to the clipboard.
 */
using Taltelin.App.ViewModels;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace Taltelin.App.Views;

public partial class MessageDetailsWindow : Window
{
    public MessageDetailsWindow(MessageDetailsViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;
    }

    private void Copy_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MessageDetailsViewModel model) return;
        try
        {
            // Clipboard access can fail with a COMException, for example while another process
            // holds the clipboard. The status text then asks the user to try again instead of
            // throwing.
            Clipboard.SetText(model.CopyText);
            CopyStatus.Text = "Details gekopieerd.";
        }
        catch (COMException)
        {
            CopyStatus.Text = "Kopiëren is niet gelukt. Probeer het opnieuw.";
        }
    }
}
