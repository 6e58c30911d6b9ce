/*
 * Connection settings that AddElraTroClient reads for base address and timeout.
 */
namespace ElraTro.Desktop.Client;

public class ElraTroClientOptions
{
    public string BaseUrl { get; set; } = "http://127.0.0.1:5178";
    public string ApiVersion { get; set; } = "1.0";
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
}
