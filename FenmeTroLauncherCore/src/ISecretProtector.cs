namespace FenmeTro.Launcher.Core;

/// <summary>
/// Protege bytes sensibles (por ejemplo contraseñas guardadas). Las implementaciones
/// nunca deben escribir la contraseña en archivos de log ni de diagnóstico.
/// </summary>
public interface ISecretProtector
{
    /// <summary>Cifra bytes.</summary>
    byte[] Protect(byte[] plainBytes, byte[] entropy);

    /// <summary>Revierte <see cref="Protect"/>.</summary>
    byte[] Unprotect(byte[] protectedBytes, byte[] entropy);
}
