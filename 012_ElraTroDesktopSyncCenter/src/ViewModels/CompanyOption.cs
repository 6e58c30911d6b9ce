/*
 * Pairs a company id with its name; lists display only the name.
 */
namespace ElraTro.Desktop.SyncCenter.ViewModels;

public sealed record CompanyOption(Guid Id, string Name)
{
    public override string ToString() => Name;
}
