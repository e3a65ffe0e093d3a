/*
 * Picks frozen branding bitmaps from the assembly's Assets/Branding folder for WPF bindings and
 * caches each by file name for the lifetime of the converter instance. The single-value form
 * chooses the window icon from a dark flag, where anything but true gives light. The multi-value
 * form chooses a logo from a size and a theme.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Taltelin.App.Services;

public sealed class BrandingImageConverter : IValueConverter, IMultiValueConverter
{
   private readonly Dictionary<string, BitmapSource> images = new(StringComparer.Ordinal);

   public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
      Load("Taltelin_window_" + (value is true ? "dark" : "light") + ".ico");

   public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
   {
      // Expects at least two values. A size of 20 gives small, while 0 or a non-double falls back
      // to 32 and gives big. Only false selects light, as in Taltelin_logo_big_light.png.
      double logoSize = values[0] is double size && size > 0 ? size : 32;
      string variant = logoSize <= 24 ? "small" : "big";
      string theme = values[1] is false ? "light" : "dark";
      return Load($"Taltelin_logo_{variant}_{theme}.png");
   }

   private BitmapSource Load(string fileName)
   {
      if (!images.TryGetValue(fileName, out BitmapSource? source))
      {
         source = BitmapFrame.Create(
            new Uri("pack://application:,,,/Taltelin.App;component/Assets/Branding/" + fileName, UriKind.Absolute),
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
         // OnLoad decodes fully and Freeze makes the bitmap immutable, so one cached instance can
         // serve every binding.
         source.Freeze();
         images.Add(fileName, source);
      }

      return source;
   }

   public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
      Binding.DoNothing;

   public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
      targetTypes.Select(_ => (object)Binding.DoNothing).ToArray();
}
