/*
 * Names the stages an update reports through its progress callbacks, in order.
 */
namespace FenmeTro.Launcher.Core;

public enum UpdatePhase
{
    Manifest,
    Checking,
    Downloading,
    Done,
}
