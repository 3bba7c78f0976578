// Stand-in for the update server and the game's web server, so the launcher runs on a machine
// without them. It serves a folder of game files under a signed manifest, the server status, the
// news and the sign-up, and keeps the accounts it creates only while it runs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using FenmeTro.Launcher.Core;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var root = builder.Environment.ContentRootPath;
var gameFolder = Path.GetFullPath(app.Configuration["GameFolder"] ?? "game", root);

// The manifest is built once at start: a file changed afterwards needs a restart.
var filesByHash = new Dictionary<string, string>(StringComparer.Ordinal);
var gameFiles = new List<ManifestFile>();
ManifestFile? launcher = null;
foreach (var path in Directory.EnumerateFiles(gameFolder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
{
    var relative = Path.GetRelativePath(gameFolder, path).Replace('\\', '/');
    // The launcher owns config.ini, and the updater refuses a manifest that names it.
    if (SafePath.ProtectedFiles.Contains(relative))
    {
        continue;
    }

    var file = new ManifestFile(relative, new FileInfo(path).Length, await UpdateService.ComputeSha256Async(path, CancellationToken.None));
    filesByHash[file.Sha256] = path;
    if (relative == "FenmeTroLauncher.exe")
    {
        launcher = file;
    }
    else
    {
        gameFiles.Add(file);
    }
}

var manifest = JsonSerializer.SerializeToUtf8Bytes(new UpdateManifest(gameFiles, launcher), new JsonSerializerOptions(JsonSerializerDefaults.Web));
using var key = RSA.Create();
key.ImportFromPem(File.ReadAllText(Path.Combine(root, "update-key.pem")));
var signature = Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

app.MapGet("/manifest.json", () => Results.Bytes(manifest, "application/json"));
app.MapGet("/manifest.json.sig", () => Results.Text(signature));
app.MapGet("/files/{sha256}", (string sha256) => filesByHash.TryGetValue(sha256, out var path)
    ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
    : Results.NotFound());

app.MapGet("/status", () => Results.Json(new { state = "Online", players = app.Configuration.GetValue<int>("Players") }));
// news.json opens with a comment, which the launcher's reader would refuse; it is re-serialized without it.
app.MapGet("/news", () => Results.Json(JsonNode.Parse(
    File.ReadAllText(Path.Combine(root, "news.json")), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })));

var accounts = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
app.MapPost("/register", (Registration registration) =>
    string.IsNullOrWhiteSpace(registration.Username) || string.IsNullOrWhiteSpace(registration.Password) ? Results.BadRequest()
    : accounts.TryAdd(registration.Username, 0) ? Results.Created()
    : Results.Conflict());
app.MapGet("/registro.html", () => Results.File(Path.Combine(root, "registro.html"), "text/html; charset=utf-8"));

app.Run();

/// <summary>What the launcher's RegisterAsync posts.</summary>
internal sealed record Registration(string? Username, string? Password, string? Email);
