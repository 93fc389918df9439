/*
 * Shows the splash artwork with an indeterminate progress bar, then swaps the bar for a Continue
 * button ten seconds after opening. Clicking that button raises ContinueRequested, and what
 * follows is left to the subscriber. A near-invisible button over the lower left of the artwork
 * opens the upgrade page through PlatformLinks.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;

namespace MelbeFen.Free;

public sealed class SplashWindow : Window
{
    private readonly DispatcherTimer _timer;
    private readonly ProgressBar _loading;
    private readonly Button _continue;

    public SplashWindow()
    {
        _loading = new ProgressBar
        {
            Width = 210,
            Height = 6,
            IsIndeterminate = true
        };
        _continue = new Button
        {
            Content = "Continue to MelbeFenoratory Free  ×",
            IsVisible = false,
            Padding = new Thickness(18, 10),
            FontSize = 16,
            FontWeight = FontWeight.SemiBold
        };

        Title = "MelbeFenoratory Free";
        Width = 1200;
        Height = 675;
        MinWidth = 800;
        MinHeight = 450;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brush.Parse("#020813");

        var artwork = new Image
        {
            Name = "SplashArtwork",
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://MelbeFen.Free/Assets/FreeSplash-v4.png"))),
            Stretch = Stretch.Uniform
        };
        // A transparent background, text and border plus 0.01 opacity make this button practically
        // invisible, so the artwork beneath it shows. The button still covers a clickable 410 by
        // 92 area, 65 from the left and 92 from the bottom.
        var upgrade = new Button
        {
            Content = "Upgrade to Pro",
            Width = 410,
            Height = 92,
            Margin = new Thickness(65, 0, 0, 92),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Brushes.Transparent,
            Opacity = 0.01
        };
        upgrade.Click += (_, _) => PlatformLinks.OpenProPage();
        _continue.Click += (_, _) => ContinueRequested?.Invoke(this, EventArgs.Empty);

        var topRight = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 22, 22, 0)
        };
        topRight.Children.Add(_loading);
        topRight.Children.Add(_continue);

        // All three children share the grid's single cell and stack in order, so the corner panel
        // draws above the clickable area and both draw above the artwork.
        Content = new Grid
        {
            Children =
            {
                artwork,
                upgrade,
                topRight
            }
        };

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _timer.Tick += (_, _) => RevealContinue();
        // The countdown starts only once the window is open and stops when it closes, so no tick
        // reaches a closed window.
        Opened += (_, _) => _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    public event EventHandler? ContinueRequested;

    private void RevealContinue()
    {
        // Stopping first makes the reveal happen once, and focusing the button lets the keyboard
        // activate it at once.
        _timer.Stop();
        _loading.IsVisible = false;
        _continue.IsVisible = true;
        _continue.Focus();
    }
}
