namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One driver, for the Vehicles screen's driver picker.</summary>
public sealed record DriverOption(Guid? Id, string Name)
{
    /// <summary>The "nobody assigned" entry.</summary>
    public static readonly DriverOption None = new(null, "(none)");
    /// <summary>
    /// Pickers show ToString when no template is set; the record default would print every field.
    /// </summary>
    public override string ToString() => Name;
}
