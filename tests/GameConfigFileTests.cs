/*
 * Checks that GameConfigFile keeps the resolution and server keys across a save and reload, and
 * copies every other config.ini line back byte for byte in Latin-1. It also checks that a
 * resolution missing from GameSettings.Resolutions is ignored, and that LaunchTicket gives whole
 * Unix seconds. Each test gets its own temp folder, which Dispose deletes with everything in it.
 */
using System.Text;
using System.Text.Json;
using FenmeTro.Launcher.Core;

namespace FenmeTro.Launcher.Tests;

public sealed class GameConfigFileTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string ConfigPath => Path.Combine(_folder, "config.ini");

    [Fact]
    public void SettingsAndServerSurviveASaveAndForeignLinesStay()
    {
        // "Idioma=Español" in Latin-1, as a game may write it.
        File.WriteAllBytes(ConfigPath, Encoding.Latin1.GetBytes("[Juego]\nWidth = 800\nIdioma=Español\n; comentario\n"));
        // Web defaults let the lowercase JSON names bind to the record's positional Width and
        // Height.
        var settings = JsonSerializer.Deserialize<GameSettings>("""{"width":1280,"height":720}""", new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        var config = GameConfigFile.Load(_folder);
        config.SetSettings(settings);
        config.SetServer("localhost", 44405);
        config.Save();

        Assert.Equal(new GameSettings(1280, 720), GameConfigFile.Load(_folder).GetSettings());
        // Expected lines: the existing "Width = 800" is matched despite its spaces and rewritten
        // in place as "Width=1280". Height, ServerHost and ServerPort were absent, so they are
        // appended in the order Set ran. "[Juego]" and "; comentario" have no '=' and pass
        // through, as does the Latin-1 "Idioma" line.
        Assert.Equal(["[Juego]", "Width=1280", "Idioma=Español", "; comentario", "Height=720", "ServerHost=localhost", "ServerPort=44405"],
            File.ReadAllLines(ConfigPath, Encoding.Latin1));
    }

    [Fact]
    public void AResolutionOutsideTheListIsNotStored()
    {
        var config = GameConfigFile.Load(_folder);
        // No config.ini exists, so the file has no lines, both keys are missing and GetSettings
        // returns GameSettings.Default.
        var defaults = config.GetSettings();
        Assert.Contains(defaults, GameSettings.Resolutions);

        // 1234x567 is not in the list, so SetSettings returns before any Set and the keys stay
        // absent.
        config.SetSettings(new GameSettings(1234, 567));

        Assert.Equal(defaults, config.GetSettings());
    }

    [Fact]
    public void TheLaunchTicketCarriesTheLaunchTime()
    {
        Assert.Equal("1767225600", LaunchTicket.Create(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero)));
    }
}
