/*
 * Holds one node of a report tree with display text and child nodes; a node without children
 * counts as a leaf.
 */
using System.Collections.Generic;

namespace ElraTro.Desktop.App.ViewModels;

public class ReportTreeNode
{
    public string Id          { get; init; } = string.Empty;
    public string Label       { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the other strings, this has no default and stays null unless set.
    /// </summary>
    public string ReportKey   { get; init; }
    public string Color       { get; init; } = "#1565C0";
    public string Shortcut    { get; init; } = string.Empty;
    public bool IsComingSoon  { get; init; }
    public bool IsLeaf        => Children.Count == 0;
    /// <summary>
    /// With one child this reads "1 report", with three "3 items"; leaves get an empty string.
    /// </summary>
    public string ItemCountText => IsLeaf ? "" : $"{Children.Count} {(Children.Count == 1 ? "report" : "items")}";

    public List<ReportTreeNode> Children { get; init; } = new();
}
