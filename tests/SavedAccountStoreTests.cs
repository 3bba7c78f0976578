/*
 * Exercises SavedAccountStore on a file in a temp folder, using XorProtector so the tests run
 * without DPAPI. AddOrUpdate returns null on success and a message on refusal. Each result is read
 * back through a fresh store, so the assertions see what reached the file.
 */
using FenmeTro.Launcher.Core;

namespace FenmeTro.Launcher.Tests;

public sealed class SavedAccountStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>DPAPI is Windows-only; this protector only has to round-trip with the same entropy.</summary>
    private sealed class XorProtector : ISecretProtector
    {
        /// <summary>
        /// Byte i is XORed with entropy[i % entropy.Length], so entropy {1,2} turns {5,5,5} into
        /// {4,7,4}. Applying it twice restores the input, which is why Unprotect simply calls
        /// Protect.
        /// </summary>
        public byte[] Protect(byte[] plainBytes, byte[] entropy) =>
            plainBytes.Select((b, i) => (byte)(b ^ entropy[i % entropy.Length])).ToArray();

        public byte[] Unprotect(byte[] protectedBytes, byte[] entropy) => Protect(protectedBytes, entropy);
    }

    /// <summary>
    /// The FenmeTro subfolder does not yet exist in the new temp folder.
    /// </summary>
    private SavedAccountStore Store() => new(Path.Combine(_folder, "FenmeTro", "accounts.dat"), new XorProtector());

    [Fact]
    public void AccountsAreAddedUpdatedMovedAndRemoved()
    {
        var store = Store();
        Assert.Null(store.AddOrUpdate("ana", "uno"));
        Assert.Null(store.AddOrUpdate("beto", "dos"));
        Assert.Null(store.AddOrUpdate("carla", "tres"));
        // "ANA" matches "ana" ignoring case, so it replaces that entry, taking the new casing and
        // password, instead of adding a fourth account.
        Assert.Null(store.AddOrUpdate("ANA", "nueva"));
        // Trace: ana, beto, carla; carla up gives ana, carla, beto; ANA is already first, so
        // moving up leaves it there; removing "Beto" case-insensitively leaves ANA, carla.
        store.Move("carla", -1);
        store.Move("ANA", -1);
        store.Remove("Beto");

        Assert.Equal([new SavedAccount("ANA", "nueva"), new SavedAccount("carla", "tres")], Store().Load());
    }

    [Fact]
    public void TheStoreRefusesAnEleventhAccountAndAnInvalidOne()
    {
        var store = Store();
        for (var i = 0; i < SavedAccountStore.MaxAccounts; i++)
        {
            Assert.Null(store.AddOrUpdate($"cuenta{i}", "clave"));
        }

        // With MaxAccounts (10) stored, a new name is refused, but updating an existing name still
        // succeeds because the list does not grow.
        Assert.Equal("Podés guardar hasta 10 cuentas.", store.AddOrUpdate("otra", "clave"));
        Assert.Null(store.AddOrUpdate("cuenta0", "otra clave"));
        // A name containing a space is refused with a message, and the count stays at 10.
        Assert.NotNull(store.AddOrUpdate("con espacio", "clave"));
        Assert.Equal(10, store.Load().Count);
    }
}
