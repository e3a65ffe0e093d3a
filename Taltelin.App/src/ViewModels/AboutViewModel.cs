using System.Globalization;
using System.IO;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taltelin.App.Services;
using Taltelin.Storage;

namespace Taltelin.App.ViewModels;

public sealed partial class AboutViewModel : ViewModelBase
{
    /// <summary>
    /// Month names in the status text are Dutch, matching the rest of the interface.
    /// </summary>
    private static readonly CultureInfo culture = CultureInfo.GetCultureInfo("nl-NL");
    private readonly UpdateCheckService updates = new();
    private readonly UpdateCheckStore checks = new();

    public Version InstalledVersion { get; } = typeof(AboutViewModel).Assembly.GetName().Version ?? new Version(1, 0);
    public string VersionLabel => "Versie " + InstalledVersion.ToString(3);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdate))]
    private AppUpdate? availableUpdate;

    public bool HasUpdate => AvailableUpdate is not null;

    [ObservableProperty] private string updateStatus = "";
    [ObservableProperty] private string? actionMessage;

    [RelayCommand]
    private async Task CheckForUpdatesAsync(CancellationToken token)
    {
        // Clearing first hides the update while checking and after a failure, since HasUpdate
        // follows AvailableUpdate.
        AvailableUpdate = null;
        UpdateStatus = "Zoeken naar updates…";
        AppUpdate update;
        try
        {
            // An OperationCanceledException without a cancelled token falls through to the failure
            // catch below.
            update = await updates.CheckAsync(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The window was closed.
            return;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
            or OperationCanceledException or ArgumentException)
        {
            // Also reached by the 10-second timeout and by invalid text in the version file.
            UpdateStatus = "Controleren op updates is mislukt."
                + (checks.Load() is { } last ? " Laatste geslaagde controle: " + last.ToLocalTime().ToString("d MMMM yyyy HH:mm", culture) + "." : "");
            return;
        }

        // An equal or older release reports the installed version as the newest.
        if (update.IsNewerThan(InstalledVersion))
        {
            AvailableUpdate = update;
            UpdateStatus = $"Versie {update.Version} is beschikbaar, uitgebracht op {update.ReleaseDate.ToString("d MMMM yyyy", culture)}.";
        }
        else
            UpdateStatus = "Je gebruikt de nieuwste versie van Taltelin.";
        // Only the time of a successful check is kept; failing to keep it changes nothing shown.
        try { await checks.SaveAsync(DateTimeOffset.UtcNow); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
