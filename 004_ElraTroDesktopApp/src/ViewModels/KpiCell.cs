namespace ElraTro.Desktop.App.ViewModels;

/// <summary>A headline figure on the statement; Pill is its health ("ok", "warn", "bad" or empty).</summary>
public record KpiCell(string? Pill);
