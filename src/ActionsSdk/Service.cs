/*
 * Holds the models for a plugin package: its metadata, read from the package's YAML file, and the
 * path of its plugin file for the current OS. It also holds records shaped like the Result of the
 * GetActionList, GetActionText and GetActionImage replies that the service tests read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Loupedeck.Service
{
    public class LibraryPackageMetadata
    {
        public String Name { get; set; }

        // Reads metadata/LoupedeckPackage.yaml of a package folder.
        public static Boolean TryReadFromDirectory<T>(String directory, out T metadata) where T : LibraryPackageMetadata
        {
            try
            {
                var yaml = File.ReadAllText(Path.Combine(directory, "metadata", "LoupedeckPackage.yaml"));
                // Keys are camelCase, so pluginFileName fills PluginFileName. Keys without a
                // matching property are ignored instead of failing.
                metadata = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build().Deserialize<T>(yaml);
                // An empty file gives null, which returns false just as a read failure does.
                return metadata != null;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Package metadata failed to be read from '" + directory + "'.");
                metadata = null;
                return false;
            }
        }
    }

    public class PluginLibraryPackageMetadata : LibraryPackageMetadata
    {
        public String PluginFileName { get; set; }
        public String PluginFolderWin { get; set; }
        public String PluginFolderMac { get; set; }

        public String GetPluginFilePath(String directory)
            => Path.GetFullPath(Path.Combine(directory, OperatingSystem.IsMacOS() ? this.PluginFolderMac : this.PluginFolderWin, this.PluginFileName));
    }

    public record RemotePluginCommandModel(String Name, String DisplayName, String Description, String GroupName);

    public record RemotePluginAdjustmentModel(String Name, String DisplayName, String Description, String GroupName, Object Parameters);

    public class RemotePluginActionListModel
    {
        public List<RemotePluginCommandModel> Commands { get; set; }
        public List<RemotePluginAdjustmentModel> Adjustments { get; set; }
    }

    public record TextHolder<T>(T Text);

    public record ImageHolder<T>(T Image);
}
