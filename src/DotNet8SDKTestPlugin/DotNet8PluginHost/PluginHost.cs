/*
 * Loads one plugin assembly into this process, makes its actions available by name, and keeps it
 * running until asked to stop. Run reads the plugin name, path, service URI and token from
 * environment variables and starts the message handler and WebSocket client. LoadPlugin then reads
 * the package metadata, loads the DLL, creates the Plugin instance and registers its actions.
 * Callbacks placed in each action forward text and image changes to the handler. After polling for
 * a stop signal or the named mutex, Run unloads the actions and the plugin and then closes the
 * connection; RunStandalone loads the plugin with no connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sentry;
using Logi.ActionsSdk;
using Loupedeck;
using Loupedeck.Service;
using Environment = System.Environment;
using Plugin = Logi.ActionsSdk.Plugin;
using PluginAction = Logi.ActionsSdk.PluginAction;
using PluginLog = Logi.ActionsSdk.PluginLog;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

internal class PluginHost
{
    /// <summary>
    /// Registered actions keyed by action Name; assigning through the indexer means a later action
    /// with the same name replaces the earlier one.
    /// </summary>
    private DictionaryNoCase<PluginAction> _actionsByName;

    /// <summary>
    /// Per-plugin log file, created only when the plugin name variable is set; while it is null,
    /// log output goes to Tracer instead and plugin log messages are dropped.
    /// </summary>
    private PluginLogFile _log = null;
    /// <summary>
    /// Named mutex shared across processes; Run also polls it as a second way to end its wait loop.
    /// </summary>
    private Mutex _instance;

    private ActionsMessageHandler _serviceHandler;
    private DuplexWebSocketClient _webSocketClient;
    /// <summary>
    /// Created signaled and only reset inside Run just before the wait loop, so OnStopPlugin ends
    /// the loop whether it is called before or after that point.
    /// </summary>
    private readonly ManualResetEvent _closingEvent;

    private String _pluginPath;
    private PluginLibraryPackageMetadata _package;
    private Assembly _pluginAssembly;
    private String _pluginName;
    private Plugin _plugin;

    public List<PluginAction> PluginActions => _actionsByName.Values.ToList();

#region Public interface

    /// <summary>
    /// Scans the plugin assembly for concrete PluginAction subclasses and registers each one that
    /// constructs and loads. It must run after CreatePlugin, because every action receives _plugin
    /// and _plugin.Log. An action that is neither a press action nor a rotate action is loaded but
    /// not stored.
    /// </summary>
    private void LoadActions()
    {
        // Clears any previous set so that reloading starts from an empty dictionary.
        UnloadActions();

        // Reused across loop iterations to hold the current rotate action when it also supports
        // reset.
        var pluginRotateActionWithReset = default(PluginRotateActionWithReset);

        var pluginBaseClassName = typeof(PluginAction).FullName;

        foreach (var type in _pluginAssembly.GetTypes())
        {
            // Only instantiable types qualify; the base class is matched by full name through
            // IsInheritedFrom.
            if (type.IsClass == true && type.IsAbstract == false && type.IsInterface == false && type.IsInheritedFrom(pluginBaseClassName) == true)
            {
                this.LogTrace("New action type '" + type.Name + "'.");

                // The try sits inside the loop, so a type that throws is logged and skipped and
                // the remaining types still load.
                try
                {
                    var instance = default(PluginAction);
                    // Works as a breakable block rather than a loop: every path ends in a break,
                    // so each type is processed once.
                    while (true)
                    {
                        if ((instance = Activator.CreateInstance(type) as PluginAction) == null)
                        {
                            LogError("Plugin action '" + type.FullName + "' failed to be constructed.");
                            break;
                        }

                        // The change handlers are written into fields by name through reflection,
                        // so the action's notifications reach this host's OnActionTextChanged and
                        // OnActionImageChanged.
                        instance.SetFieldValue("__actionTextChangedHandler", (Action<String, String>)this.OnActionTextChanged);
                        instance.SetFieldValue("__actionImageChangedHandler", (Action<String, String>)this.OnActionImageChanged);

                        instance.SetPropertyValue("Plugin", _plugin);
                        instance.SetPropertyValue("Log", _plugin.Log);

                        // Load returns a Boolean; on false the action is dropped and is never
                        // added to the dictionary.
                        if ((Boolean)instance.InvokeMethod("Load") == false)
                        {
                            LogError("Plugin action '" + type.FullName + "' failed to load.");
                            break;
                        }

                        if (instance.IsPressAction() == true)
                        {
                            if (instance is PluginPressAction pressAction)
                            {
                                _actionsByName[pressAction.Name] = pressAction;
                            }
                            else
                            {
                                LogError("Plugin press action '" + type.FullName + "' failed to be casted.");
                            }
                            break;
                        }

                        if (instance.IsRotateAction() == true)
                        {
                            if (instance is PluginRotateAction rotateAction)
                            {
                                _actionsByName[rotateAction.Name] = rotateAction;

                                // A rotate action that also supports reset gets a companion press
                                // action, stored under that companion's own Name, so it can be
                                // triggered like any press action.
                                if ((pluginRotateActionWithReset = (rotateAction as PluginRotateActionWithReset)) != null)
                                {
                                    var resetAction = new RotateResetPressAction(pluginRotateActionWithReset);
                                    _actionsByName[resetAction.Name] = resetAction;
                                }
                            }
                            else
                            {
                                LogError("Plugin rotate action '" + type.FullName + "' failed to be casted.");
                            }
                            break;
                        }
                        // Reached only when the action is neither a press action nor a rotate
                        // action.
                        break;
                    }
                }
                catch (Exception e)
                {
                    LogError(e, "Plugin action '" + type?.FullName + "' failed to be loaded.");
                }
            }
        }
        LogTrace("Loaded '" + _actionsByName.Count + "' actions.");
    }

    /// <summary>
    /// Calls Unload on every loaded action and then empties the dictionary.
    /// </summary>
    private void UnloadActions()
    {
        //Unload all actions and reset set
        foreach (var action in _actionsByName.Values)
        {
            // Reset companions are built by this host around a rotate action and never had Load
            // called; only the wrapped rotate action receives Unload.
            if ((action is RotateResetPressAction) == true)
            {
                continue;
            }
            action.InvokeMethod("Unload");
        }
        _actionsByName.Clear();
    }

#endregion
#region PluginActions

    /// <summary>
    /// Does nothing when the name is unknown or belongs to a rotate action.
    /// </summary>
    public void ExecutePressAction(String actionName, String parameter)
    {
        if (_actionsByName.TryGetValue(actionName, out var action) == true)
        {
#pragma warning disable CS0618 // Type or member is obsolete
            if (action is PluginPressAction pressAction)
            {
                pressAction.Execute();
            }
#pragma warning restore CS0618 // Type or member is obsolete
        }
    }

    /// <summary>
    /// Passes diff to the action unchanged; an unknown name or a press action is ignored.
    /// </summary>
    public void ExecuteRotateAction(String actionName, String parameter, Int32 diff)
    {
        if (_actionsByName.TryGetValue(actionName, out var action) == true)
        {
#pragma warning disable CS0618 // Type or member is obsolete
            if (action is PluginRotateAction rotateAction)
            {
                rotateAction.Execute(diff);
            }
#pragma warning restore CS0618 // Type or member is obsolete
        }
    }

    /// <summary>
    /// Returns null for an unknown name; otherwise it returns the action's text, falling back to
    /// DisplayName when the text proxy yields null.
    /// </summary>
    public String GetActionText(String actionName, String parameter)
    {
        return _actionsByName.TryGetValue(actionName, out var action) == true ? action.GetTextProxy() ?? action.DisplayName : null;
    }

    /// <summary>
    /// Injected into every action. The null check means changes are ignored when no handler exists,
    /// as in standalone mode or after StopWebSocketClient.
    /// </summary>
    private void OnActionTextChanged(String actionName, String parameter)
    {
        _serviceHandler?.SendActionTextChanged(actionName, parameter);
    }

    /// <summary>
    /// Returns null when no action is registered under the name.
    /// </summary>
    public Byte[] GetActionImage(String actionName, String parameter)
    {
        return _actionsByName.TryGetValue(actionName, out var action) == true ? action.GetImageProxy() : null;
    }

    private void OnActionImageChanged(String actionName, String parameter)
    {
        _serviceHandler?.SendActionImageChanged(actionName, parameter);
    }

#endregion

    public String PluginName
    {
        get => _pluginName;
        private set => _pluginName = value;
    }

    public PluginHost()
    {
        _actionsByName = new DictionaryNoCase<PluginAction>();

        _closingEvent = new ManualResetEvent(true);
    }

    public void Run()
    {
        try
        {
            LogTrace("Service started");

            var acquired = false;
            try
            {
                try
                {
                    // createdNew reports whether this call created the mutex. The 1000 ms WaitOne
                    // that follows tries to take ownership.
                    _instance = new Mutex(false, @"Local\{LP_ACTIONSSDK_APPLICATIONGUID}_PLUGINHOST", out var createdNew);

                    acquired = _instance.WaitOne(1000, false);

                    // Run ends here when the mutex was newly created or was acquired within the
                    // wait. The finally block still releases it in the acquired case.
                    if (createdNew || acquired)
                    {
                        LogTrace("Current instance exists already. Duplicated process won't communicate with the service.");
                        return;
                    }
                }
                catch (AbandonedMutexException)
                {
                    acquired = true; // Doesn't mean abandonments prevent ownership
                }

                // The name read here is only used to open the log file; LoadPlugin later replaces
                // it with the name from the package metadata.
                _pluginName = Environment.GetEnvironmentVariable("LP_ACTIONSSDK_PLUGINNAME");

                _pluginPath = Environment.GetEnvironmentVariable("LP_ACTIONSSDK_PLUGINPATH");

                var uri = Environment.GetEnvironmentVariable("LP_ACTIONSSDK_URI");

                var wsSecurityToken = Environment.GetEnvironmentVariable("LP_ACTIONSSDK_WSSECURITYTOKEN");

                if (String.IsNullOrEmpty(_pluginName) == false)
                {
                    LogTrace("Single plugin logging started for " + _pluginName);

                    _log = new PluginLogFile(_pluginName);
                }

                // The handler and client are started before the plugin loads, so the handler
                // already exists when actions are created and when a load failure must be
                // reported.
                if (StartWebSocketClient(uri) == false)
                {
                    return;
                }

                // On failure the connection is told to fail before returning.
                if (LoadPlugin() == false)
                {
                    _serviceHandler.FailConnection();
                    return;
                }

                // Connection setup with the security token runs on a separate task, so this thread
                // can go straight on to the wait loop.
                Helpers.StartNewTask(() => _serviceHandler.InitConnection(wsSecurityToken));

                LogTrace("Resetting plugin host '" + _pluginName + "'.");

                _closingEvent.Reset();

                // Wait to closing event or instance mutex is released
                while (_closingEvent.WaitOne(100) == false && _instance.WaitOne(0) == false) { } // WaitAny with a named mutex is Windows-only

                LogTrace($"WaitHandle of closing <{_closingEvent.WaitOne(0)}> or instance <{_instance.WaitOne(0)}>.");

                // Actions and the plugin are unloaded while the connection is still open; the
                // client is stopped only afterwards.
                UnloadPlugin();

                StopWebSocketClient();
            }
            finally
            {
                // Only release a mutex this thread owns; releasing one it does not own throws.
                if (acquired == true)
                {
                    _instance.ReleaseMutex();
                }
            }
            LogTrace("Leaving PluginHost Run function.");
        }
        catch (Exception e)
        {
            LogError(e, "Failed to run plugin host.");
        }
    }

    /// <summary>
    /// Returns false, so Run stops, if the handler fails to start or the client fails to connect to
    /// uri.
    /// </summary>
    private Boolean StartWebSocketClient(String uri)
    {
        LogTrace($"Starting WebSocket client connecting '{uri}'.");

        _serviceHandler = new ActionsMessageHandler(this);

        if (_serviceHandler.Start() == false)
        {
            return false;
        }

        _webSocketClient = new DuplexWebSocketClient(_serviceHandler, true);
        return _webSocketClient.Connect(uri);
    }

    /// <summary>
    /// Disconnects the client before stopping the handler and clears both references. Pending
    /// action change callbacks then see a null handler and do nothing.
    /// </summary>
    private Boolean StopWebSocketClient()
    {
        LogTrace("Stopping WebSocket client.");

        _webSocketClient.Disconnect();
        _webSocketClient = null;

        _serviceHandler.Stop();
        _serviceHandler = null;

        return true;
    }

    /// <summary>
    /// Signals the closing event that Run polls every 100 ms.
    /// </summary>
    public void OnStopPlugin()
    {
        _closingEvent.Set();
    }

    /// <summary>
    /// Each log helper writes to the plugin log file when one exists, otherwise to Tracer, and
    /// always echoes to the console.
    /// </summary>
    private void LogTrace(String log)
    {
        if (_log != null)
        {
            _log.Info(log);
        }
        else
        {
            Tracer.Trace(log);
        }

        Console.WriteLine(log);
    }
    private void LogWarning(String log)
    {
        if (_log != null)
        {
            _log.Warning(log);
        }
        else
        {
            Tracer.Warning(log);
        }

        Console.WriteLine(log);
    }
    private void LogError(String log)
    {
        if (_log != null)
        {
            _log.Error(log);
        }
        else
        {
            Tracer.Error(log);
        }

        Console.WriteLine(log);
    }
    private void LogError(Exception ex, String message)
    {
        if (_log != null)
        {
            _log.Error(ex, message);
        }
        else
        {
            Tracer.Error(ex, message);
        }

        // Console form is message, a dash, the exception type name, a colon and the exception
        // message, for example "Failed to run plugin host.-IOException: ..." .
        Console.WriteLine(new StringBuilder().Append(message).Append("-").Append(ex.GetType().Name).Append(": ").Append(ex.Message));
    }

    /// <summary>
    /// Returns false at the first failing step: metadata, DLL presence, assembly load, or plugin
    /// creation and Load. Actions are loaded only after all of these succeed.
    /// </summary>
    private Boolean LoadPlugin()
    {
        LogTrace("Loading plugin '" + _pluginName + "' from '" + _pluginPath + "'.");

        if (LibraryPackageMetadata.TryReadFromDirectory<PluginLibraryPackageMetadata>(_pluginPath, out _package) == false)
        {
            LogError("Plugin package failed to be loaded from '" + _pluginPath + "'.");
            return false;
        }

        // From here on the package's name is used for logging and is passed to the plugin
        // constructor.
        _pluginName = _package.Name;

        var pluginFilePath = _package.GetPluginFilePath(_pluginPath);

        if (IoHelpers.FileExists(pluginFilePath) == false)
        {
            LogError("Plugin DLL file '" + pluginFilePath + "' does not exists.");
            return false;
        }

        try
        {
            _pluginAssembly = Assembly.LoadFile(pluginFilePath);
        }
        catch (Exception ex)
        {
            LogError(ex, "Failed to load assembly as plugin from '" + pluginFilePath + "'.");

            return false;
        }

        if (CreatePlugin() == false)
        {
            return false;
        }

        LoadActions();
        LogTrace("Loaded actions of plugin '" + _pluginName + "'.");
        LogTrace("Plugin successfully loaded.");
        return true;
    }

    /// <summary>
    /// Unloads the actions before the plugin, because every action was given a reference to the
    /// plugin.
    /// </summary>
    private Boolean UnloadPlugin()
    {
        LogTrace("Unloading plugin.");

        LogTrace("Unloading actions of plugin " + _pluginName + ".");

        UnloadActions();

        _plugin.InvokeMethod("Unload");

        _plugin = null;

        LogTrace("Plugin unloaded " + _pluginName + ".");
        return true;
    }

    /// <summary>
    /// Creates the plugin instance and calls its Load method, returning that method's result, or
    /// false when no instance could be created.
    /// </summary>
    private Boolean CreatePlugin()
    {
        Plugin CreatePluginInstance()
        {
            // The plugin's log is built through a non-public constructor and given WritePluginLog,
            // so plugin log calls end up in this host's log file.
            var pluginLog = typeof(PluginLog).CreateInstanceUsingNonPublicConstructor(new Object[] { (Action<Int32, Exception, String>)WritePluginLog });
            var argumentsPlugin = new Object[] { _pluginName, Helpers.GetLoupedeckDataDirectory(), _pluginPath, pluginLog };

            var pluginBaseClassName = typeof(Plugin).FullName;

            foreach (var type in _pluginAssembly.GetTypes())
            {
                if (type.IsClass == false || type.IsAbstract == true || type.IsInterface == true || type.IsInheritedFrom(pluginBaseClassName) == false)
                {
                    continue;
                }

                LogTrace("Creating plugin '" + type.Name + "'.");

                // The first qualifying type that constructs as a Plugin wins. When a type does
                // not, the failure is logged and the search continues with the next type.
                if (type.CreateInstanceUsingNonPublicConstructor(argumentsPlugin) is Plugin plugin)
                {
                    return plugin;
                }

                LogError("Plugin failed to be created from '" + type.FullName + "'.");
            }
            LogTrace("No custom plugin type found, creating default plugin class.");
            // Used when the assembly contains no constructible subclass; the base Plugin is built
            // with the same arguments.
            return typeof(Plugin).CreateInstanceUsingNonPublicConstructor(argumentsPlugin) as Plugin;
        }

        _plugin = CreatePluginInstance();

        if (_plugin != null)
        {
            return (Boolean)_plugin.InvokeMethod("Load");
        }
        return false;
    }

    /// <summary>
    /// The integer type is cast straight to TraceType, so the plugin log and TraceType have to
    /// share the same numbering.
    /// </summary>
    private void WritePluginLog(Int32 type, Exception ex, String message)
    {
        _log?.Trace((TraceType)type, ex, message);
    }

#region Standalone Instance
    /// <summary>
    /// Loads the plugin and its actions without the mutex or a WebSocket connection, so change
    /// notifications are dropped. It then blocks until a key is pressed.
    /// </summary>
    public void RunStandalone(String pluginPath)
    {
        _pluginPath = pluginPath;

        LoadPlugin();
        Console.WriteLine("Press any key to exit.");
        Console.ReadKey(true);
    }
#endregion

}
