using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using BranoRel.Application.Features.Auth.Commands;
using BranoRel.Application.Features.Auth.Dtos;

namespace ElraTro.Desktop.Client;

/// <summary>
/// Attaches the bearer token, refreshes it just before expiry or once after a 401, and raises
/// MastersChanged after successful writes to master-data paths.
/// </summary>
public class AuthTokenHandler : DelegatingHandler
{
    private const string DeviceInfo = "ElraTro Desktop";

    // One refresh at a time — callers that need it will queue behind the lock.
    private static readonly SemaphoreSlim RefreshLock = new(1, 1);

    private readonly ITokenStore _tokenStore;
    private readonly Func<HttpClient> _refreshClientFactory;

    public AuthTokenHandler(ITokenStore tokenStore, Func<HttpClient> refreshClientFactory)
    {
        _tokenStore = tokenStore;
        _refreshClientFactory = refreshClientFactory;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Proactive: token inside its last 30s → refresh BEFORE sending, so the request never 401s.
        // The 30s skew absorbs clock drift and request latency.
        if (_tokenStore.ExpiresAtUtc is { } exp &&
            exp <= DateTimeOffset.UtcNow.AddSeconds(30) &&
            !string.IsNullOrEmpty(_tokenStore.RefreshToken) &&
            !IsAuthCall(request))
        {
            // Passing the current token as the stale one lets a caller that queued behind another
            // refresh skip its own refresh call.
            await TryRefreshTokenAsync(_tokenStore.AccessToken, cancellationToken);
        }

        // Read after any refresh, and kept so the 401 path can tell whether the token changed
        // while this request was in flight.
        var sentToken = _tokenStore.AccessToken;
        if (!string.IsNullOrEmpty(sentToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sentToken);

        var response = await base.SendAsync(request, cancellationToken);
        // Runs on the first response even when it is a 401; the event only fires for success, so a
        // rejected call raises nothing.
        NotifyIfMastersChanged(request, response);

        // Reactive fallback: token rejected (expired/revoked) → refresh once and retry with the
        // NEW token.
        if (response.StatusCode == HttpStatusCode.Unauthorized && !IsAuthCall(request) &&
            !string.IsNullOrEmpty(_tokenStore.RefreshToken))
        {
            // Only one retry: the retried response is returned as is, even if it is another 401.
            if (await TryRefreshTokenAsync(sentToken, cancellationToken))
            {
                response.Dispose();
                // The original request can't be sent twice, so a buffered copy carries the same
                // method, headers and body with the new token.
                using var retry = await CloneAsync(request, cancellationToken);
                retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _tokenStore.AccessToken);
                var retryResponse = await base.SendAsync(retry, cancellationToken);
                NotifyIfMastersChanged(request, retryResponse);
                return retryResponse;
            }
        }

        return response;
    }

    /// <summary>Fires after a successful master/ledger/stock mutation so caches in the
    /// shared client can be dropped.</summary>
    public static event Action? MastersChanged;

    private static readonly string[] MasterPaths =
    {
        "/stock-items", "/stockitems", "/inventory", "/ledgers", "/account-groups", "/units",
        "/gst-rates", "/item-groups", "/stock-groups", "/stock-categories", "/master-import",
        "/tally", "/price-lists", "/cost-centres", "/master-packages"
    };

    private static void NotifyIfMastersChanged(HttpRequestMessage request, HttpResponseMessage response)
    {
        // GETs, failures and the case with no subscribers return early, so a path is matched only
        // for successful writes.
        if (request.Method == HttpMethod.Get || !response.IsSuccessStatusCode || MastersChanged == null)
            return;
        var path = request.RequestUri?.AbsolutePath ?? string.Empty;
        // A substring match, so any path containing an entry, such as one under "/ledgers/...",
        // counts.
        if (!MasterPaths.Any(p => path.Contains(p, StringComparison.OrdinalIgnoreCase)))
            return;
        try { MastersChanged?.Invoke(); } catch { /* subscriber errors must not break requests */ }
    }

    /// <summary>
    /// Refresh and login calls are excluded, so an auth call is never refreshed before sending or
    /// retried after a 401.
    /// </summary>
    private static bool IsAuthCall(HttpRequestMessage request) =>
        request.RequestUri?.ToString().Contains("/auth/", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Buffered copy of the request for retry (safe: Desktop request bodies are small).</summary>
    private static async Task<HttpRequestMessage> CloneAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri) { Version = request.Version };
        foreach (var h in request.Headers)
            clone.Headers.TryAddWithoutValidation(h.Key, h.Value);
        if (request.Content != null)
        {
            var bytes = await request.Content.ReadAsByteArrayAsync(ct);
            clone.Content = new ByteArrayContent(bytes);
            foreach (var h in request.Content.Headers)
                clone.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
        }
        return clone;
    }

    /// <summary>
    /// Returns true when there is a usable token afterwards. Skips the call when another
    /// caller already refreshed (different access token than the one that 401'd).
    /// </summary>
    private async Task<bool> TryRefreshTokenAsync(string? staleAccessToken, CancellationToken cancellationToken)
    {
        // The lock is static, so refreshes are serialized across every handler instance, not just
        // this one.
        await RefreshLock.WaitAsync(cancellationToken);
        try
        {
            // A non-empty token that differs from the stale one means another caller already
            // refreshed, so no second refresh call is made.
            if (!string.IsNullOrEmpty(_tokenStore.AccessToken) && _tokenStore.AccessToken != staleAccessToken)
                return true; // someone else refreshed while we waited

            var refreshToken = _tokenStore.RefreshToken;
            if (string.IsNullOrEmpty(refreshToken))
                return false;

            var command = new RefreshTokenCommand(refreshToken, DeviceInfo, null);
            // The refresh client has no auth handler, so a 401 from the refresh endpoint can't
            // trigger another refresh.
            var http = _refreshClientFactory();
            using var refreshResponse = await http.PostAsJsonAsync("api/v1/auth/refresh", command, cancellationToken);
            if (refreshResponse.IsSuccessStatusCode)
            {
                var result = await refreshResponse.Content.ReadErpJsonAsync<AuthResultDto>(cancellationToken);
                if (result != null && !string.IsNullOrEmpty(result.AccessToken))
                {
                    _tokenStore.ExpiresAtUtc = result.AccessTokenExpiresAtUtc;
                    _tokenStore.RefreshToken = result.RefreshToken;
                    // AccessToken last: TokenChanged listeners read the new
                    // RefreshToken/ExpiresAtUtc as soon as the token setter fires.
                    _tokenStore.AccessToken = result.AccessToken;
                    return true;
                }
            }

            // Definitive auth failure clears the session. Transient errors (network, 5xx) keep
            // the tokens so a later retry can still succeed.
            if (refreshResponse.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                _tokenStore.Clear();
            }
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported as a failed refresh.
            throw;
        }
        catch
        {
            // Network/parse failure: fall through to the original 401 (caller redirects to login).
            return false;
        }
        finally
        {
            RefreshLock.Release();
        }
    }
}
