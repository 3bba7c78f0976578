using System.Text.Json;

namespace FenmeTro.Launcher.Core;

/// <summary>
/// The launcher's settings, embedded in the launcher as launcher.json: the server it belongs to,
/// where it updates from and the web endpoints it talks to.
/// </summary>
public sealed class LauncherConfig
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public required string ServerName { get; init; }

    /// <summary>The page's link buttons by label; the page sends back only a label.</summary>
    public required IReadOnlyDictionary<string, Uri> Links { get; init; }

    /// <summary>Where manifest.json, its signature and files/&lt;sha256&gt; are found.</summary>
    public required Uri UpdateBaseUrl { get; init; }

    /// <summary>The update server's RSA public key in PEM, which checks the manifest's signature.</summary>
    public required string UpdatePublicKeyPem { get; init; }

    /// <summary>The game server that config.ini points the game at.</summary>
    public required string GameHost { get; init; }

    public required int GamePort { get; init; }

    public required Uri StatusUrl { get; init; }

    public required Uri NewsUrl { get; init; }

    public required Uri RegisterUrl { get; init; }

    /// <summary>Reads launcher.json; a missing setting throws <see cref="JsonException"/>.</summary>
    public static LauncherConfig Parse(Stream stream) =>
        JsonSerializer.Deserialize<LauncherConfig>(stream, JsonOptions) ?? throw new InvalidDataException("The launcher configuration is empty.");
}
