namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One line of the statement's loading check; Health is "ok", "warn", "bad" or empty.</summary>
public record TLoadingInspectItem(string? Health);
