/*
 * Keeps the light or dark palette, the window title bars and two bindable flags in line with a
 * stored preference and the Windows settings in the user registry. Initialize must run once after
 * the application resources load. It moves the palette out of Themes/Theme.xaml to the front of
 * the application's merged dictionaries, subscribes to Windows preference changes and hooks each
 * window's Loaded event. Apply swaps that one slot for the wanted palette file, sets the flags,
 * and refreshes title bars and rendering of every open window. Windows changes re-run Apply with
 * the stored preference on the dispatcher thread.
 */
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Taltelin.Core.Models;
using Microsoft.Win32;

namespace Taltelin.App.Services;

/// <summary>Vertaalt een gebruikerskeuze naar de actieve Fluent-paletresources.</summary>
public sealed class ApplicationTheme : DependencyObject, IDisposable
{
   /// <summary>
   /// Defaults to true until Apply runs, and only this class sets it, through SetValue.
   /// </summary>
   public static readonly DependencyProperty IsDarkProperty = DependencyProperty.Register(
      nameof(IsDark),
      typeof(bool),
      typeof(ApplicationTheme),
      new(true));

   /// <summary>
   /// Follows the Windows shell setting even when the preference is Light or Dark, so bindings can
   /// tell the two apart.
   /// </summary>
   public static readonly DependencyProperty SystemIsDarkProperty = DependencyProperty.Register(
      nameof(SystemIsDark),
      typeof(bool),
      typeof(ApplicationTheme),
      new(true));

   private const int UseImmersiveDarkMode = 20;
   /// <summary>
   /// Last value passed to Apply, reused when Windows settings change.
   /// </summary>
   private AppTheme preference;
   /// <summary>
   /// The palette currently merged into the application resources, replaced in place on each
   /// switch.
   /// </summary>
   private ResourceDictionary? palette;
   private ResourceDictionary? resources;
   private bool initialized;

   /// <summary>Of het actieve kleurenpalet donker is.</summary>
   public bool IsDark { get => (bool)GetValue(IsDarkProperty); }

   /// <summary>Niet-overschreven voorkeur van Windows, ook bij expliciete light/dark-modus.</summary>
   public bool SystemIsDark { get => (bool)GetValue(SystemIsDarkProperty); }

   /// <summary>Eenmaal abonneren en de meegekomen bootstrap-palet op de voorkeur instellen.</summary>
   public void Initialize(AppTheme theme)
   {
      if (!initialized)
      {
         initialized = true;
         // First throws if no merged dictionary comes from Themes/Theme.xaml, and that
         // dictionary's first merged dictionary must be the bootstrap palette.
         var themeDictionary = Application.Current.Resources.MergedDictionaries.First(dictionary =>
            dictionary.Source?.OriginalString.EndsWith("Themes/Theme.xaml", StringComparison.OrdinalIgnoreCase) ==
            true);
         palette = themeDictionary.MergedDictionaries[0];
         resources = Application.Current.Resources;
         // After the move the palette sits directly in the application resources, so Apply can
         // swap it by index without touching Theme.xaml.
         themeDictionary.MergedDictionaries.Remove(palette);
         resources.MergedDictionaries.Insert(0, palette);
         SystemEvents.UserPreferenceChanged += SystemPreferenceChanged;
         // A class handler runs for every Window, including ones created later, so each gets the
         // themed title bar once it has a handle.
         EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(WindowLoaded));
      }

      // Runs on every call, so a repeated Initialize still switches the theme.
      Apply(theme);
   }

   public void Apply(AppTheme theme)
   {
      // Undefined enum values fall back to System.
      preference = Enum.IsDefined(theme) ? theme : AppTheme.System;
      bool appsUseDark = ReadWindowsDark("AppsUseLightTheme"), systemUsesDark = ReadWindowsDark("SystemUsesLightTheme");
      SetValue(SystemIsDarkProperty, systemUsesDark);
      // Example: System with AppsUseLightTheme set to 0 gives dark, while Light gives light
      // whatever the registry holds.
      bool dark = preference == AppTheme.Dark || (preference == AppTheme.System && appsUseDark);
      SetValue(IsDarkProperty, dark);
      string file = "Colors." + (dark ? "Dark" : "Light") + ".xaml";

      // Before Initialize resources is null, so only the flags and title bars change. The palette
      // is reloaded only when its source doesn't already end in the wanted file name.
      if (resources is not null && palette?.Source?.OriginalString.EndsWith(file, StringComparison.OrdinalIgnoreCase) != true)
      {
         var newPalette = new ResourceDictionary
         {
            Source = new Uri("/Taltelin.App;component/Themes/" + file, UriKind.Relative),
         };
         // Replacing at the same index keeps the palette's place in the merge order, so the other
         // dictionaries keep their precedence.
         int palettePosition = resources.MergedDictionaries.IndexOf(palette!);
         resources.MergedDictionaries[palettePosition] = newPalette;
         palette = newPalette;
      }

      foreach (Window window in Application.Current.Windows)
      {
         UpdateTitleBar(window);
         InvalidateVisuals(window);
      }
   }

   private void SystemPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
   {
      // SystemEvents may raise this off the UI thread. BeginInvoke moves Apply to the dispatcher
      // that owns the properties, and it is skipped once shutdown has begun.
      if (!Dispatcher.HasShutdownStarted)
         Dispatcher.BeginInvoke(() => Apply(preference));
   }

   private static bool ReadWindowsDark(string name)
   {
      // Waarde 0 plaatst de Windows-shell in donkere modus; het ontbreken van de sleutel betekent licht.
      try
      {
         using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
         // Only an int value of 0 counts as dark. A missing key, a missing value or another type
         // gives false.
         return key?.GetValue(name) is int value && value == 0;
      }
      catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
      {
         Trace.TraceWarning("Windows-thema kon niet worden gelezen: " + e.Message);
         // Registry failures are traced and treated as light, so Apply doesn't fail on them.
         return false;
      }
   }

   private void WindowLoaded(object sender, RoutedEventArgs e)
   {
      // Keeps only the window's own Loaded event, not one raised by an element inside it.
      if (e.OriginalSource == sender && sender is Window window)
         UpdateTitleBar(window);
   }

   private void UpdateTitleBar(Window window)
   {
      IntPtr handle = new WindowInteropHelper(window).Handle;
      // A window not yet shown has no handle, and WindowLoaded covers it later.
      if (handle == IntPtr.Zero) return;
      // The attribute takes a 4-byte int: 1 for dark and 0 for light, from the current IsDark.
      int enabled = IsDark ? 1 : 0;
      DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref enabled, sizeof(int));
   }

   [System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
   private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

   private static void InvalidateVisuals(DependencyObject parent)
   {
      // Walks the visual tree depth-first so every element redraws with the new palette.
      if (parent is UIElement element) element.InvalidateVisual();
      int childCount = VisualTreeHelper.GetChildrenCount(parent);
      for (int i = 0; i < childCount; i++)
         InvalidateVisuals(VisualTreeHelper.GetChild(parent, i));
   }

   /// <summary>Verwijdert het Windows-abonnement.</summary>
   public void Dispose()
   {
      // Does nothing when Initialize never ran. The Loaded class handler stays registered.
      if (initialized) SystemEvents.UserPreferenceChanged -= SystemPreferenceChanged;
   }
}
