/*
 * Pairs a column number with a name.
 */
namespace ElraTro.Desktop.App.ViewModels;

public sealed record ItemColumnEntry(int Column, string Name);
