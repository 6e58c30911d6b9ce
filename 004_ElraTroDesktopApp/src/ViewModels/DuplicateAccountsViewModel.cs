/*
 * Immutable display records for groups of duplicate user accounts, with per-user status and
 * keep-or-merge labels derived from boolean flags.
 */
using System.Collections.Generic;

namespace ElraTro.Desktop.App.ViewModels;

public sealed record DuplicateUserRow(
    string Text,
    string LastLoginText,
    bool IsActive,
    bool ShowKeep,
    bool IsKept)
{
    public string StatusText => IsActive ? "Active" : "Inactive";
    /// <summary>
    /// This label depends only on IsKept, whatever ShowKeep is.
    /// </summary>
    public string KeepText => IsKept ? "Keep" : "Merge away";
}

public sealed record DuplicateUserGroupRow(
    string Label,
    string Note,
    bool CanAutoMerge,
    IReadOnlyList<DuplicateUserRow> Users);
