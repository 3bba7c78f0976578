/*
 * Checks that the embedded launcher.json points every endpoint and link at the local server on
 * port 5080. It also checks that its update public key pairs with the embedded update-key.pem:
 * data signed with that private key must verify against config.UpdatePublicKeyPem.
 */
using System.Security.Cryptography;
using FenmeTro.Launcher.Core;

namespace FenmeTro.Launcher.Tests;

public sealed class LauncherConfigTests
{
    [Fact]
    public void TheShippedConfigPointsAtTheStandInServer()
    {
        var config = Shipped.Config();

        Assert.Equal(new Uri("http://localhost:5080/"), config.UpdateBaseUrl);
        Assert.Equal(new Uri("http://localhost:5080/status"), config.StatusUrl);
        Assert.Equal(new Uri("http://localhost:5080/news"), config.NewsUrl);
        Assert.Equal(new Uri("http://localhost:5080/register"), config.RegisterUrl);
        // Every link button must also stay on localhost.
        Assert.All(config.Links.Values, link => Assert.Equal("localhost", link.Host));

        // The stand-in signs with stubs/update-key.pem; the launcher must hold its public half.
        using var reader = new StreamReader(typeof(Shipped).Assembly.GetManifestResourceStream("update-key.pem")!);
        using var key = RSA.Create();
        key.ImportFromPem(reader.ReadToEnd());
        // Any bytes serve here; only the key pair is under test.
        byte[] manifest = [1, 2, 3];
        var signature = key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Assert.True(ManifestSignature.Verify(manifest, signature, config.UpdatePublicKeyPem));
    }
}
