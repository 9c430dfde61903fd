using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Rosub.Secrets;

/// <summary>
/// An entry of the encrypted store: how to read it and write it from/to the configuration.
/// </summary>
public sealed record SecretField<TConfig>(
    string Name,
    Func<TConfig, string> Read,
    Action<TConfig, string> Write);

/// <summary>
/// A plugin's secrets, encrypted with AES-GCM under a key derived from a
/// master key file kept in the same folder.
/// </summary>
public sealed class SecretStore
{
    public const string FileName = "secrets.enc.json";
    public const string KeyFileName = "secrets.key";
    private const string Prefix = "v1:";
    private readonly string _folder;
    private readonly string _serverId;
    private readonly string _product;
    private readonly object _lock = new();

    private Dictionary<string, string>? _items;
    private byte[]? _key;

    public SecretStore(string folder, string serverId, string product)
    {
        _folder = folder;
        _serverId = serverId ?? string.Empty;
        _product = product;
    }

    /// <summary>
    /// Fires when a secret cannot be decrypted or the store cannot be read. Optional.
    /// </summary>
    public event Action<string>? Warning;

    private string FilePath => Path.Combine(_folder, FileName);
    private string KeyPath => Path.Combine(_folder, KeyFileName);

    /// <summary>
    /// Decrypted value, or empty string if the entry is missing or undecryptable
    /// (in that case the field looks empty: the secret must be reentered).
    /// </summary>
    public string Get(string name)
    {
        lock (_lock)
        {
            if (!Load().TryGetValue(name, out var stored))
            {
                return string.Empty;
            }

            try
            {
                // The stored form is "v1:" then Base64 of 12-byte nonce, 16-byte tag and
                // ciphertext, so the plaintext length is the blob length minus 28; a 40-byte blob
                // holds 12 bytes of text.
                var blob = Convert.FromBase64String(stored[Prefix.Length..]);
                // A blob shorter than 28 bytes makes this length negative, and the resulting
                // exception is caught below as an undecryptable entry.
                var plain = new byte[blob.Length - 28];
                using var gcm = new AesGcm(Key(), 16);
                gcm.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16),
                    plain, Aad(name));
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception error) when (error is CryptographicException or FormatException or ArgumentException)
            {
                Warning?.Invoke("secretul " + name + " nu se poate decripta (cheia sau id-ul serverului s-a schimbat); reintrodu-l in pagina plugin-ului");
                return string.Empty;
            }
        }
    }

    public bool Has(string name)
    {
        lock (_lock)
        {
            return Load().ContainsKey(name);
        }
    }

    /// <summary>
    /// Names of the stored entries (without revealing their value).
    /// </summary>
    public IReadOnlyList<string> Names()
    {
        lock (_lock)
        {
            return Load().Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        }
    }

    /// <summary>
    /// Encrypts and saves; an empty value deletes the entry.
    /// </summary>
    public void Set(string name, string value)
    {
        lock (_lock)
        {
            var items = Load();
            if (string.IsNullOrEmpty(value))
            {
                // Clearing a missing entry returns without rewriting the file.
                if (!items.Remove(name))
                {
                    return;
                }
            }
            else
            {
                var plain = Encoding.UTF8.GetBytes(value);
                // A fresh random nonce on every write keeps the same key from reusing a nonce
                // across entries or updates.
                var iv = RandomNumberGenerator.GetBytes(12);
                var cipher = new byte[plain.Length];
                var tag = new byte[16];
                using (var gcm = new AesGcm(Key(), 16))
                {
                    gcm.Encrypt(iv, plain, cipher, tag, Aad(name));
                }

                items[name] = Prefix + Convert.ToBase64String([.. iv, .. tag, .. cipher]);
            }

            Save(items);
        }
    }

    private byte[] Aad(string name) => Encoding.UTF8.GetBytes(_product + "|" + name);

    private Dictionary<string, string> Load()
    {
        if (_items is not null)
        {
            return _items;
        }

        var items = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(FilePath))
            {
                var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
                if (parsed is not null)
                {
                    // Entries without the "v1:" prefix are dropped at load and vanish from the
                    // file on the next save.
                    foreach (var kv in parsed.Where(kv => kv.Value is not null && kv.Value.StartsWith(Prefix, StringComparison.Ordinal)))
                    {
                        items[kv.Key] = kv.Value;
                    }
                }
            }
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            // A corrupt file is treated as empty; the next Set rewrites it
            Warning?.Invoke("fisierul secrets.enc.json nu se poate citi: " + error.Message);
        }

        // The result is cached for the life of the store; file changes made by others after the
        // first load are not seen.
        return _items = items;
    }

    private void Save(Dictionary<string, string> items)
    {
        Directory.CreateDirectory(_folder);
        // Write on a temp file, then atomically replace
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(items));
        // Permissions are narrowed on the temporary file before it takes the real name, so the
        // secrets file is never readable by others even briefly.
        Restrict(tmp);
        File.Move(tmp, FilePath, overwrite: true);
        _items = items;
    }

    private byte[] Key()
    {
        if (_key is not null)
        {
            return _key;
        }

        byte[] master;
        if (File.Exists(KeyPath))
        {
            // An existing key file is read as Base64; if it is unreadable the exception reaches
            // the caller, and Get reports it as an undecryptable secret.
            master = Convert.FromBase64String(File.ReadAllText(KeyPath).Trim());
        }
        else
        {
            Directory.CreateDirectory(_folder);
            master = RandomNumberGenerator.GetBytes(32);
            var tmp = KeyPath + ".tmp";
            File.WriteAllText(tmp, Convert.ToBase64String(master));
            Restrict(tmp);
            File.Move(tmp, KeyPath, overwrite: true);
        }

        // The server id is part of the HKDF salt, so the same key file under another server id
        // derives a different key and every stored secret reads as empty.
        return _key = HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            master,
            32,
            Encoding.UTF8.GetBytes(_product + ":" + _serverId),
            Encoding.UTF8.GetBytes("plugin-secrets"));
    }

    private static void Restrict(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Only the owner of the process may read or write the file
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }
}
