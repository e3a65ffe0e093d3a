using CommunityToolkit.Mvvm.ComponentModel;

namespace Taltelin.App.ViewModels;

/// <summary>Kleine basisklasse voor viewmodels.</summary>
public abstract class ViewModelBase : ObservableObject;
