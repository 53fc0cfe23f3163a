/*
 * Reads the embedded launcher configuration once, at construction, and builds one HTTPS client
 * from it. That client is then shared by JSON API calls and by the signed manifest download. Call
 * adds the bearer token when Token is set, and turns any failure response into an
 * InvalidOperationException that carries the server's detail text. GetManifest fetches the
 * manifest and its signature, then passes both, with the configured public key, to
 * Installer.ParseManifest.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ElriTec.Launcher;

public class Portal : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public HttpClient Http { get; }
    public string PublicKey { get; }
    public string GameHost { get; }
    public int GamePort { get; }
    public string? Token { get; set; }
    public Portal()
    {
        // Single throws unless exactly one embedded resource name ends with launcher-config.json.
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(Assembly.GetExecutingAssembly().GetManifestResourceNames().Single(x => x.EndsWith("launcher-config.json")))!;
        using var config = JsonDocument.Parse(resource);
        PublicKey = config.RootElement.GetProperty("manifestPublicKey").GetString()!;
        GameHost = config.RootElement.GetProperty("gameHost").GetString()!;
        GamePort = config.RootElement.GetProperty("gamePort").GetInt32();
        var apiBase = new Uri(config.RootElement.GetProperty("apiBase").GetString()!);
        // Rejects a non-https API base before any client is created.
        if (apiBase.Scheme != "https") throw new InvalidDataException("HTTPS required");
        // Redirects are not followed, so a 3xx response reaches Call as a non-success status.
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = apiBase, Timeout = TimeSpan.FromSeconds(25) };
        // Buffered responses larger than this limit fail instead of being read.
        Http.MaxResponseContentBufferSize = 16_000_000;
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("ElriTecLauncher/" + SelfUpdater.CurrentVersion);
    }
    public async Task<T> Call<T>(string path, object? body = null, bool post = false)
    {
        using var req = new HttpRequestMessage(post ? HttpMethod.Post : HttpMethod.Get, path);
        if (body is not null) req.Content = JsonContent.Create(body);
        // Token is read on every request, so setting or clearing it affects later calls.
        if (Token is not null) req.Headers.Authorization = new("Bearer", Token);
        using var res = await Http.SendAsync(req);
        if (!res.IsSuccessStatusCode)
        {
            var detail = "service_unavailable";
            // Unparsable bodies, a missing detail property or a null detail all keep the default
            // message.
            try { using var err = JsonDocument.Parse(await res.Content.ReadAsStringAsync()); detail = err.RootElement.GetProperty("detail").GetString() ?? detail; } catch { }
            throw new InvalidOperationException(detail);
        }
        // A JSON null body comes back as null despite the non-nullable return type.
        return (await res.Content.ReadFromJsonAsync<T>(Json))!;
    }
    public async Task<Manifest> GetManifest(CancellationToken ct = default)
    {
        var bytes = await FreshDownloads.Get(Http, "/downloads/public-v2/manifest.json", ct);
        // The size is checked only after the full download, and before the signature is fetched.
        if (bytes.Length > 8_000_000) throw new InvalidDataException("manifest_size");
        // Trim removes surrounding whitespace and newlines; invalid base64 makes Convert throw
        // FormatException.
        var sig = Encoding.ASCII.GetString(await FreshDownloads.Get(Http, "/downloads/public-v2/manifest.sig", ct));
        return Installer.ParseManifest(bytes, Convert.FromBase64String(sig.Trim()), PublicKey);
    }
    public void Dispose() => Http.Dispose();
}
