using Avalonia.Controls;

namespace ElraTro.Desktop.App.Modules;

/// <summary>Builds the screen for a module chosen in the shell (by its name).</summary>
public interface IModuleViewFactory
{
    Control Create(string module);
}
