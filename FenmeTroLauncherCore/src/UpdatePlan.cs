namespace FenmeTro.Launcher.Core;

/// <summary>
/// What <see cref="UpdateService.CheckAsync"/> found: the verified manifest, the game files that
/// are missing or differ, and whether the running launcher differs from the manifest's.
/// </summary>
public sealed record UpdatePlan(UpdateManifest Manifest, IReadOnlyList<ManifestFile> OutdatedFiles, bool LauncherOutdated)
{
    /// <summary>The bytes that <see cref="UpdateService.ApplyAsync"/> downloads.</summary>
    public long DownloadSize => OutdatedFiles.Sum(f => f.Size);
}

/// <summary>
/// One progress report of the update. CurrentFile is null where a phase starts or ends rather
/// than works on a file.
/// </summary>
public sealed record UpdateProgress(UpdatePhase Phase, long CompletedBytes, long TotalBytes, string? CurrentFile = null);
