using System.Security.Cryptography;
using System.Text.Json;

namespace FenmeTro.Launcher.Core;

/// <summary>
/// One file of the manifest: its path under the game folder with '/' between segments, its size
/// and its SHA-256 in lowercase hex, which also names it on the update server.
/// </summary>
public sealed record ManifestFile(string Path, long Size, string Sha256);

/// <summary>
/// The update server's manifest.json: the game files and, when the server ships one, the
/// launcher itself.
/// </summary>
public sealed record UpdateManifest(IReadOnlyList<ManifestFile> Files, ManifestFile? Launcher)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads manifest.json. Throws <see cref="InvalidDataException"/> on content the updater can't
    /// use; paths are checked later, by <see cref="SafePath"/>, where they are resolved.
    /// </summary>
    public static UpdateManifest Parse(byte[] manifestBytes)
    {
        UpdateManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestBytes, JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The manifest is not valid JSON.", ex);
        }

        if (manifest?.Files is null || !manifest.Files.All(IsUsable) || (manifest.Launcher is not null && !IsUsable(manifest.Launcher)))
            throw new InvalidDataException("The manifest has a missing or malformed entry.");

        return manifest;
    }

    /// <summary>
    /// The hash becomes part of a URL and of a file name in the work folder, so it must be exactly
    /// 64 lowercase hex digits.
    /// </summary>
    private static bool IsUsable(ManifestFile? file) =>
        file is { Path: not null, Size: >= 0, Sha256.Length: 64 } && file.Sha256.All(char.IsAsciiHexDigitLower);
}

/// <summary>The update server signs manifest.json's raw bytes with its RSA key.</summary>
public static class ManifestSignature
{
    /// <summary>
    /// RSA with SHA-256 and PKCS#1 v1.5 padding; false when the signature doesn't match.
    /// </summary>
    public static bool Verify(byte[] data, byte[] signature, string publicKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
