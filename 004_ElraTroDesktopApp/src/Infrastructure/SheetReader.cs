using System.Collections.Generic;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// Reads the rows of a spreadsheet through the platform's shared sheet reader.
/// </summary>
public static class SheetReader
{
    /// <summary>
    /// Passes straight through, so every screen reads sheets with the same rows and cells.
    /// </summary>
    public static List<string[]> Read(string path) => ElraTro.Desktop.Core.Masters.SheetIo.Read(path);
}
