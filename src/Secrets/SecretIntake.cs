namespace Rosub.Secrets;

using System;
using System.Collections.Generic;

/// <summary>
/// Predarea unui hash cu secrete dintr-un formular de configurare.
///
/// Un camp cu valoare scrisa inlocuieste secretul din <see cref="SecretStore"/>
/// si se goleste in obiectul de configurare (sa nu mai ajunga in config.xml).
/// Un camp gol nu sterge nimic; stergerea e doar o cerere explicita, trecuta
/// in lista separata <c>SecretsClear</c> (argumentul <c>clear</c>).
/// </summary>
public static class SecretIntake
{
    /// <returns>
    /// <c>(Changed, Marker)</c> — <c>Changed</c> doar daca s-a
    /// schimbat ceva in magazie; <c>Marker</c> e lista numelor ce au deja
    /// valoare, ca UI-ul sa afiseze un indiciu "exista deja" fara continut.
    /// </returns>
    public static (bool Changed, string Marker) Absorb<TConfig>(
        TConfig config,
        SecretStore store,
        IEnumerable<SecretField<TConfig>> fields,
        string? clear = null)
    {
        // Only the return flag tracks store changes; config edits such as blanking a null field do
        // not count.
        var changed = false;
        var cleared = (clear ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var field in fields)
        {
            // A whitespace-only value trims to empty and is treated like an empty field, so it
            // never overwrites the stored secret.
            var value = field.Read(config)?.Trim();
            if (!string.IsNullOrEmpty(value))
            {
                store.Set(field.Name, value);
                // The written value is blanked right after storing it, so the secret stays only in
                // the store and not in the configuration object.
                field.Write(config, string.Empty);
                changed = true;
            }
            else if (Array.Exists(cleared, n => string.Equals(n, field.Name, StringComparison.Ordinal)))
            {
                store.Set(field.Name, null);
                changed = true;
            }

            // Null fields become empty strings so every secret field reads as empty after this
            // call.
            if (field.Read(config) is null)
            {
                field.Write(config, string.Empty);
            }
        }

        // Marker lists every name the store holds, not only those of the given fields.
        return (changed, string.Join(",", store.Names()));
    }
}
