// Plain stand-ins for Jellyfin's IApplicationPaths (every folder under one data folder) and
// IXmlSerializer (System.Xml.Serialization), so the plugin is constructed and keeps its XML
// configuration as in Jellyfin.
using System.Xml.Serialization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Serialization;

namespace Rosub.Stubs.Jellyfin;

public sealed class ApplicationPaths : IApplicationPaths
{
    public ApplicationPaths(string dataFolder)
    {
        ProgramDataPath = Path.GetFullPath(dataFolder);
        Directory.CreateDirectory(PluginConfigurationsPath);
        Directory.CreateDirectory(TempDirectory);
    }

    public string ProgramDataPath { get; }

    public string WebPath => Path.Combine(ProgramDataPath, "web");

    public string ProgramSystemPath => AppContext.BaseDirectory;

    public string DataPath => Path.Combine(ProgramDataPath, "data");

    public string ImageCachePath => Path.Combine(CachePath, "images");

    public string PluginsPath => Path.Combine(ProgramDataPath, "plugins");

    public string PluginConfigurationsPath => Path.Combine(PluginsPath, "configurations");

    public string LogDirectoryPath => Path.Combine(ProgramDataPath, "log");

    public string ConfigurationDirectoryPath => Path.Combine(ProgramDataPath, "config");

    public string SystemConfigurationFilePath => Path.Combine(ConfigurationDirectoryPath, "system.xml");

    public string CachePath => Path.Combine(ProgramDataPath, "cache");

    public string TempDirectory => Path.Combine(ProgramDataPath, "temp");

    public string VirtualDataPath => DataPath;

    public string TrickplayPath => Path.Combine(DataPath, "trickplay");

    public string BackupPath => Path.Combine(DataPath, "backups");

    /// <summary>
    /// This stub does nothing here, whereas Jellyfin's version checks the paths and throws when one
    /// is unusable.
    /// </summary>
    public void MakeSanityCheckOrThrow()
    {
    }

    /// <summary>
    /// The stub only creates the folder and ignores markerName and recursive. Jellyfin also checks
    /// for a marker file of that name and writes it.
    /// </summary>
    public void CreateAndCheckMarker(string path, string markerName, bool recursive = false) => Directory.CreateDirectory(path);
}

public sealed class XmlSerializerStandIn : IXmlSerializer
{
    public object? DeserializeFromStream(Type type, Stream stream) => new XmlSerializer(type).Deserialize(stream);

    public void SerializeToStream(object obj, Stream stream) => new XmlSerializer(obj.GetType()).Serialize(stream, obj);

    public void SerializeToFile(object obj, string file)
    {
        using var stream = File.Create(file);
        SerializeToStream(obj, stream);
    }

    public object? DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return DeserializeFromStream(type, stream);
    }

    public object? DeserializeFromBytes(Type type, byte[] buffer) => DeserializeFromStream(type, new MemoryStream(buffer));
}
