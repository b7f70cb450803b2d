// Stand-in for GitHub's releases API, for one private repository, on 127.0.0.1.
// Usage: GitHubStub.exe <folder> <port> <beta key>
// Each subfolder of <folder> is a release: release.json holds its metadata (name, tag_name, body, published_at, draft),
// every other file in it is an asset. Ids, sizes and html_url are computed from the files at each request.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Elterix.Stubs;

public sealed class GitHubStub : IDisposable
{
    private readonly string folder, key;
    private readonly HttpListener listener = new();

    public GitHubStub(string releases, int port, string betaKey)
    {
        folder = Path.GetFullPath(releases);
        key = betaKey;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    public static void Main(string[] args)
    {
        using var stub = new GitHubStub(args[0], int.Parse(args[1]), args[2]);
        Console.WriteLine($"GitHub stand-in serving {args[0]} on http://127.0.0.1:{args[1]}/");
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Answer(context.Request, context.Response); }
            catch (Exception error) { Json(context.Response, 500, new { message = error.Message }); }
        }
    }

    private void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        var authorization = request.Headers["Authorization"];
        if (string.IsNullOrEmpty(authorization)) { Json(response, 404, new { message = "Not Found" }); return; }
        if (authorization != "Bearer " + key && authorization != "token " + key) { Json(response, 401, new { message = "Bad credentials" }); return; }
        var route = Regex.Match(request.Url.AbsolutePath, @"\A/repos/([^/]+)/([^/]+)(/releases(?:/assets/(\d+))?)?/?\z");
        if (!route.Success || request.HttpMethod != "GET") { Json(response, 404, new { message = "Not Found" }); return; }
        var repository = route.Groups[1].Value + "/" + route.Groups[2].Value;
        // Any owner/name gets this answer and is served the same release folder, unlike GitHub,
        // which answers 404 for a repository that does not exist; the body carries only id,
        // full_name and private.
        if (!route.Groups[3].Success) { Json(response, 200, new { id = Id(repository), full_name = repository, @private = true }); return; }
        var releases = Releases(repository);
        if (!route.Groups[4].Success)
        {
            var count = int.TryParse(request.QueryString["per_page"], out var perPage) ? Math.Min(perPage, 100) : 30;
            Json(response, 200, releases.Take(count).Select(release => release.Metadata));
            return;
        }
        var id = long.Parse(route.Groups[4].Value);
        var asset = releases.SelectMany(release => release.Files).FirstOrDefault(file => Id(file) == id);
        if (asset is null) { Json(response, 404, new { message = "Not Found" }); return; }
        // The file bytes are sent whatever the Accept header says, unlike GitHub, which returns
        // the asset's JSON description unless application/octet-stream is requested, and then
        // usually redirects to a download address.
        response.ContentType = "application/octet-stream";
        response.ContentLength64 = new FileInfo(asset).Length;
        using (var input = File.OpenRead(asset)) input.CopyTo(response.OutputStream);
        response.Close();
    }

    private List<(Dictionary<string, object?> Metadata, string[] Files)> Releases(string repository)
    {
        var releases = new List<(Dictionary<string, object?>, string[])>();
        foreach (var directory in Directory.Exists(folder) ? Directory.GetDirectories(folder) : [])
        {
            var metadata = Path.Combine(directory, "release.json");
            if (!File.Exists(metadata)) continue;
            var release = JsonSerializer.Deserialize<Dictionary<string, object?>>(File.ReadAllText(metadata))!;
            var files = Directory.GetFiles(directory).Where(file => file != metadata).OrderBy(file => file).ToArray();
            release["id"] = Id(directory);
            release["html_url"] = $"https://github.com/{repository}/releases/tag/{release["tag_name"]}";
            release["assets"] = files.Select(file => new { id = Id(file), name = Path.GetFileName(file), size = new FileInfo(file).Length }).ToArray();
            releases.Add((release, files));
        }
        return releases.OrderByDescending(release => release.Item1.TryGetValue("published_at", out var date) ? date?.ToString() : "").ToList();
    }

    private static long Id(string name)
    {
        using var hash = SHA256.Create();
        return BitConverter.ToInt64(hash.ComputeHash(Encoding.UTF8.GetBytes(name)), 0) & 0xFFFFFFFFFFFF;
    }

    private static void Json(HttpListenerResponse response, int status, object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }

    public void Dispose() => listener.Close();
}
