using System.Runtime.InteropServices;
using System.Text;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// Lists the printer queues installed on this Windows machine via the
/// spooler API, and reports the system default printer.
/// </summary>
public static class InstalledPrinters
{
    /// <summary>
    /// Field order and types must match the native layout exactly, or every entry after the first
    /// is read at the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_4
    {
        public string pPrinterName;
        public string pServerName;
        public uint Attributes;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(uint flags, string? name, uint level, nint buffer, uint size,
        out uint needed, out uint returned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinter(StringBuilder? buffer, ref int size);

    // PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS: local queues plus connected network printers.
    private const uint Local = 0x00000002;
    private const uint Connections = 0x00000004;

    /// <summary>Off Windows, the raw-printer stand-in (stubs/RawPrinter) when its output file is set.</summary>
    private static string? StandInPrinter =>
        Environment.GetEnvironmentVariable("ELRATRO_PRINTER_OUTPUT") is { Length: > 0 } path ? path : null;

    /// <summary>Installed printer queue names (deduped, sorted; off Windows only the stand-in printer).</summary>
    public static IReadOnlyList<string> List()
    {
        if (!OperatingSystem.IsWindows()) return StandInPrinter is { } standIn ? new[] { standIn } : Array.Empty<string>();
        try
        {
            // First call with a zero-size buffer only asks the spooler how many bytes the entries
            // need; its false return is expected and ignored.
            EnumPrinters(Local | Connections, null, 4, 0, 0, out var needed, out _);
            if (needed == 0) return Array.Empty<string>();

            // The buffer holds the fixed structs followed by the strings they point to, so it must
            // stay allocated until every name is marshalled.
            var buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!EnumPrinters(Local | Connections, null, 4, buffer, needed, out _, out var returned))
                    return Array.Empty<string>();

                // Entries sit back to back at struct-size strides, e.g. the third one at buffer +
                // 2 * size.
                var size = Marshal.SizeOf<PRINTER_INFO_4>();
                var names = new List<string>();
                for (var i = 0; i < returned; i++)
                    names.Add(Marshal.PtrToStructure<PRINTER_INFO_4>(buffer + i * size).pPrinterName);
                // A queue can be listed both as local and as a connection; names differing only in
                // case collapse to one.
                return names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(n => n).ToList();
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>The machine's current default printer (null if none; off Windows the stand-in printer).</summary>
    public static string? Default()
    {
        if (!OperatingSystem.IsWindows()) return StandInPrinter;
        try
        {
            var size = 0;
            // Sizing call: size comes back as the character count including the terminator, and
            // zero means no default printer is set.
            GetDefaultPrinter(null, ref size);
            if (size <= 0) return null;
            var sb = new StringBuilder(size);
            return GetDefaultPrinter(sb, ref size) ? sb.ToString() : null;
        }
        catch { return null; }
    }
}
