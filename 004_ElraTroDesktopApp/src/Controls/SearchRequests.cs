namespace ElraTro.Desktop.App.Controls;

/// <summary>
/// What a search box's create command receives when the user asks for a new master while text is
/// typed: the typed text (to prefill the form) and the target the new master is for.
/// </summary>
public sealed record SearchCreateRequest(string? Text, object? Target);

/// <summary>What a search box's alter command receives: the focused item to alter.</summary>
public sealed record SearchAlterRequest(object? Item);
