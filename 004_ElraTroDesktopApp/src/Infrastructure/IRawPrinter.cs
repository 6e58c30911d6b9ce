namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>Sends ready-made printer bytes (ESC/POS, raw text) to a named printer queue.</summary>
public interface IRawPrinter
{
    /// <summary>False where no raw print transport exists; callers report that instead of printing.</summary>
    bool IsSupported { get; }

    /// <summary>Spools <paramref name="bytes"/> to <paramref name="printerName"/> as one job; throws on failure.</summary>
    void Print(string printerName, byte[] bytes, string documentName);
}
