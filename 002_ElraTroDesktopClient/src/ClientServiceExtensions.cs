/*
 * Registers the desktop API client with dependency injection. One options instance and one
 * in-memory token store are shared as singletons. A bare named client serves only token refresh,
 * and the typed IElraTroClient sends each request through AuthTokenHandler and then the retry
 * policy. The handler gets the refresh client through a factory delegate, so refresh calls never
 * pass through itself.
 */
using ElraTro.Desktop.Client.Apis;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Extensions.Http;

namespace ElraTro.Desktop.Client;

public static class ClientServiceExtensions
{
    public static IServiceCollection AddElraTroClient(
        this IServiceCollection services,
        Action<ElraTroClientOptions>? configure = null)
    {
        var options = new ElraTroClientOptions();
        configure?.Invoke(options);

        services.AddSingleton(options);
        services.AddSingleton<ITokenStore, InMemoryTokenStore>();

        // Retries network errors, 5xx and 408 up to three times, because attempt n waits 200·2^n
        // ms: 400, 800, then 1600 ms.
        var retryPolicy = HttpPolicyExtensions
            .HandleTransientHttpError()
            .WaitAndRetryAsync(
                retryCount: 3,
                sleepDurationProvider: retryAttempt => TimeSpan.FromMilliseconds(200 * Math.Pow(2, retryAttempt)));

        // Bare client — no auth handler, so the refresh call can't recurse.
        services.AddHttpClient("ElraTroAuthRefresh", client =>
        {
            client.BaseAddress = new Uri(options.BaseUrl);
            client.Timeout = options.Timeout;
        });

        services.AddTransient<AuthTokenHandler>(sp =>
        {
            var tokenStore = sp.GetRequiredService<ITokenStore>();
            var factory = sp.GetRequiredService<IHttpClientFactory>();
            return new AuthTokenHandler(tokenStore, () => factory.CreateClient("ElraTroAuthRefresh"));
        });

        services
            .AddHttpClient<IElraTroClient, ElraTroClient>(client =>
            {
                client.BaseAddress = new Uri(options.BaseUrl);
                client.Timeout = options.Timeout;
            })
            .AddHttpMessageHandler<AuthTokenHandler>()
            .AddPolicyHandler(retryPolicy);

        return services;
    }
}
