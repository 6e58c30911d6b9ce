// Stand-in for the Windows print spooler (winspool raw jobs) behind IRawPrinter. Compiled into the
// desktop app (004) in place of the spooler transport: instead of sending a raw job to a printer
// queue it appends the job's bytes to the file named by the ELRATRO_PRINTER_OUTPUT setting
// (environment variable). With the setting unset, raw printing is reported as unsupported.

namespace ElraTro.Desktop.App.Infrastructure;

public sealed class WindowsRawPrinter : IRawPrinter
{
    private static string? OutputPath => Environment.GetEnvironmentVariable("ELRATRO_PRINTER_OUTPUT");

    public bool IsSupported => !string.IsNullOrWhiteSpace(OutputPath);

    public void Print(string printerName, byte[] bytes, string documentName)
    {
        var path = OutputPath ?? throw new InvalidOperationException("ELRATRO_PRINTER_OUTPUT is not set.");
        using var file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        file.Write(bytes, 0, bytes.Length);
    }
}
