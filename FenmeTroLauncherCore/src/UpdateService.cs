/*
 * Brings a game folder in line with a signed remote manifest by downloading only the files whose
 * content differs. CheckAsync fetches the manifest and its signature, verifies them, then hashes
 * every listed local file to build an UpdatePlan of outdated files and a flag for the launcher.
 * ApplyAsync takes that plan, downloads each distinct content hash once into the work folder,
 * checks the hash, and places the result at every path that needs it. Both phases share a JSON
 * hash cache in the work folder, keyed by lowercased path and checked against size and last-write
 * time, so unchanged files are not rehashed.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace FenmeTro.Launcher.Core;

public sealed class UpdateService
{
    public const string WorkFolderName = ".rallevan-update";
    private const string HashCacheFileName = "hashes.json";
    private const int MaxParallelDownloads = 4;
    private const int MaxAttempts = 3;

    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;
    private readonly string _publicKeyPem;
    private readonly string _gameFolder;

    public UpdateService(HttpClient httpClient, Uri baseUri, string publicKeyPem, string gameFolder)
    {
        _httpClient = httpClient;
        _baseUri = baseUri.AbsoluteUri.EndsWith('/') ? baseUri : new Uri(baseUri.AbsoluteUri + "/");
        _publicKeyPem = publicKeyPem;
        // Stored as an absolute path once; every destination and cache key is built from it.
        _gameFolder = Path.GetFullPath(gameFolder);
    }

    /// <summary>
    /// Holds the partial downloads and the hash cache, inside the game folder itself.
    /// </summary>
    private string WorkFolder => Path.Combine(_gameFolder, WorkFolderName);

    /// <summary>
    /// Download and verify the signed manifest, then hash every local file and compare.
    /// </summary>
    public async Task<UpdatePlan> CheckAsync(string? launcherPath, IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        // Sent before any network call, with zero totals, because the size of the work is not
        // known yet.
        progress?.Report(new UpdateProgress(UpdatePhase.Manifest, 0, 0));

        var manifestBytes = await HttpTimeouts.RunAsync(
            token => _httpClient.GetByteArrayAsync(new Uri(_baseUri, "manifest.json"), token), cancellationToken).ConfigureAwait(false);
        var signature = await HttpTimeouts.RunAsync(
            token => _httpClient.GetStringAsync(new Uri(_baseUri, "manifest.json.sig"), token), cancellationToken).ConfigureAwait(false);

        // The signature is checked before parsing, so a bad manifest throws before any local file
        // is touched.
        var manifest = VerifyAndParse(manifestBytes, signature, _publicKeyPem);
        var cache = LoadHashCache();
        // Progress is measured in bytes, not files, so large files move the bar in proportion to
        // their size.
        var total = manifest.Files.Sum(f => f.Size);
        var checkedBytes = 0L;
        var outdated = new List<ManifestFile>();

        foreach (var file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Reported before hashing, so checkedBytes counts only the files finished so far.
            progress?.Report(new UpdateProgress(UpdatePhase.Checking, checkedBytes, total, file.Path));

            // A missing or wrong-size file yields null, which never equals a manifest hash, so it
            // lands in the outdated list.
            var localHash = await GetHashAsync(SafePath.Resolve(_gameFolder, file.Path), file.Size, cache, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(localHash, file.Sha256, StringComparison.Ordinal))
                outdated.Add(file);

            // Counts outdated files too, so the total is reached when the loop ends.
            checkedBytes += file.Size;
        }

        // Saved only after the full loop, so a cancellation partway through discards the hashes
        // computed in this run.
        SaveHashCache(cache);

        var launcher = manifest.Launcher;
        // False when the manifest lists no launcher or no path is given; the launcher is hashed
        // afresh on every check, without the cache.
        var launcherOutdated = launcher is not null && launcherPath is not null
            && !string.Equals(await ComputeSha256Async(launcherPath, cancellationToken).ConfigureAwait(false), launcher.Sha256, StringComparison.Ordinal);

        return new UpdatePlan(manifest, outdated, launcherOutdated);
    }

    /// <summary>
    /// Download the outdated files with bounded parallelism and verify each against the manifest.
    /// Nothing is put in place until its hash matches.
    /// </summary>
    public async Task ApplyAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        // Must exist before the parallel workers create their .part files in it.
        Directory.CreateDirectory(WorkFolder);
        var total = plan.DownloadSize;
        long done = 0;

        // At most four distinct contents download at once; grouping by hash also gives each worker
        // its own temp file name.
        await Parallel.ForEachAsync(
            plan.OutdatedFiles.GroupBy(f => f.Sha256), // a content id is downloaded once; duplicates become copies
            new ParallelOptions { MaxDegreeOfParallelism = MaxParallelDownloads, CancellationToken = cancellationToken },
            async (sameContent, token) =>
            {
                var files = sameContent.ToList();
                var temp = await DownloadVerifiedAsync(files[0], token).ConfigureAwait(false);
                for (var i = 0; i < files.Count; i++)
                {
                    var destination = SafePath.Resolve(_gameFolder, files[i].Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // Earlier destinations receive copies and the last one takes the temp file by
                    // move; with three identical files that is copy, copy, move, leaving no .part
                    // behind.
                    if (i == files.Count - 1)
                        File.Move(temp, destination, overwrite: true);
                    else
                        File.Copy(temp, destination, overwrite: true);

                    // Interlocked because workers run concurrently; each destination adds its own
                    // size, so duplicates advance progress even though they were downloaded once.
                    var doneBytes = Interlocked.Add(ref done, files[i].Size);
                    progress?.Report(new UpdateProgress(UpdatePhase.Downloading, doneBytes, total, files[i].Path));
                }
            }).ConfigureAwait(false);

        // Reached only if every download succeeded, since a failure propagates out of
        // ForEachAsync; the manifest hash is recorded with the new length and write time so the
        // next check skips rehashing these files.
        var cache = LoadHashCache();
        foreach (var file in plan.OutdatedFiles)
        {
            var path = SafePath.Resolve(_gameFolder, file.Path);
            var info = new FileInfo(path);
            cache[path.ToLowerInvariant()] = new HashCacheEntry(info.Length, info.LastWriteTimeUtc.Ticks, file.Sha256);
        }
        SaveHashCache(cache);

        progress?.Report(new UpdateProgress(UpdatePhase.Done, total, total));
    }

    /// <summary>Download the launcher update to the work folder.</summary>
    public async Task<string> DownloadLauncherAsync(UpdatePlan plan, CancellationToken cancellationToken)
    {
        // Returns the verified temp path, named after the launcher's hash, and leaves replacing
        // the running launcher to the caller.
        var launcher = plan.Manifest.Launcher ?? throw new InvalidOperationException("The manifest has no launcher.");
        Directory.CreateDirectory(WorkFolder);
        return await DownloadVerifiedAsync(launcher, cancellationToken).ConfigureAwait(false);
    }

    public static UpdateManifest VerifyAndParse(byte[] manifestBytes, string signatureBase64, string publicKeyPem)
    {
        byte[] signature;
        try
        {
            // Trim drops the whitespace or trailing newline a signature file may carry.
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("The manifest signature is malformed.", ex);
        }

        // Verified over the raw bytes exactly as downloaded, before any parsing.
        if (!ManifestSignature.Verify(manifestBytes, signature, publicKeyPem))
            throw new InvalidDataException("The manifest signature is invalid. The update server may be compromised.");

        return UpdateManifest.Parse(manifestBytes);
    }

    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        // Sharing ReadWrite and Delete lets a file be hashed while another process holds it open.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // Lowercase hex, compared ordinally elsewhere, so a manifest hash written in uppercase
        // would never match.
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Returns the file's hash, hashing only when the file changed since the last session.
    /// </summary>
    private static async Task<string?> GetHashAsync(string path, long expectedSize, Dictionary<string, HashCacheEntry> cache, CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        // The cheap size test runs first, so a file that cannot match is never hashed.
        if (!info.Exists || info.Length != expectedSize)
            return null;

        // Lowercasing makes paths that differ only in case share one cache entry.
        var key = path.ToLowerInvariant();
        // A hit needs both size and last-write ticks to match; any edit that changes either forces
        // a rehash.
        if (cache.TryGetValue(key, out var entry) && entry.Size == info.Length && entry.LastWriteTicks == info.LastWriteTimeUtc.Ticks)
            return entry.Sha256;

        var hash = await ComputeSha256Async(path, cancellationToken).ConfigureAwait(false);
        cache[key] = new HashCacheEntry(info.Length, info.LastWriteTimeUtc.Ticks, hash);
        return hash;
    }

    /// <summary>Download into the work folder, retrying a flaky connection, and verify the hash.</summary>
    private async Task<string> DownloadVerifiedAsync(ManifestFile file, CancellationToken cancellationToken)
    {
        // Naming by content hash lets a retry, or a later session, resume the same partial file.
        var temp = Path.Combine(WorkFolder, $"{file.Sha256}.part");
        Exception? lastError = null;

        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Each attempt gets its own timeout, linked with the caller's token; the catch
                // filter below retries a timeout but lets the caller's cancellation escape.
                using var timeout = new CancellationTokenSource(HttpTimeouts.PerAttempt);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, cancellationToken);

                // An offset request keeps what an interrupted attempt already wrote.
                var offset = File.Exists(temp) ? new FileInfo(temp).Length : 0L;
                using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUri, "files/" + file.Sha256));
                // No Range header when the partial file is already full size or larger; the server
                // then answers 200, offset resets, and the file is recreated.
                if (offset > 0 && offset < file.Size)
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);

                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                // 206 Partial Content keeps the offset and appends; a 200 carries the whole body,
                // so the file is rewritten from the start.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    offset = 0; // the server ignored the range; start over

                await using var source = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
                await using (var destination = new FileStream(temp, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024, useAsync: true))
                {
                    var buffer = new byte[64 * 1024];
                    int read;
                    while ((read = await source.ReadAsync(buffer, linked.Token).ConfigureAwait(false)) > 0)
                        await destination.WriteAsync(buffer.AsMemory(0, read), linked.Token).ConfigureAwait(false);
                }

                // Hashes the whole temp file, including bytes kept from earlier attempts.
                var hash = await ComputeSha256Async(temp, cancellationToken).ConfigureAwait(false);
                if (string.Equals(hash, file.Sha256, StringComparison.Ordinal))
                    return temp;

                // Deleted so the next attempt does not append to the bad bytes.
                File.Delete(temp); // corrupt; start this file over
                lastError = new InvalidDataException($"Hash mismatch for '{file.Path}'.");
            }
            catch (Exception ex) when (ex is HttpRequestException or TimeoutException or IOException or InvalidDataException
                || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                lastError = ex;
                // Waits 1, 4, then 9 seconds; the wait follows every failed attempt that reaches
                // this catch, including the last.
                await Task.Delay(TimeSpan.FromSeconds(attempt * attempt), cancellationToken).ConfigureAwait(false);
            }
        }

        // lastError holds the final failure, either an exception or the hash mismatch.
        throw new InvalidDataException($"Could not download '{file.Path}'.", lastError);
    }

    private Dictionary<string, HashCacheEntry> LoadHashCache()
    {
        // Only malformed JSON is tolerated here; read errors still propagate.
        try
        {
            var path = Path.Combine(WorkFolder, HashCacheFileName);
            // A JSON null deserializes to null, which also becomes an empty cache.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, HashCacheEntry>>(File.ReadAllBytes(path)) ?? new();
        }
        catch (JsonException)
        {
        }
        // A broken cache is only a performance hint; start over.
        return new();
    }

    private void SaveHashCache(Dictionary<string, HashCacheEntry> cache)
    {
        Directory.CreateDirectory(WorkFolder);
        // Rewrites the whole file; both callers save only after their hashing or downloading has
        // finished.
        File.WriteAllBytes(Path.Combine(WorkFolder, HashCacheFileName), JsonSerializer.SerializeToUtf8Bytes(cache));
    }

    /// <summary>
    /// Serialized as the cache's JSON values; Size and LastWriteTicks decide whether Sha256 can be
    /// trusted without rehashing.
    /// </summary>
    private sealed record HashCacheEntry(long Size, long LastWriteTicks, string Sha256);
}
