/*
 * Decides whether the full features may run by asking the shared client to evaluate the licence,
 * and turns a closed gate into a bilingual reason text. Until Client is set, the gate stays
 * closed.
 */
using Rosub.Localization;

namespace Rosub.Licensing;

/// <summary>
/// Poarta licenței: funcțiile complete (descărcare automată, backfill, provider, rulare manuală) merg
/// doar în Trial, Active sau PastDue.
/// </summary>
public static class LicenseGate
{
    /// <summary>Clientul acestui server; îl setează LicenseEntryPoint.</summary>
    public static LicenseClient? Client { get; set; }

    /// <summary>
    /// With no client set, this is false.
    /// </summary>
    public static bool AllowsFull => Client?.AllowsFull ?? false;

    /// <summary>De ce poarta e închisă; gol când e deschisă.</summary>
    public static string Reason => ReasonFor(Client);

    /// <summary>Aruncă InvalidOperationException cu motivul când poarta e închisă.</summary>
    public static void Require()
    {
        // Reason and Require share one rule: an empty text means the gate is open, and any other
        // text is the message thrown.
        var reason = ReasonFor(Client);
        if (reason.Length > 0)
        {
            throw new InvalidOperationException(reason);
        }
    }

    private static string ReasonFor(LicenseClient? client)
    {
        if (client == null)
        {
            // A client that has not been set still yields a text, so Require throws before
            // licensing starts.
            return L.T("Licențierea nu a pornit încă.", "Licensing has not started yet.");
        }

        // cause is read only for modes that the switch does not name: "offline" picks the
        // connection message, and any other value picks the expired one.
        var mode = client.Evaluate(out var cause);
        return mode switch
        {
            LicenseMode.Trial or LicenseMode.Active or LicenseMode.PastDue => string.Empty,
            LicenseMode.None => L.T("Rosub are nevoie de o licență: pornește perioada de probă sau activează o cheie în pagina Licență.",
                "Rosub needs a licence: start the trial or activate a key on the License page."),
            LicenseMode.Pending => L.T("Licența așteaptă confirmarea plății sau a perioadei de probă.",
                "The licence is waiting for the payment or the trial to be confirmed."),
            LicenseMode.Locked => L.T($"Licența nu acoperă versiunea {LicenseConfig.PluginVersion} care rulează; revino la o versiune acoperită sau reînnoiește licența.",
                $"The licence does not cover the running version {LicenseConfig.PluginVersion}; roll back to a covered version or renew the licence."),
            _ when cause == "offline" => L.T("Licența nu a mai putut fi verificată de prea mult timp; verifică legătura cu serverul de licențe.",
                "The licence could not be checked for too long; check the connection to the licence server."),
            _ => L.T("Licența a expirat sau nu mai este valabilă; reînnoiește-o în pagina Licență.",
                "The licence has expired or is no longer valid; renew it on the License page."),
        };
    }
}
