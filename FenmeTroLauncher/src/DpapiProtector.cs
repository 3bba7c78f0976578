using System.Security.Cryptography;
using FenmeTro.Launcher.Core;

namespace FenmeTro.Launcher;

/// <summary>
/// Protects saved accounts with Windows DPAPI for the current user, so only this Windows account
/// on this machine can read them back.
/// </summary>
public sealed class DpapiProtector : ISecretProtector
{
    public byte[] Protect(byte[] plainBytes, byte[] entropy) =>
        ProtectedData.Protect(plainBytes, entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] protectedBytes, byte[] entropy) =>
        ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
}
