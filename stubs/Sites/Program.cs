// Stand-in for the web servers the launcher downloads from (thunderstore.io and the launcher's
// own site), which these machines cannot reach. It serves a folder on 127.0.0.1:
//   GET /package/download/{Namespace}/{Name}/{Version}/   -> {Namespace}-{Name}-{Version}.zip
//   GET /api/experimental/package/{Namespace}/{Name}/     -> the package's JSON, computed from the
//                                                            zips present, newest version first
//   any other path                                       -> the file of that name in the folder
// Usage: dotnet run --project stubs/Sites -- FOLDER PORT
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

var folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
var port = args.Length > 1 ? args[1] : "5080";
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:" + port);
var app = builder.Build();

app.MapGet("/package/download/{ns}/{name}/{version}/", (string ns, string name, string version) =>
    Served(ns + "-" + name + "-" + version + ".zip"));

app.MapGet("/api/experimental/package/{ns}/{name}/", (HttpRequest request, string ns, string name) =>
{
    var releases = Directory.GetFiles(folder, ns + "-" + name + "-*.zip")
        .Select(zip => (Zip: zip, Version: Path.GetFileNameWithoutExtension(zip)[(ns.Length + name.Length + 2)..]))
        .Where(r => Version.TryParse(r.Version, out _))
        .OrderByDescending(r => Version.Parse(r.Version))
        .ToList();
    if (releases.Count == 0) return Results.NotFound();
    var (newest, version) = releases[0];
    var manifest = Manifest(newest);
    return Results.Json(new JsonObject
    {
        ["namespace"] = ns,
        ["name"] = name,
        ["date_updated"] = File.GetLastWriteTimeUtc(newest).ToString("O"),
        ["is_deprecated"] = false,
        ["total_downloads"] = 0,
        ["latest"] = new JsonObject
        {
            ["version_number"] = version,
            ["description"] = manifest?["description"]?.GetValue<string>() ?? "",
            ["download_url"] = $"{request.Scheme}://{request.Host}/package/download/{ns}/{name}/{version}/",
            ["dependencies"] = manifest?["dependencies"]?.DeepClone() ?? new JsonArray(),
        },
    });
});

app.MapGet("/{**path}", (string path) => Served(path));

app.Run();

// A file of the folder, never one outside it.
IResult Served(string name)
{
    var path = Path.GetFullPath(Path.Combine(folder, name));
    return path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(path)
        ? Results.File(path, name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream")
        : Results.NotFound();
}

// The package's manifest.json, wherever the zip keeps it.
static JsonNode? Manifest(string zip)
{
    using var archive = ZipFile.OpenRead(zip);
    var entry = archive.Entries.FirstOrDefault(e => e.Name.Equals("manifest.json", StringComparison.OrdinalIgnoreCase));
    if (entry is null) return null;
    using var stream = entry.Open();
    try { return JsonNode.Parse(stream); }
    catch (JsonException) { return null; }
}
