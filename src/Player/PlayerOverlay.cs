using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorviLia.Player;

// Loading spinner until the first picture, error text if playback fails. It
// only displays state, so it never takes pointer input from the controls
// around and under it.
public sealed class PlayerOverlay : Panel
{
    readonly PlayerController _controller;
    readonly TextBlock _loadingText = new() { Foreground = Brushes.White, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center };
    readonly StackPanel _loading, _error;

    public string LoadingText { get => _loadingText.Text ?? ""; set => _loadingText.Text = value; }

    public PlayerOverlay(PlayerController controller, string errorTitle, string? errorText)
    {
        _controller = controller;
        IsHitTestVisible = false;
        _loading = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { new ProgressBar { Classes = { "spinner" } }, _loadingText },
        };
        _error = new StackPanel
        {
            Spacing = 6,
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = errorTitle, Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Center },
            },
        };
        // The live player passes no detail text; only the title is shown then.
        if (errorText != null)
            _error.Children.Add(new TextBlock { Text = errorText, Foreground = Brushes.White, Opacity = 0.7, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        Children.Add(_loading);
        Children.Add(_error);
        _controller.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(PlayerController.IsLoading) or nameof(PlayerController.HasFailed))
                Update();
        };
        Update();
    }

    void Update()
    {
        _loading.IsVisible = _controller.IsLoading && !_controller.HasFailed;
        _error.IsVisible = _controller.HasFailed;
    }
}
