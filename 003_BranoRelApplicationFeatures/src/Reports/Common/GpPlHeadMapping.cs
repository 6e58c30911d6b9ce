using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// The company mapping that drives the GP &amp; P&amp;L report: for each head of
/// <see cref="GpPlCatalog"/>, the account ledgers it pools, the account groups it covers and
/// the head's default note.
/// </summary>
public sealed record GpPlHeadMapping(
    Dictionary<string, HashSet<Guid>> Ledgers,
    Dictionary<string, List<Guid>> RootGroups,
    Dictionary<string, string> DefaultNotes);
