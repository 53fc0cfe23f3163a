/*
 * Fetches a whole response body with one GET that defeats caching, so release data is always read
 * fresh.
 */
using System.Net.Http;

namespace ElriTec.Launcher;

/// <summary>Single uncacheable GET for ledger-critical release data.</summary>
internal static class FreshDownloads
{
    internal static async Task<byte[]> Get(HttpClient http, string path, CancellationToken ct)
    {
        // A random check parameter, joined with & or ? as the path needs, makes every URL unique
        // so no cache can match it.
        using var request = new HttpRequestMessage(HttpMethod.Get, path + (path.Contains('?') ? "&" : "?") + "check=" + Guid.NewGuid().ToString("N"));
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }
}
