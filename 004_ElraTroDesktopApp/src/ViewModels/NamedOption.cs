/*
 * Pairs an optional Guid with a name, whose text form is just the name.
 */
namespace ElraTro.Desktop.App.ViewModels;

public sealed record NamedOption(Guid? Id, string Name)
{
    public override string ToString() => Name;
}
