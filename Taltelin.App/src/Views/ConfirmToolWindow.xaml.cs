/*
 * Asks the user to confirm a photo tool action bound to a ToolConfirmationViewModel and can show
 * its details in a separate window.
 */
using System.Windows;
using Taltelin.App.ViewModels;

namespace Taltelin.App.Views;

public partial class ConfirmToolWindow : Window
{
    public ConfirmToolWindow(ToolConfirmationViewModel model)
    {
        InitializeComponent();
        DataContext = model;
    }

    private void Confirm_OnClick(object sender, RoutedEventArgs e)
    {
        // CanConfirm is checked again here, so a click never confirms an action the model does not
        // allow.
        if (DataContext is ToolConfirmationViewModel model && model.CanConfirm)
            DialogResult = true;
    }

    private void Details_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ToolConfirmationViewModel model)
            return;

        // The details window is modal and owned by this one, so it stays in front and blocks this
        // window until it is closed.
        new MessageDetailsWindow(new MessageDetailsViewModel(
            model.Title,
            "Overzicht van de geselecteerde foto's en de uit te voeren actie.",
            model.Details))
        {
            Owner = this
        }.ShowDialog();
    }
}
