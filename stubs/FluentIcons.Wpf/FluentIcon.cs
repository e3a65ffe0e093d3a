// Stand-in for FluentIcons.Wpf.FluentIcon: the real glyph font is not to be had here, so the
// element draws the name of its icon as small text. The Icon enum is the served FluentIcons.Common one.
using System.Windows;
using System.Windows.Controls;
using FluentIcons.Common;

namespace FluentIcons.Wpf;

public class FluentIcon : TextBlock
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(Icon), typeof(FluentIcon),
        new FrameworkPropertyMetadata(default(Icon), (d, e) => ((FluentIcon)d).Text = e.NewValue.ToString()));

    public FluentIcon()
    {
        FontSize = 10;
        TextAlignment = TextAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        Text = Icon.ToString();
    }

    public Icon Icon
    {
        get => (Icon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}
