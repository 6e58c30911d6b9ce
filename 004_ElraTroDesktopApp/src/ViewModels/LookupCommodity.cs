namespace ElraTro.Desktop.App.ViewModels;

/// <summary>The commodity picked in the POS lookup; the screen keeps it and reads nothing from it.</summary>
public sealed class LookupCommodity
{
}
