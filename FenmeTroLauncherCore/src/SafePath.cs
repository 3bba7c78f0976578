namespace FenmeTro.Launcher.Core;

/// <summary>
/// Valida rutas relativas antes de resolverlas dentro del árbol del juego.
/// Ninguna entrada no confiable debe llegar al sistema de archivos sin pasar
/// por <see cref="Resolve"/> (o al menos <see cref="Validate"/>) primero.
/// </summary>
public static class SafePath
{
    /// <summary>Rutas protegidas que nunca se aceptan.</summary>
    public static readonly IReadOnlySet<string> ProtectedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "config.ini",
    };

    /// <summary>
    /// '/' is dropped from the set because it is the segment separator split on below. Every other
    /// character this platform rejects in a file name still fails a segment.
    /// </summary>
    private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars().Where(c => c != '/').ToArray();

    /// <summary>Lanza <see cref="InvalidDataException"/> si <paramref name="relativePath"/> no es usable.</summary>
    public static void Validate(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || relativePath.Length > 260)
        {
            throw new InvalidDataException("Empty or too long path.");
        }

        var segments = relativePath.Split('/');
        // Empty segments catch leading, trailing or doubled slashes, and "." and ".." block
        // traversal. A trailing dot or space is rejected because Windows strips them, so
        // "config.ini." would open config.ini.
        if (segments.Any(s => s.Length == 0 || s is "." or ".." || s.EndsWith('.') || s.EndsWith(' ') || s.IndexOfAny(InvalidChars) >= 0))
        {
            throw new InvalidDataException($"Invalid path: {relativePath}");
        }

        if (segments.Any(IsReservedDeviceName))
        {
            throw new InvalidDataException($"Reserved device name in path: {relativePath}");
        }

        // The whole relative path is compared, ignoring case, so only a top-level "Config.INI"
        // matches and "sub/config.ini" does not.
        if (ProtectedFiles.Contains(relativePath))
        {
            throw new InvalidDataException($"Protected path: {relativePath}");
        }
    }

    /// <summary>
    /// Resuelve <paramref name="relativePath"/> bajo <paramref name="root"/> y
    /// se asegura de que el camino resultante no escape de la carpeta del
    /// juego (<see cref="InvalidDataException"/> si lo hace).
    /// </summary>
    public static string Resolve(string root, string relativePath)
    {
        Validate(relativePath);

        // The trailing separator keeps the prefix test below from accepting a sibling folder, e.g.
        // root "C:\Game" versus "C:\Game2\x".
        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(rootFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));

        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Path outside of the game folder: {relativePath}");
        }

        return full;
    }

    private static bool IsReservedDeviceName(string segment)
    {
        // Los nombres de dispositivo de Windows se resuelven sin importar
        // en absoluto la extensión (CON.txt es igual de peligroso que CON).
        var stem = segment.Split('.')[0].ToUpperInvariant();
        // COM and LPT count only with exactly one digit after them, e.g. "com1.log" or "LPT9".
        // "COM10" and "COMX" pass.
        return stem is "CON" or "PRN" or "AUX" or "NUL" ||
               (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && char.IsDigit(stem[3]));
    }
}
