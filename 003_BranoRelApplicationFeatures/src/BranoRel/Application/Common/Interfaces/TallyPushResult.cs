namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Tally's reply to a push of XML onto the DESKTOP (POST http://localhost:9000).
/// Unlike the Prime HTTPS path, Tally here DOES report an imported-vs-rejected
/// count in its envelope — so the endpoint surfaces real numbers instead of
/// echoing the request.
/// </summary>
public record TallyPushResult(
    bool Success,
    int Created,
    int Altered,
    int Deleted,
    int Errors,
    int Exceptions,
    IReadOnlyList<string> LineErrors,
    string? RawResponse);
