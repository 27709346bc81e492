/*
 * Handles the section view being attached to and detached from the visual tree by calling
 * RefreshAll and StopLive.
 */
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
    /// Calls RefreshAll on each attachment, including when the view is re-attached.
    /// </summary>
    private void OnAttached(object? s, VisualTreeAttachmentEventArgs e) => RefreshAll();

    /// <summary>
    /// Calls StopLive when the view leaves the tree.
    /// </summary>
    private void OnDetached(object? s, VisualTreeAttachmentEventArgs e) => StopLive();
}
