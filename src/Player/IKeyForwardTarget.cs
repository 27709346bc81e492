/*
 * Contract for any target that accepts Avalonia key events handed to it.
 */
using Avalonia.Input;

namespace NorviLia.Player;

public interface IKeyForwardTarget
{
    void ForwardKey(KeyEventArgs e);
}
