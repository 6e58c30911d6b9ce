namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>POS thermal (ESC/POS) printing, registered apart from its <see cref="IRawPrinter"/> transport.</summary>
public interface IEscPosPrintService
{
}
