/*
 * Tests UpdateService against an in-memory update server that Serve builds from a manifest string,
 * its signature and content bytes keyed by hash. Each test instance signs with its own 2048-bit
 * RSA key and hands the service that key's public half in PEM. The tests cover finding and
 * installing changed or missing game files and downloading a differing launcher. They also check
 * that a bad signature or an unusable manifest makes CheckAsync throw InvalidDataException.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FenmeTro.Launcher.Core;

namespace FenmeTro.Launcher.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly RSA _key = RSA.Create(2048);
    private readonly string _gameFolder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_gameFolder, recursive: true);
    }

    /// <summary>
    /// The hash is lowercase hex, as UpdateManifest.IsUsable requires.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// The anonymous members are already lowercase, so they serialize as path, size and sha256,
    /// which Web-default parsing binds to ManifestFile.
    /// </summary>
    private static object Entry(string path, byte[] data) => new { path, size = data.Length, sha256 = Sha(data) };

    /// <summary>
    /// An update server that serves the manifest, its signature (by the test's key unless
    /// <paramref name="signed"/> is false) and each content by its hash.
    /// </summary>
    private UpdateService Serve(string manifest, bool signed = true, params byte[][] contents)
    {
        var bytes = Encoding.UTF8.GetBytes(manifest);
        // When unsigned, a zero byte is appended before signing, so the signature is valid RSA
        // over other data and verification fails.
        var signature = _key.SignData(signed ? bytes : [.. bytes, 0], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Lookups use only AbsolutePath, so the base URL's host does not matter; contents are
        // served at "/files/<hash>".
        var responses = contents.ToDictionary(c => "/files/" + Sha(c), c => c);
        responses["/manifest.json"] = bytes;
        // The signature is served as base64 with a trailing newline, which the check must
        // tolerate.
        responses["/manifest.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(signature) + "\n");
        var http = new HttpClient(new FakeServer(request => responses.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound)));
        return new UpdateService(http, Shipped.Config().UpdateBaseUrl, _key.ExportSubjectPublicKeyInfoPem(), _gameFolder);
    }

    [Fact]
    public async Task CheckFindsOutdatedAndMissingFilesAndApplyInstallsThem()
    {
        byte[] current = [1, 2, 3], changed = [4, 5], added = [6, 7, 8, 9];
        // main.dat matches its entry, item.bmd exists with different bytes, and Data/new.ozj is
        // missing.
        File.WriteAllBytes(Path.Combine(_gameFolder, "main.dat"), current);
        File.WriteAllBytes(Path.Combine(_gameFolder, "item.bmd"), [4, 4]);
        var manifest = JsonSerializer.Serialize(new
        {
            files = new[] { Entry("main.dat", current), Entry("item.bmd", changed), Entry("Data/new.ozj", added) },
        });
        var service = Serve(manifest, contents: [changed, added]);

        var plan = await service.CheckAsync(null, null, CancellationToken.None);
        // Outdated files come back in manifest order; the download size is 2 + 4 = 6.
        Assert.Equal(["item.bmd", "Data/new.ozj"], plan.OutdatedFiles.Select(f => f.Path));
        Assert.Equal(6, plan.DownloadSize);

        await service.ApplyAsync(plan, null, CancellationToken.None);
        Assert.Equal(changed, File.ReadAllBytes(Path.Combine(_gameFolder, "item.bmd")));
        Assert.Equal(added, File.ReadAllBytes(Path.Combine(_gameFolder, "Data", "new.ozj")));
        // A second check finds nothing, so the installed files now hash to their entries.
        Assert.Empty((await service.CheckAsync(null, null, CancellationToken.None)).OutdatedFiles);
    }

    [Fact]
    public async Task AnOutdatedLauncherIsDownloadedAndVerified()
    {
        byte[] newLauncher = [7, 7, 7];
        var launcherPath = Path.Combine(_gameFolder, "FenmeTroLauncher.exe");
        File.WriteAllBytes(launcherPath, [1]);
        // The manifest lists no game files, and its launcher entry differs from the 1-byte file on
        // disk.
        var service = Serve(JsonSerializer.Serialize(new { files = Array.Empty<object>(), launcher = Entry("FenmeTroLauncher.exe", newLauncher) }), contents: newLauncher);

        var plan = await service.CheckAsync(launcherPath, null, CancellationToken.None);
        Assert.True(plan.LauncherOutdated);

        // The returned path holds the downloaded bytes, which must equal the entry's content.
        var downloaded = await service.DownloadLauncherAsync(plan, CancellationToken.None);
        Assert.Equal(newLauncher, File.ReadAllBytes(downloaded));
    }

    [Theory]
    [InlineData("""{"files":[]}""", false)]
    [InlineData("""{"files":[{"path":"../outside.dat","size":1,"sha256":"4bf5122f344554c53bde2ebb8cd2b7e3d1600ad631c385a5d7cce23c7785459a"}]}""", true)]
    [InlineData("""{"files":[{"path":"a.dat","size":1,"sha256":"4BF5122F344554C53BDE2EBB8CD2B7E3D1600AD631C385A5D7CCE23C7785459A"}]}""", true)]
    [InlineData("""{"launcher":null}""", true)]
    public async Task CheckStopsOnABadSignatureOrAnUnusableManifest(string manifest, bool signed)
    {
        var service = Serve(manifest, signed);

        // Each case ends in InvalidDataException, so a bad signature surfaces with the same
        // exception type as a bad manifest.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.CheckAsync(null, null, CancellationToken.None));
    }
}
