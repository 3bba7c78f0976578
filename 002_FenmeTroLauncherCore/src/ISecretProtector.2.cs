using System.Text.Json;

namespace FenmeTro.Launcher.Core;

/// <summary>
/// Turns secret bytes into protected bytes and back, using caller-supplied entropy.
/// </summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] data, byte[] entropy);

    byte[] Unprotect(byte[] data, byte[] entropy);
}
