// TEMP signature stub, replaced by the real implementation.
using Avalonia.Controls;
namespace NorviLia.Player;
public sealed class PlayerOverlay : Panel
{
    public PlayerOverlay(PlayerController c, string errorTitle, string? errorText) { }
    public string LoadingText { get; set; } = "";
}
