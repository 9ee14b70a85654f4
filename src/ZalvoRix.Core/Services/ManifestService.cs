/*
 * Downloads the manifest JSON as one string and turns it into a Manifest, mapping unreadable
 * content to InvalidDataException.
 */
using System.Text.Json;
using ZalvoRix.Core.Models;

namespace ZalvoRix.Core.Services;

/// <summary>
/// Fetches and reads the server's data.json.
/// </summary>
public sealed class ManifestService
{
    private readonly HttpClient _http;

    public ManifestService(HttpClient http) => _http = http;

    public async Task<Manifest> LoadAsync(string url, CancellationToken ct)
    {
        using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        var message = L10n.T("The data.json file is not a valid manifest.", "El archivo data.json no es un manifiesto valido.");
        try
        {
            // A body of JSON null deserializes to null and gets the same error as malformed JSON.
            return JsonSerializer.Deserialize<Manifest>(json) ?? throw new InvalidDataException(message);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(message, ex);
        }
    }
}
