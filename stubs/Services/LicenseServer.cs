// SKELETON - to be written
namespace Rosub.Stubs.Services;

public static class LicenseServer
{
    public static void MapLicenseServer(this WebApplication app)
    {
    }
}
