namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// The answer of a reporting query; <see cref="Value"/> is null when the query produced nothing.
/// </summary>
public sealed record ReportingResult<T>(T? Value);
