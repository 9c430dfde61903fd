namespace Rosub.Localization;

/// <summary>
/// Română + engleză pentru mesajele plugin-ului. Culture dă limba UI-ului;
/// fără cultură, implicit română.
/// </summary>
public static class L
{
    public static Func<string?>? Culture { get; set; }

    public static bool IsRomanian
    {
        get
        {
            string? culture;
            try { culture = Culture?.Invoke(); }
            catch { culture = null; }
            // A null, blank or throwing Culture selects Romanian. Otherwise any culture starting
            // with "ro" (e.g. "ro-RO") is Romanian and the rest are English.
            return string.IsNullOrWhiteSpace(culture) || culture.Trim().StartsWith("ro", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static string T(string ro, string en) => IsRomanian ? ro : en;
}
