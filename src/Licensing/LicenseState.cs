using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Rosub.Licensing;

/// <summary>Starea licenței pe acest server, păstrată ca JSON în folderul de date al plugin-ului.</summary>
public sealed class LicenseState
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string? LicenseKey { get; set; }
    public string? Kind { get; set; }

    /// <summary>Ultimul obiect "license" primit de la server; "status" spune trial, active, past_due etc.</summary>
    public JsonObject? License { get; set; }

    public string[] Products { get; set; } = Array.Empty<string>();
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? GraceUntil { get; set; }
    public DateTimeOffset? UpdatesUntil { get; set; }
    public DateTimeOffset? LastCheckAt { get; set; }
    public DateTimeOffset? LastCheckOkAt { get; set; }
    public string? LastError { get; set; }

    /// <summary>Pagina de plată a unui checkout început și neîncheiat.</summary>
    public string? CheckoutUrl { get; set; }

    /// <summary>Tokenul cu care se ridică cheia după plată sau după confirmarea trial-ului.</summary>
    public string? ClaimToken { get; set; }

    public string? LatestVersion { get; set; }
    public bool LatestDownloadAllowed { get; set; }
    public string? LatestReason { get; set; }

    /// <summary>Versiunea care rulează și pe care serverul a spus că licența nu o acoperă.</summary>
    public string? LockedRunning { get; set; }

    public string? RollbackVersion { get; set; }
    public bool RollbackAllowed { get; set; }
    public string? RollbackUrl { get; set; }
    public string? UpgradeUrl { get; set; }
    public bool AutoSendLogs { get; set; }
    public DateTimeOffset? LastLogUploadAt { get; set; }

    /// <summary>
    /// A missing, unreadable or corrupt file yields an empty state (no key), so damage can only
    /// close the gate, never open it.
    /// </summary>
    public static LicenseState Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var state = JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(path), Json);
                if (state != null)
                {
                    return state;
                }
            }
        }
        catch
        {
            // stare coruptă: pornim fără licență
        }

        return new LicenseState();
    }

    /// <summary>Scrie într-un fișier temporar și îl mută peste cel vechi, ca RosubState.Save.</summary>
    public void Save(string path)
    {
        var json = JsonSerializer.Serialize(this, Json);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
    }
}
