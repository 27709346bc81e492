using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Projektanker.Icons.Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LibVLCSharp.Shared;

namespace NorviLia.Views;

public partial class SectionView : UserControl
{
    /// <summary>
    /// Channel info is shown only while live video is full screen.
    /// </summary>
    private void OnLivePointerMoved(object? s, PointerEventArgs e) { if (_liveFull) ShowChannelInfo(); }

    private void OnAttached(object? s, VisualTreeAttachmentEventArgs e) => RefreshAll();

    /// <summary>
    /// Stops live playback whenever the view leaves the visual tree, so video does not keep running
    /// after the screen is removed.
    /// </summary>
    private void OnDetached(object? s, VisualTreeAttachmentEventArgs e) => StopLive();
}
