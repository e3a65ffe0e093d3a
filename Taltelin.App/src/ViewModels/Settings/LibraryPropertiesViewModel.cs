/*
 * Loads the library's properties from a store into editable state, lets the user add and remove
 * device names, and writes them back. IsLoading, IsSaving and IsLoaded drive CanEdit, CanSave and
 * CanCancel. Editing and saving stay disabled until LoadAsync succeeds, since only it sets
 * IsLoaded, and while a load or save is running. The listed store failures are reported through
 * Message instead of being thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Taltelin.Core.Models;
using Taltelin.Storage;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taltelin.App.ViewModels.Settings;

public sealed partial class LibraryPropertiesViewModel : ViewModelBase
{
    private readonly LibraryPropertiesStore store;

    [ObservableProperty]
    private bool suggestDeviceSubfolders;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEdit), nameof(CanSave))]
    private bool isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(CanEdit), nameof(CanSave), nameof(CanCancel))]
    private bool isSaving;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEdit), nameof(CanSave))]
    private bool isLoaded;

    [ObservableProperty]
    private string message;

    /// <summary>
    /// Changing the text re-evaluates whether AddDeviceCommand can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddDeviceCommand))]
    private string newDeviceName;

    public LibraryPropertiesViewModel(string libraryPath)
    {
        store = new LibraryPropertiesStore(libraryPath);
        Devices = new ObservableCollection<DeviceEntryViewModel>();
        LibraryPath = libraryPath;
        // The backing fields are set directly, so the strings start non-null without raising
        // change notifications.
        message = "";
        newDeviceName = "";
    }

    public ObservableCollection<DeviceEntryViewModel> Devices { get; }

    public string LibraryPath { get; }

    public bool CanEdit =>
        IsLoaded && !IsLoading && !IsSaving;

    public bool CanSave => CanEdit;

    public bool CanCancel => !IsSaving;

    public async Task LoadAsync(CancellationToken token = default)
    {
        IsLoading = true;
        // Clearing IsLoaded first keeps editing disabled for the whole load and after a failed
        // one.
        IsLoaded = false;
        Message = "Bibliotheekeigenschappen laden…";

        try
        {
            // A cancellation requested through the token ends the load quietly with IsLoaded still
            // false. Exception types other than those listed propagate after IsLoading is reset.
            var properties = await store.LoadAsync(token);
            SuggestDeviceSubfolders = properties.SuggestDeviceSubfolders;
            // The list is replaced only after the store has returned, so a failed reload keeps the
            // previous entries.
            Devices.Clear();

            foreach (var device in properties.Devices)
            {
                Devices.Add(new DeviceEntryViewModel(device));
            }

            IsLoaded = true;
            Message = "";
        }
        catch (OperationCanceledException)
            when (token.IsCancellationRequested)
        {
        }
        catch (Exception error) when (
            error is IOException or
            InvalidDataException or
            UnauthorizedAccessException or
            System.Security.SecurityException)
        {
            Message = "De bibliotheekeigenschappen konden niet worden " +
                      $"geladen. {error.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Only governs the command's enabled state; AddDevice checks CanEdit itself.
    /// </summary>
    private bool CanAddDevice() =>
        !string.IsNullOrWhiteSpace(NewDeviceName);

    [RelayCommand(CanExecute = nameof(CanAddDevice))]
    private void AddDevice()
    {
        if (!CanEdit)
        {
            return;
        }

        try
        {
            // The existing names and the new one are normalized together, and the last element of
            // the result becomes the added entry. An ArgumentException leaves both the list and
            // the typed name unchanged and shows its message.
            var names = LibraryPropertiesStore.NormalizeDevices(
                Devices.Select(device => device.Name).Append(NewDeviceName));
            Devices.Add(new DeviceEntryViewModel(names[^1]));
            NewDeviceName = "";
            Message = "";
        }
        catch (ArgumentException error)
        {
            Message = error.Message;
        }
    }

    [RelayCommand]
    private void RemoveDevice(DeviceEntryViewModel? device)
    {
        if (CanEdit && device != null)
        {
            Devices.Remove(device);
        }
    }

    public async Task<bool> SaveAsync()
    {
        if (!CanSave)
        {
            return false;
        }

        // IsSaving also disables CanCancel until the write finishes.
        IsSaving = true;
        Message = "Instellingen opslaan…";

        try
        {
            // Device names are saved in their current list order.
            await store.SaveAsync(new LibraryProperties
            {
                SuggestDeviceSubfolders = SuggestDeviceSubfolders,
                Devices = Devices.Select(
                    device => device.Name).ToArray()
            });
            Message = "";
            return true;
        }
        catch (Exception error) when (
            error is IOException or
            InvalidDataException or
            UnauthorizedAccessException or
            ArgumentException or
            System.Security.SecurityException)
        {
            Message = $"Instellingen niet opgeslagen. {error.Message}";
            // false tells the caller that the settings were not written; Message holds the reason.
            return false;
        }
        finally
        {
            IsSaving = false;
        }
    }
}

public sealed partial class DeviceEntryViewModel : ViewModelBase
{
    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private bool isEditing;

    public DeviceEntryViewModel(string name)
    {
        this.name = name;
    }

    [RelayCommand]
    private void ToggleEditing()
    {
        // Flips the entry's editing flag each time the command runs.
        IsEditing = !IsEditing;
    }
}
