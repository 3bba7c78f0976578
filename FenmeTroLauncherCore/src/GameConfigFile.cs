using System.Globalization;
using System.Text;

namespace FenmeTro.Launcher.Core;

/// <summary>The game settings that the page edits: the game window's resolution.</summary>
public sealed record GameSettings(int Width, int Height)
{
    /// <summary>The resolutions the page offers; no other is stored.</summary>
    public static IReadOnlyList<GameSettings> Resolutions { get; } =
        [new(800, 600), new(1024, 768), new(1280, 720), new(1280, 1024), new(1366, 768), new(1600, 900), new(1920, 1080)];

    /// <summary>What the game gets while config.ini stores no resolution.</summary>
    internal static GameSettings Default => Resolutions[1];
}

/// <summary>
/// The game's config.ini in the game folder, as plain <c>key=value</c> lines. The launcher owns
/// the resolution and server keys; every other line is written back as it was read. The updater
/// never touches this file (<see cref="SafePath.ProtectedFiles"/>).
/// </summary>
public sealed class GameConfigFile
{
    private const string FileName = "config.ini";

    /// <summary>
    /// Latin-1 maps every byte to one char and back, so foreign lines survive whatever encoding the
    /// game wrote them in.
    /// </summary>
    private static readonly Encoding FileEncoding = Encoding.Latin1;

    private readonly string _path;
    private readonly List<string> _lines;

    private GameConfigFile(string path, List<string> lines)
    {
        _path = path;
        _lines = lines;
    }

    /// <summary>A missing file reads as one with no lines, so every setting is its default.</summary>
    public static GameConfigFile Load(string gameFolder)
    {
        var path = Path.Combine(gameFolder, FileName);
        return new GameConfigFile(path, File.Exists(path) ? File.ReadAllLines(path, FileEncoding).ToList() : []);
    }

    /// <summary>The stored resolution, or the default when none or no number is stored.</summary>
    public GameSettings GetSettings() =>
        int.TryParse(Get("Width"), NumberStyles.None, CultureInfo.InvariantCulture, out var width) &&
        int.TryParse(Get("Height"), NumberStyles.None, CultureInfo.InvariantCulture, out var height)
            ? new GameSettings(width, height)
            : GameSettings.Default;

    /// <summary>Stores the resolution only when it is one of <see cref="GameSettings.Resolutions"/>.</summary>
    public void SetSettings(GameSettings settings)
    {
        if (!GameSettings.Resolutions.Contains(settings))
        {
            return;
        }

        Set("Width", settings.Width.ToString(CultureInfo.InvariantCulture));
        Set("Height", settings.Height.ToString(CultureInfo.InvariantCulture));
    }

    public void SetServer(string host, int port)
    {
        Set("ServerHost", host);
        Set("ServerPort", port.ToString(CultureInfo.InvariantCulture));
    }

    public void Save() => File.WriteAllLines(_path, _lines, FileEncoding);

    /// <summary>Keys match ignoring case and the spaces around them.</summary>
    private int IndexOf(string key) =>
        _lines.FindIndex(line => line.Split('=', 2) is [var name, _] && string.Equals(name.Trim(), key, StringComparison.OrdinalIgnoreCase));

    private string? Get(string key)
    {
        var index = IndexOf(key);
        return index < 0 ? null : _lines[index].Split('=', 2)[1].Trim();
    }

    /// <summary>Replaces the key's line where it stands, or appends one.</summary>
    private void Set(string key, string value)
    {
        var index = IndexOf(key);
        if (index < 0)
        {
            _lines.Add($"{key}={value}");
        }
        else
        {
            _lines[index] = $"{key}={value}";
        }
    }
}
