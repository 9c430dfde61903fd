// Stand-in for the remote services the plugin talks to (subs.ro, OpenSubtitles and the license server),
// all served by one small ASP.NET Core app over a data folder (format: StubData.cs).
namespace Rosub.Stubs.Services;

public static class ServicesApp
{
    /// <summary>Builds the replacement app over a data folder, bound to url (port 0 = any free port).</summary>
    public static WebApplication Create(string dataFolder, string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        var data = new StubData(dataFolder);
        app.MapSubsRo(data);
        app.MapOpenSubtitles(data);
        app.MapLicenseServer();
        return app;
    }
}
