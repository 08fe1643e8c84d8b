/*
 * Starts the plugin host in a mode chosen by the argument count. No arguments calls Run, one
 * argument calls RunStandalone with that path, and more throws. Any exception is traced and
 * printed rather than rethrown, so Main returns normally.
 */
using System;
using Loupedeck;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            var pluginLoader = new PluginHost();

            if (args.Length == 0)
            {
                pluginLoader.Run();
            }
            else
            {
                if (args.Length != 1)
                {
                    throw new ArgumentException("Plugin.exe - Expected one single argument (file path of the plugin to load)");
                }

                String pluginPath = args[0];
                pluginLoader.RunStandalone(pluginPath);
            }
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, "Exception in Main");
            Console.WriteLine(ex);
        }
    }
}
