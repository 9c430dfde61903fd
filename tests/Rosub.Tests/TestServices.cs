using System.Runtime.CompilerServices;
using Rosub.Stubs.Services;

namespace Rosub.Tests;

/// <summary>
/// The replacements of stubs/Services (subs.ro, OpenSubtitles, the licence server), started once on
/// 127.0.0.1 before any test, over a data folder the tests write; the plugin reaches them through
/// its settings (ROSUB_*_URL).
/// </summary>
public static class TestServices
{
    public static string DataFolder { get; } = Directory.CreateTempSubdirectory("rosub-services-").FullName;

    public static string Url { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Start()
    {
        var app = ServicesApp.Create(DataFolder, "http://127.0.0.1:0");
        app.StartAsync().GetAwaiter().GetResult();
        Url = app.Urls.First();
        Environment.SetEnvironmentVariable("ROSUB_LICENSE_URL", Url);
        Environment.SetEnvironmentVariable("ROSUB_SUBSRO_URL", Url + "/v1.0");
        Environment.SetEnvironmentVariable("ROSUB_OPENSUBTITLES_URL", Url + "/api/v1");
    }
}
