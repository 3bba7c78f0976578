using System.Text;

namespace FenmeTro.Launcher.Core;

/// <summary>Una cuenta guardada para iniciar sesión rápido — ToString muestra solo el nombre.</summary>
public sealed record SavedAccount(string Name, string Password)
{
    /// <summary>
    /// Record ToString would print Password as well; returning only Name keeps the password out of
    /// lists and logs.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Persiste hasta <see cref="MaxAccounts"/> cuentas (usuario + contraseña) cifradas con
/// <see cref="ISecretProtector"/>. Formato dentro del blob cifrado:
/// la línea <see cref="FileHeader"/> seguida de una línea por cuenta, <c>usuario\tcontraseña</c>.
/// </summary>
public sealed class SavedAccountStore
{
    /// <summary>Cantidad máxima de cuentas guardadas.</summary>
    public const int MaxAccounts = 10;

    /// <summary>
    /// Parse returns nothing unless the first decrypted line equals this exactly, so changing it
    /// drops every stored account.
    /// </summary>
    private const string FileHeader = "RALLEVAN-ACCOUNTS 1";

    /// <summary>
    /// Protect and Unprotect must get the same entropy. Changing it makes existing files fail to
    /// decrypt, and Load then returns an empty list.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("FENMETRO saved accounts v1");
    private readonly string _path;
    private readonly ISecretProtector _protector;

    public SavedAccountStore(string path, ISecretProtector protector)
    {
        _path = path;
        _protector = protector;
    }

    public static string DefaultPath
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "FenmeTro", "accounts.dat");
        }
    }

    /// <summary>
    /// A missing file, an unreadable file or failed decryption gives an empty list. Any other
    /// exception propagates.
    /// </summary>
    public IReadOnlyList<SavedAccount> Load()
    {
        try
        {
            var plain = _protector.Unprotect(File.ReadAllBytes(_path), Entropy);
            return Parse(Encoding.UTF8.GetString(plain));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                   System.Security.Cryptography.CryptographicException)
        {
            return [];
        }
    }

    /// <summary>Valida, inserta o actualiza por nombre y guarda. Devuelve null si guardó, o un mensaje de error de validación.</summary>
    public string? AddOrUpdate(string name, string password)
    {
        if (Validate(name, password) is { } error)
        {
            return error;
        }

        var list = Load().ToList();
        // Names match ignoring case, so saving "Bob" over "bob" replaces the entry and keeps the
        // new casing.
        var existing = list.FindIndex(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0)
        {
            list[existing] = new SavedAccount(name, password);
        }
        else if (list.Count >= MaxAccounts)
        {
            return $"Podés guardar hasta {MaxAccounts} cuentas.";
        }
        else
        {
            list.Add(new SavedAccount(name, password));
        }

        Save(list);
        return null;
    }

    public void Remove(string name)
    {
        var list = Load().ToList();
        if (list.RemoveAll(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            Save(list);
        }
    }

    /// <summary>Desplaza la cuenta una posición en el orden según el signo de <paramref name="offset"/> (−1 = arriba, +1 = abajo); ignora fuera de rango.</summary>
    public void Move(string name, int offset)
    {
        var list = Load().ToList();
        var index = list.FindIndex(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        // Math.Sign turns any offset into one step, e.g. offset 5 moves one place down and 0 does
        // nothing.
        var target = index + Math.Sign(offset);
        if (index < 0 || target < 0 || target >= list.Count)
        {
            return;
        }

        (list[index], list[target]) = (list[target], list[index]);
        Save(list);
    }

    public static string Serialize(IEnumerable<SavedAccount> accounts)
    {
        var sb = new StringBuilder(FileHeader).Append('\n');
        foreach (var a in accounts.Take(MaxAccounts))
        {
            // This relies on Validate: neither field can hold '\t' or '\n', so each account stays
            // one line and the first tab splits name from password.
            sb.Append(a.Name).Append('\t').Append(a.Password).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>Inverso de <see cref="Serialize"/> — blob inválido/adulterado se trata como vacío; descarta entradas inválidas individuales.</summary>
    public static IReadOnlyList<SavedAccount> Parse(string content)
    {
        var lines = content.Split('\n');
        if (lines.Length == 0 || lines[0] != FileHeader)
        {
            return [];
        }

        var accounts = new List<SavedAccount>();
        foreach (var line in lines.Skip(1))
        {
            var tab = line.IndexOf('\t');
            // Lines without a tab are skipped, including the empty one after the final '\n'. Lines
            // past the tenth valid account are ignored.
            if (tab < 0 || accounts.Count >= MaxAccounts)
            {
                continue;
            }

            var entry = new SavedAccount(line[..tab], line[(tab + 1)..]);
            if (Validate(entry.Name, entry.Password) is null)
            {
                accounts.Add(entry);
            }
        }

        return accounts;
    }

    // Reglas de formato de usuario y contraseña; se aplican al guardar y al leer.
    public static string? Validate(string name, string password)
    {
        // Names allow '!'..'~' with no space; passwords below also allow space.
        if (string.IsNullOrEmpty(name) || name.Length > 10 || !name.All(c => c is > ' ' and <= '~'))
        {
            return "El usuario debe tener hasta 10 caracteres, sin espacios ni acentos.";
        }

        if (string.IsNullOrEmpty(password) || password.Length > 20 || !password.All(c => c is >= ' ' and <= '~'))
        {
            return "La contraseña debe tener hasta 20 caracteres, sin acentos.";
        }

        return null;
    }

    private void Save(IReadOnlyList<SavedAccount> accounts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var plain = Encoding.UTF8.GetBytes(Serialize(accounts));
        var protectedBytes = _protector.Protect(plain, Entropy);
        // Wipes the plaintext bytes once the encrypted copy exists.
        Array.Clear(plain);

        // Reemplazo atómico a través de un archivo temporal.
        var tempPath = _path + ".tmp";
        // The temp file sits beside the target, so the move stays on one volume and an interrupted
        // write leaves the old file intact.
        File.WriteAllBytes(tempPath, protectedBytes);
        File.Move(tempPath, _path, overwrite: true);
    }
}
