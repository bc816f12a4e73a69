// STAND-IN for the agent's update feed: GET /updates/agent/manifest.json gives the version offered in
// seed.json ("update") with its package name and SHA-256, and GET /updates/agent/{package} serves that
// package, a zip built here holding the version file. The agent's feed client sends no credentials
// (IUpdateFeed takes only the feed URL), so neither route asks for a token.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Valvatra.Stubs.BackOffice;

public static class UpdateEndpoints
{
    public static void MapUpdate(this WebApplication app, BackOfficeState state)
    {
        var version = state.Seed.TryGetProperty("update", out var update) && update.TryGetProperty("version", out var v)
            ? v.GetString()!
            : "0.0.0";
        var package = $"valvatra-pos-agent-{version}.zip";
        var bytes = BuildPackage(version);

        app.MapGet("/updates/agent/manifest.json", () => Results.Json(new
        {
            version,
            package,
            sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
        }));

        app.MapGet("/updates/agent/{name}", (string name) =>
            name == package ? Results.File(bytes, "application/zip", package) : Results.NotFound());
    }

    private static byte[] BuildPackage(string version)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var writer = new StreamWriter(zip.CreateEntry("VERSION.txt").Open(), Encoding.UTF8);
            writer.Write(version);
        }

        return stream.ToArray();
    }
}
