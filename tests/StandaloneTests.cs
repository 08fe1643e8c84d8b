/*
 * Loads plugin packages in this process with PluginHost, with no service. It sets the private
 * _pluginPath and calls the private LoadPlugin through the reflection helpers, then inspects the
 * loaded plugin and its actions. Package writes a temporary package whose metadata points at a DLL
 * in the test output folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Logi.ActionsSdk;
using Loupedeck;
using Xunit;

public class StandaloneTests
{
    /// <summary>
    /// Climbs four folders from the test output folder to stubs/ExamplePlugin, so it depends on how
    /// deep that output folder lies.
    /// </summary>
    public static readonly String ExamplePackage = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/ExamplePlugin"));

    // What RunStandalone does before it waits for a key.
    private static PluginHost Load(String packageFolder, Boolean expectLoaded = true)
    {
        var host = new PluginHost();
        host.SetFieldValue("_pluginPath", packageFolder);
        Assert.Equal(expectLoaded, (Boolean)host.InvokeMethod("LoadPlugin"));
        return host;
    }

    private static Object LoadedPlugin(PluginHost host) => typeof(PluginHost).GetField("_plugin", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host);

    private static String Package(String pluginFileName)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        if (pluginFileName != null)
        {
            Directory.CreateDirectory(Path.Combine(folder, "metadata"));
            File.WriteAllText(Path.Combine(folder, "metadata", "LoupedeckPackage.yaml"),
                $"name: Bare\npluginFileName: {pluginFileName}\npluginFolderWin: {AppContext.BaseDirectory}\npluginFolderMac: {AppContext.BaseDirectory}\n");
        }
        return folder;
    }

    [Fact]
    public void LoadsThePackagesPluginAndItsActions()
    {
        var host = Load(ExamplePackage);

        Assert.Equal("Example", host.PluginName);
        Assert.Equal("ExamplePlugin", LoadedPlugin(host).GetType().Name);
        Assert.Equal(new[] { "Counter", "Hello", "ResetCounter" }, host.PluginActions.Select(action => action.Name).OrderBy(name => name));
        var reset = Assert.IsType<RotateResetPressAction>(host.PluginActions.Single(action => action.Name == "ResetCounter"));
        Assert.Equal("Counter", reset.AdjustmentName);
        // The reset becomes its own press action that knows which adjustment it resets.
        Assert.True(reset.IsPressAction());
    }

    [Fact]
    public void CreatesTheDefaultPluginWhenThePackageHasNoSubclass()
    {
        // ActionsSdk.dll holds only the base classes and no Plugin subclass, so the default Plugin
        // is expected.
        var host = Load(Package("ActionsSdk.dll"));

        Assert.Equal(typeof(Plugin), LoadedPlugin(host).GetType());
        Assert.Empty(host.PluginActions);
    }

    [Fact]
    public void RefusesAPackageWithoutMetadataOrDll()
    {
        Load(Package(null), expectLoaded: false);
        // A package without metadata, and one naming a DLL that does not exist, must both make
        // LoadPlugin return false.
        Load(Package("Missing.dll"), expectLoaded: false);
    }
}
