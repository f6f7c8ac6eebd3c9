// Stand-in for the web servers the launcher downloads from (thunderstore.io and the launcher's
// own site), which these machines cannot reach. It serves a folder on 127.0.0.1:
//   GET /package/download/{Namespace}/{Name}/{Version}/   -> {Namespace}-{Name}-{Version}.zip
//   GET /api/experimental/package/{Namespace}/{Name}/     -> the package's JSON, computed from the
//                                                            zips present, newest version first
//   GET /c/valheim/api/v1/package/                        -> the v1 list of every package of the
//                                                            folder, grouped by Namespace-Name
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

// Download links in Thunderstore's own form: the launcher sends them here through its override.
app.MapGet("/c/valheim/api/v1/package/", () => Results.Json(new JsonArray(Directory.GetFiles(folder, "*.zip")
    .Select(zip => (Zip: zip, Parts: Path.GetFileNameWithoutExtension(zip).Split('-')))
    .Where(r => r.Parts.Length == 3 && Version.TryParse(r.Parts[2], out _))
    .GroupBy(r => r.Parts[0] + "-" + r.Parts[1])
    .Select(g =>
    {
        var releases = g.OrderByDescending(r => Version.Parse(r.Parts[2])).ToList();
        var (ns, name) = (releases[0].Parts[0], releases[0].Parts[1]);
        return (JsonNode)new JsonObject
        {
            ["name"] = name,
            ["owner"] = ns,
            ["package_url"] = $"https://thunderstore.io/c/valheim/p/{ns}/{name}/",
            ["date_updated"] = File.GetLastWriteTimeUtc(releases[0].Zip).ToString("O"),
            ["is_deprecated"] = false,
            ["categories"] = Manifest(releases[0].Zip)?["categories"]?.DeepClone() ?? new JsonArray(),
            ["versions"] = new JsonArray(releases.Select(r =>
            {
                var manifest = Manifest(r.Zip);
                return (JsonNode)new JsonObject
                {
                    ["version_number"] = r.Parts[2],
                    ["description"] = manifest?["description"]?.GetValue<string>() ?? "",
                    ["download_url"] = $"https://thunderstore.io/package/download/{ns}/{name}/{r.Parts[2]}/",
                    ["downloads"] = 0,
                    ["date_created"] = File.GetLastWriteTimeUtc(r.Zip).ToString("O"),
                    ["dependencies"] = manifest?["dependencies"]?.DeepClone() ?? new JsonArray(),
                };
            }).ToArray()),
        };
    }).ToArray())));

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
