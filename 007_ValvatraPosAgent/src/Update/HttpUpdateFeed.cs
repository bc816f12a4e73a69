namespace Valvatra.Pos.Agent.Update;

/// <summary>The update feed over HTTP: <c>GET {feedUrl}/manifest.json</c> and <c>GET {feedUrl}/{package}</c>.</summary>
public sealed class HttpUpdateFeed(HttpClient http) : IUpdateFeed
{
    public const string ManifestFileName = "manifest.json";

    public async Task<string> ReadManifestAsync(string feedUrl, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(Under(feedUrl, ManifestFileName), cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    public async Task DownloadPackageAsync(string feedUrl, string package, string destinationFile, CancellationToken cancellationToken)
    {
        // The body streams to disk after the headers instead of being buffered. Escaping keeps the
        // package name a single segment: "a b/c.zip" becomes "a%20b%2Fc.zip".
        using var response = await http.GetAsync(Under(feedUrl, Uri.EscapeDataString(package)), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(destinationFile);
        await response.Content.CopyToAsync(file, cancellationToken);
    }

    private static Uri Under(string feedUrl, string name) =>
        new(new Uri(feedUrl.EndsWith('/') ? feedUrl : feedUrl + "/"), name);
}
