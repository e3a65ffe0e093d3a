/*
 * Exposes a long operation's progress for binding. It starts indeterminate with a preparing
 * status. Cancellation is offered only when a callback is supplied. Changing the completion or
 * cancellation flags re-queries the cancel command, so it stays enabled only until either flag is
 * set.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taltelin.App.ViewModels;

public sealed partial class OperationProgressViewModel : ViewModelBase
{
    private readonly Action? cancel;
    public OperationProgressViewModel(string title, Action? cancel = null)
    {
        this.cancel = cancel;
        Title = title;
        Status = "Voorbereiden…";
        IsIndeterminate = true;
    }

    public string Title { get; }
    public bool HasCancellation => cancel is not null;
    public bool CanCancel => HasCancellation && !CancellationRequested && !IsCompleted;
    /// <summary>
    /// Empty while indeterminate; otherwise rounded with no decimals, so 45.6 shows as "46%".
    /// </summary>
    public string PercentageLabel => IsIndeterminate ? "" : $"{Percentage:0}%";

    [ObservableProperty] private string status;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PercentageLabel))]
    private double percentage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PercentageLabel))]
    private bool isIndeterminate;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool isCompleted;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool cancellationRequested;
    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        // The flag is set before the callback runs, so CanCancel is already false and bound
        // controls disable the command.
        CancellationRequested = true;
        Status = "Annuleren…";
        cancel?.Invoke();
    }
}
