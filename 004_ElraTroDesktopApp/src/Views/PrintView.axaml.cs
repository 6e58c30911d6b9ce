using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Core.Printing;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// One view-local print JOB: the title, the rendered one-page HTML FILE, its profile, the RAW SPOOL
/// seam (<c>filePath → result</c>), the picked page's inch layout, and the share request.
/// </summary>
public sealed record PrintJob(
    string Title,
    string HtmlFile,
    PrintProfile Profile,
    Func<string, Task<string>>? RawPrint = null,
    (double Width, double? Height, double BottomMargin)? Page = null,
    ShareRequest? Share = null);
