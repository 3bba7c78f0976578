using System.Globalization;

namespace FenmeTro.Launcher.Core;

/// <summary>The value of the <c>--rallevan-launch=</c> argument that the launcher hands Main.exe.</summary>
public static class LaunchTicket
{
    /// <summary>The launch time in Unix seconds.</summary>
    public static string Create(DateTimeOffset launchedAt) => launchedAt.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
}
