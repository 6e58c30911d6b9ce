using Avalonia.Input;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// A screen that takes keys before the shell does: the main window and the quick master
/// window hand each key down here first, and a true return marks it handled.
/// </summary>
public interface IKeyboardScreen
{
    /// <summary>
    /// <paramref name="inTextInput" /> is true while a text box has focus, so typed keys can be left alone.
    /// </summary>
    bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput);
}
