namespace Rosub.Licensing;

/// <summary>Constantele licențierii: versiunea plugin-ului, produsul și adresa serverului de licențe.</summary>
public static class LicenseConfig
{
    /// <summary>Serverul de licențe al vendorului.</summary>
    public const string DefaultBaseUrl = "https://vendor.example/api";

    /// <summary>Produsul pentru care se verifică licența.</summary>
    public const string Product = "jf-rosub";

    /// <summary>Versiunea assembly-ului plugin-ului, de forma "1.0.0".</summary>
    public static string PluginVersion { get; } = typeof(LicenseConfig).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Adresa serverului de licențe: ROSUB_LICENSE_URL când e setată (de exemplu serverul local de test),
    /// altfel cea a vendorului. Se citește la fiecare folosire, fără slash la final.
    /// </summary>
    public static string BaseUrl
    {
        get
        {
            var url = Environment.GetEnvironmentVariable("ROSUB_LICENSE_URL");
            return (string.IsNullOrWhiteSpace(url) ? DefaultBaseUrl : url.Trim()).TrimEnd('/');
        }
    }
}
