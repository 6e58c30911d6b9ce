/*
 * Keeps one shared serializer setup and thin extensions that read, post and put JSON with it.
 * Requests and responses therefore agree on casing, enums and dictionary shapes.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BranoRel.Shared.Json;

namespace ElraTro.Desktop.Client;

/// <summary>Single source of JSON rules for every Desktop API call.</summary>
public static class ErpJson
{
    /// <summary>
    /// Reads accept any property casing and writes emit camelCase. Enums travel as their names, not
    /// numbers. The two dictionary converters come from the shared library.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter(),
            new FlexibleDictionaryStringConverter(),
            new FlexibleDictionaryListConverter()
        }
    };

    /// <summary>
    /// Deserialize the JSON body of an API response.
    /// </summary>
    public static Task<T?> ReadErpJsonAsync<T>(
        this HttpContent content,
        CancellationToken cancellationToken = default) =>
        content.ReadFromJsonAsync<T>(Options, cancellationToken);

    /// <summary>
    /// Uses the same Options as ReadErpJsonAsync, so a body that is posted round-trips through the
    /// reader unchanged.
    /// </summary>
    public static Task<HttpResponseMessage> PostAsErpJsonAsync<T>(
        this HttpClient client,
        string requestUri,
        T value,
        CancellationToken cancellationToken = default) =>
        client.PostAsJsonAsync(requestUri, value, Options, cancellationToken);

    public static Task<HttpResponseMessage> PutAsErpJsonAsync<T>(
        this HttpClient client,
        string requestUri,
        T value,
        CancellationToken cancellationToken = default) =>
        client.PutAsJsonAsync(requestUri, value, Options, cancellationToken);
}
