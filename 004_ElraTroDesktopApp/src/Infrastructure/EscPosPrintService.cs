namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>The app's <see cref="IEscPosPrintService"/>; receipts reach the printer through <see cref="IRawPrinter"/>.</summary>
public sealed class EscPosPrintService : IEscPosPrintService
{
}
