/*
 * Thin client for the licence server's JSON endpoints, built on one HttpClient whose base address
 * and timeout are fixed at construction. Each call serializes its request with LicenseJson, POSTs
 * it to a relative api path and reads the body as text. The parsed reply is kept only when it
 * carries the fields that mark a real answer. Timeouts, unreachable hosts and unrecognised bodies
 * become a reply object whose error text explains the failure, so callers check Error or
 * NetworkError instead of catching exceptions. Dispose releases the HttpClient.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElraTro.Licensing
{
    public sealed class LicenseApiClient : IDisposable
    {
        private readonly HttpClient _http;

        public LicenseApiClient(string serverUrl, TimeSpan? timeout = null)
        {
            // Trailing slashes are trimmed and exactly one is added back, so relative paths extend
            // the base instead of replacing its last segment. A base ending in /lic resolves
            // api/activate to /lic/api/activate; without the slash, Uri resolution would drop lic.
            // The default timeout is 30 seconds.
            _http = new HttpClient { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = timeout ?? TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Activation and trial send an ActivationRequest, and refresh and deactivate send a
        /// RefreshRequest. All four share PostAsync and its error mapping.
        /// </summary>
        public Task<LicenseResponse> ActivateAsync(ActivationRequest request, CancellationToken ct = default) =>
            PostAsync("api/activate", request, ct);

        public Task<LicenseResponse> StartTrialAsync(ActivationRequest request, CancellationToken ct = default) =>
            PostAsync("api/trial", request, ct);

        public Task<LicenseResponse> RefreshAsync(RefreshRequest request, CancellationToken ct = default) =>
            PostAsync("api/refresh", request, ct);

        public Task<LicenseResponse> DeactivateAsync(RefreshRequest request, CancellationToken ct = default) =>
            PostAsync("api/deactivate", request, ct);

        /// <summary>
        /// A check-in reply counts only if it has a non-empty Status. Anything else, including a
        /// non-JSON error page, becomes a NetworkError that quotes the HTTP status code.
        /// TaskCanceledException is raised both by the HttpClient timeout and by cancelling ct, and
        /// both get the did-not-answer-in-time text.
        /// </summary>
        public async Task<CheckInResponse> CheckInAsync(CheckInRequest request, CancellationToken ct = default)
        {
            try
            {
                using var content = new StringContent(LicenseJson.Serialize(request, indented: false), Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync("api/checkin", content, ct).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                try { var parsed = LicenseJson.Deserialize<CheckInResponse>(text); if (parsed != null && !string.IsNullOrEmpty(parsed.Status)) return parsed; } catch { }
                return new CheckInResponse { NetworkError = string.Format("The license server gave an unexpected answer ({0}).", (int)response.StatusCode) };
            }
            catch (TaskCanceledException) { return new CheckInResponse { NetworkError = "The license server did not answer in time." }; }
            catch (HttpRequestException ex) { return new CheckInResponse { NetworkError = "Could not reach the license server (" + _http.BaseAddress?.Host + "): " + ex.GetBaseException().Message + LicenseEndpoints.UnreachableHint(_http.BaseAddress?.ToString()) }; }
        }

        public async Task<SupportResponse> SupportAsync(SupportRequest request, CancellationToken ct = default)
        {
            try
            {
                using var content = new StringContent(LicenseJson.Serialize(request, indented: false), Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync("api/support", content, ct).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A support reply is accepted when Ok is true or Error is set. Otherwise a 404
                // gets its own message and any other code is quoted.
                try { var parsed = LicenseJson.Deserialize<SupportResponse>(text); if (parsed != null && (parsed.Ok || parsed.Error != null)) return parsed; } catch { }
                return new SupportResponse { Error = response.StatusCode == System.Net.HttpStatusCode.NotFound
                    ? "The support desk is not available on the licence server yet."
                    : string.Format("The licence server gave an unexpected answer ({0}).", (int)response.StatusCode) };
            }
            catch (TaskCanceledException) { return new SupportResponse { Error = "The licence server did not answer in time. Check the internet connection." }; }
            catch (HttpRequestException ex) { return new SupportResponse { Error = "Could not reach the licence server (" + _http.BaseAddress?.Host + "): " + ex.GetBaseException().Message }; }
        }

        /// <summary>
        /// The parsed body wins whenever it holds a License or an Error, even on a failed HTTP
        /// status, so error text written by the server reaches the caller. The status code is used
        /// only when the body is not such a reply, and a success code is then reported as an
        /// unexpected reply.
        /// </summary>
        private async Task<LicenseResponse> PostAsync(string path, object body, CancellationToken ct)
        {
            try
            {
                using var content = new StringContent(LicenseJson.Serialize(body, indented: false), Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync(path, content, ct).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                try
                {
                    var parsed = LicenseJson.Deserialize<LicenseResponse>(text);
                    if (parsed != null && (parsed.License != null || parsed.Error != null)) return parsed;
                }
                catch { /* not JSON – fall through */ }
                return new LicenseResponse { Error = response.IsSuccessStatusCode
                    ? "The license server sent an unexpected reply."
                    : string.Format("The license server refused the request ({0}).", (int)response.StatusCode) };
            }
            catch (TaskCanceledException)
            {
                return new LicenseResponse { Error = "The license server did not answer in time. Check the internet connection and try again." };
            }
            catch (HttpRequestException ex)
            {
                // GetBaseException gives the innermost cause, such as the socket or
                // name-resolution error, rather than the outer wrapper's message.
                return new LicenseResponse { Error = "Could not reach the license server (" + _http.BaseAddress?.Host + "): " + ex.GetBaseException().Message
                    + ". Check the internet connection, or use offline activation."
                    + LicenseEndpoints.UnreachableHint(_http.BaseAddress?.ToString()) };
            }
        }

        public void Dispose() => _http.Dispose();
    }

}
