namespace BranoRel.Application.Features.Designer.Barcodes;

/// <summary>QR error-correction level.</summary>
public enum QrEcc { Low, Medium, Quartile, High }
