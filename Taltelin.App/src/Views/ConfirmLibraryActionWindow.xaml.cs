/*
 * Asks the user to confirm removing a library from the overview or clearing its thumbnail cache.
 * The removeLibrary flag chooses every caption. Confirming sets DialogResult to true, and the
 * caller opens the dialog with ShowDialog and reads that result.
 */
using System.Windows;
using Taltelin.App.ViewModels;

namespace Taltelin.App.Views;

public partial class ConfirmLibraryActionWindow : Window
{
    public ConfirmLibraryActionWindow(LibraryEntryViewModel library, bool removeLibrary)
    {
        InitializeComponent();
        // An anonymous object serves as DataContext, so the XAML bindings must use exactly these
        // property names. Name and FolderPath are read once here and are not updated afterwards.
        DataContext = new
        {
            library.Name,
            library.FolderPath,
            Title = removeLibrary ? "Bibliotheek uit overzicht verwijderen" : "Miniaturencache wissen",
            Prompt = removeLibrary ? "Bibliotheek uit overzicht verwijderen?" : "Miniaturencache wissen?",
            Action = removeLibrary ? "Uit overzicht verwijderen" : "Miniaturencache wissen",
            Consequence = removeLibrary
                ? "Alleen de registratie, de lokale bibliotheekindex en miniaturen worden verwijderd. De originele foto's, albummappen en eventuele .taltelin.json-bestanden blijven behouden."
                : "Alleen de lokale miniaturen van deze bibliotheek worden verwijderd. Je foto's, bewerkingen en bibliotheekindex blijven behouden.",
            Reversibility = removeLibrary
                ? "Je kunt deze bibliotheek later opnieuw kiezen. Taltelin bouwt de lokale index en miniaturen dan opnieuw op."
                : "Miniaturen worden opnieuw gemaakt wanneer ze nodig zijn. Offline blijven ze leeg totdat de bronlocatie weer bereikbaar is."
        };
    }

    private void Confirm_OnClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
