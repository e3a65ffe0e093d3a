using System.ComponentModel;
using System.Windows;
using Taltelin.App.ViewModels;

namespace Taltelin.App.Views;

/// <summary>
/// Shows a running operation. The caller starts the work on Loaded and sets IsCompleted when it ends,
/// which closes the window.
/// </summary>
public partial class OperationProgressWindow : Window
{
    private readonly OperationProgressViewModel model;

    public OperationProgressWindow(OperationProgressViewModel model)
    {
        InitializeComponent();
        this.model = model;
        DataContext = model;
        model.PropertyChanged += ModelPropertyChanged;
        Closing += (_, e) =>
        {
            // While the work runs, closing asks for cancellation instead; the window closes once
            // the work has stopped.
            if (model.IsCompleted)
                return;
            e.Cancel = true;
            if (model.CancelCommand.CanExecute(null))
                model.CancelCommand.Execute(null);
        };
    }

    private void ModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OperationProgressViewModel.IsCompleted) && model.IsCompleted)
        {
            model.PropertyChanged -= ModelPropertyChanged;
            Close();
        }
    }
}
