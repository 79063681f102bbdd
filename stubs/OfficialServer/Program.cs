// Stand-in for the launcher's official server, which can't be had here. Given a client folder and a
// version, it packs the folder into a zip and serves the client manifest computed from what it packed,
// and the zip at the manifest's download address. Runs natively; its address and certificate are set
// on the command line (see stubs/serve).
// Usage: OfficialServer FOLDER VERSION [ASP.NET Core settings such as --urls]
using System.IO.Compression;
using System.Security.Cryptography;
using OriginsLauncher.Core;

var folder = Path.GetFullPath(args[0]);
var version = args[1];
var zip = new MemoryStream();
ZipFile.CreateFromDirectory(folder, zip);
var archive = zip.ToArray();
var name = "client-" + version + ".zip";
var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
    .Select(file => new ClientFile(Path.GetRelativePath(folder, file).Replace('\\', '/'), new FileInfo(file).Length, Sha256(File.ReadAllBytes(file))))
    .ToList();
var manifest = new ClientManifest(1, Origins.ProjectId, version, "https://client-downloads.example/downloads/" + name,
    Sha256(archive), archive.Length, files);

var app = WebApplication.Create(args[2..]);
app.MapGet("/launcher/client-manifest.json", () => Results.Json(manifest, Origins.Json));
app.MapGet("/downloads/" + name, () => Results.Bytes(archive, "application/zip"));
app.Run();

static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
