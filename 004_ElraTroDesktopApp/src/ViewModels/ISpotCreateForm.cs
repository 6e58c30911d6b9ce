namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// A master form that can be opened on the spot (QuickMasterWindow) to create or alter one
/// record and hand it back.
/// </summary>
public interface ISpotCreateForm
{
    /// <summary>Why the form cannot be offered; null when it can.</summary>
    string? SpotRefusal { get; }

    /// <summary>Raised with the saved record.</summary>
    event Action<object>? SpotCreated;

    /// <summary>Raised when the user leaves the form without saving.</summary>
    event Action? SpotCancelled;
}
