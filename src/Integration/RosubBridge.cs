namespace Rosub.Integration;

/// <summary>
/// Legătura cu plugin-ul de traducere AI: acesta se abonează din afară la căutările eșuate (doar
/// tipuri din BCL, căci plugin-urile se încarcă în contexte de asamblări separate), apoi cere
/// verdictul și înregistrează subtitrările provizorii prin <c>RosubEngine.Instance</c>.
/// </summary>
public static class RosubBridge
{
    /// <summary>Element și limbă (două litere) pentru care căutarea nu a găsit nimic.</summary>
    public static event Action<Guid, string>? SearchFailed;

    /// <summary>Un plugin AI e abonat.</summary>
    public static bool AiConnected => SearchFailed is not null;

    public static void NotifySearchFailed(Guid itemId, string language)
    {
        foreach (var handler in SearchFailed?.GetInvocationList() ?? [])
        {
            try
            {
                ((Action<Guid, string>)handler)(itemId, language);
            }
            catch
            {
                // eroarea abonatului nu strică o căutare
            }
        }
    }
}
