/*
 * Plays the LandscapeMotion storyboard from the control's resources while the control is loaded,
 * but only while Windows client-area animation is on. It starts again or stops when that system
 * setting changes, and it stops when the control unloads.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Taltelin.App.Controls;

public partial class AnimatedLandscape : UserControl
{
    private Storyboard? motion;

    public AnimatedLandscape()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The static event outlives the control, so the handler is attached only while loaded and
        // detached on unload.
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
        UpdateAnimation();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
        motion?.Remove(this);
    }

    private void OnSystemParametersChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SystemParameters.ClientAreaAnimation) ||
            Dispatcher.HasShutdownStarted)
        {
            return;
        }
        // StaticPropertyChanged may arrive on another thread, so the update is marshalled to this
        // control's dispatcher and skipped if the control has unloaded meanwhile.
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (IsLoaded)
            {
                UpdateAnimation();
            }
        });
    }

    private void UpdateAnimation()
    {
        // Removing first means a change always stops the running motion, and turning animation
        // back on starts it from the beginning.
        motion?.Remove(this);
        if (!SystemParameters.ClientAreaAnimation)
        {
            return;
        }

        motion ??= (Storyboard)Resources["LandscapeMotion"];
        // Controllable, so that Remove(this) can stop it later.
        motion.Begin(this, isControllable: true);
    }
}
