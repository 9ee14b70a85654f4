/*
 * An HttpMessageHandler that answers from a table of routes keyed by absolute URL and records
 * every URL requested.
 */
using System.Net;
using System.Security.Cryptography;

namespace ZalvoRix.Core.Tests;

/// <summary>
/// Stands in for the patch server: each absolute URL maps to a function that answers it.
/// </summary>
internal sealed class FakeServer : HttpMessageHandler
{
    public Dictionary<string, Func<HttpResponseMessage>> Routes { get; } = new();
    public List<string> Requests { get; } = new();

    public HttpClient Client() => new(this);

    /// <summary>
    /// Replaces any earlier route for the URL. Each call builds a fresh response, so a retry reads
    /// the body again.
    /// </summary>
    public void Serve(string url, string body) => Routes[url] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // AbsoluteUri is the escaped form, so a route for a name with a space must use %20.
        var url = request.RequestUri!.AbsoluteUri;
        // Locked because parallel downloads send requests at the same time.
        lock (Requests) Requests.Add(url);
        return Task.FromResult(Routes.TryGetValue(url, out var answer) ? answer() : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    public static string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

    public static string TempFolder() => Directory.CreateTempSubdirectory("zalvorix-").FullName;
}
