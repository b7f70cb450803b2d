/*
 * Lists and downloads playtest builds published as releases of the configured repository through
 * the GitHub REST API, sending the beta key as a Bearer token when one is given. Releases reads up
 * to 30 releases and fetches each one's release-manifest.json asset. It keeps only published,
 * non-draft releases whose manifest is on the configured channel and whose named archive asset has
 * the manifest's byte size, and returns them highest build number first. Download streams the
 * chosen archive to a file and reports whole percentages. Every request goes through Send, which
 * turns 401, 403 and 404 into an InvalidCredentialException.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Elterix.Launcher;

internal sealed record AvailableRelease(ReleaseManifest Manifest, long ReleaseId, long AssetId, string Title, string Body, string PublishedAt, string HtmlUrl);

// The private repository's releases, read through GitHub's REST API with the tester's beta key.
internal sealed class GitHubUpdates : IDisposable
{
    private const string ManifestAsset = "release-manifest.json";
    /// <summary>
    /// Web defaults with snake_case names match GitHub's JSON, so published_at and html_url bind to
    /// PublishedAt and HtmlUrl; manifests are read with JsonFiles.Options instead.
    /// </summary>
    private static readonly JsonSerializerOptions GitHubJson = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private sealed record Asset(long Id, string Name, long Size);
    private sealed record Release(long Id, string? Name, string? Body, bool Draft, string? PublishedAt, string? HtmlUrl, List<Asset> Assets);
    private readonly LauncherConfig config;
    private readonly HttpClient client;

    internal GitHubUpdates(LauncherConfig settings, string? credential)
    {
        config = settings;
        // The trailing slash matters: without it, a relative path such as repos/... would replace
        // the last segment of the base address instead of being appended to it.
        client = new HttpClient { BaseAddress = new Uri(settings.ApiAddress.TrimEnd('/') + "/") };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ElteRix-Launcher");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        if (!string.IsNullOrEmpty(credential)) client.DefaultRequestHeaders.Authorization = new("Bearer", credential);
    }

    private string Repository => "repos/" + config.Repository;

    /// <summary>
    /// Any successful answer for the repository itself shows that the key can see it, so the body
    /// is discarded.
    /// </summary>
    internal async Task ValidateCredential(CancellationToken ct) => (await Send(Repository, false, ct)).Dispose();

    internal async Task<List<AvailableRelease>> Releases(CancellationToken ct)
    {
        List<Release>? listed;
        using (var response = await Send(Repository + "/releases?per_page=30", false, ct))
            listed = await response.Content.ReadFromJsonAsync<List<Release>>(GitHubJson, ct);
        var found = new List<AvailableRelease>();
        foreach (var release in listed ?? [])
        {
            var manifestAsset = release.Assets.FirstOrDefault(asset => asset.Name == ManifestAsset);
            if (release.Draft || release.PublishedAt is null || manifestAsset is null) continue;
            ReleaseManifest? manifest;
            using (var response = await Send($"{Repository}/releases/assets/{manifestAsset.Id}", true, ct))
                manifest = await response.Content.ReadFromJsonAsync<ReleaseManifest>(JsonFiles.Options, ct);
            if (manifest is null) continue;
            manifest.Validate();
            var archive = release.Assets.FirstOrDefault(asset => asset.Name == manifest.AssetName);
            if (manifest.Channel != config.Channel || archive is null || archive.Size != manifest.ByteSize) continue;
            found.Add(new(manifest, release.Id, archive.Id, release.Name ?? manifest.Version, release.Body ?? "", release.PublishedAt, release.HtmlUrl ?? ""));
        }
        return found.OrderByDescending(release => release.Manifest.BuildNumber).ToList();
    }

    internal async Task Download(AvailableRelease release, string path, IProgress<int> progress, CancellationToken ct)
    {
        using var response = await Send($"{Repository}/releases/assets/{release.AssetId}", true, ct);
        using var input = await response.Content.ReadAsStreamAsync();
        using var output = File.Create(path);
        var buffer = new byte[81920];
        long written = 0;
        int read, reported = -1;
        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            await output.WriteAsync(buffer, 0, read, ct);
            written += read;
            // Percent is measured against the manifest's size; for example, 40,960 of 163,840
            // bytes gives 25. Min caps it at 100 if more bytes arrive than announced, and only
            // changed values are reported.
            var percent = (int)Math.Min(100, written * 100 / release.Manifest.ByteSize);
            if (percent != reported) progress.Report(reported = percent);
        }
    }

    private async Task<HttpResponseMessage> Send(string path, bool binary, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (binary) request.Headers.Accept.ParseAdd("application/octet-stream");
        // ResponseHeadersRead returns before the body is read, so Download can stream large
        // archives; callers own the returned response and must dispose it.
        var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            response.Dispose();
            throw new InvalidCredentialException("GitHub rejected the beta key. Enter a valid read-only token.");
        }
        return response.EnsureSuccessStatusCode();
    }

    public void Dispose() => client.Dispose();
}
