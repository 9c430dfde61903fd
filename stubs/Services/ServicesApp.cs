// SKELETON - to be written
namespace Rosub.Stubs.Services;

public static class ServicesApp
{
    /// <summary>Builds the replacement app over a data folder, bound to url (port 0 = any free port).</summary>
    public static WebApplication Create(string dataFolder, string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.MapLicenseServer();
        return app;
    }
}
