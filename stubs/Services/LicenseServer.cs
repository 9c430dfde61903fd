// Stand-in for the licence server of the plugin's vendor (LicenseConfig.DefaultBaseUrl in the plugin,
// reached here through ROSUB_LICENSE_URL or the base URL given to LicenseClient). It always refuses:
// every licence request gets HTTP 403 {"status":"refused","message":...}; it never grants a trial,
// a key, a claim or a download.
namespace Rosub.Stubs.Services;

/// <summary>The always-refusing licence server: POST {base}/license/{action} with base "" or "/api".</summary>
public static class LicenseServer
{
    public const string RefusalMessage =
        "This licence server stand-in refuses every request: it grants no trial, key, claim or download.";

    public static void MapLicenseServer(this WebApplication app)
    {
        foreach (var prefix in new[] { "/license", "/api/license" })
        {
            app.Map(prefix + "/{**action}", () =>
                Results.Json(new { status = "refused", message = RefusalMessage }, statusCode: StatusCodes.Status403Forbidden));
        }
    }
}
