/*
 * A report key with name and group; ToString shows Name.
 */
namespace ElraTro.Desktop.App.Views;

public sealed record ReportKeyOption(string Key, string Name, string Group)
{
    public override string ToString() => Name;
}
