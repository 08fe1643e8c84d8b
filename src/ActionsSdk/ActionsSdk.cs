/*
 * Defines the types a plugin package builds on: a Plugin holding its name, folders and log, and
 * action classes for presses, rotations and rotations with a reset. Each action class sets its
 * PluginActionType flags in its constructor. Subclasses fill in the names and override Execute,
 * GetText and GetImage. Outside code reads the protected GetText and GetImage through the public
 * proxy methods. An action reports its own changes through ActionTextChanged and
 * ActionImageChanged, which call two private handler fields if they are set.
 */
using System;
using Loupedeck;

namespace Logi.ActionsSdk
{
    // The plugin of a package; the host creates a plugin's own subclass, else this default one.
    public class Plugin
    {
        /// <summary>
        /// The constructor is protected, so code outside a subclass can create a Plugin only
        /// through reflection with non-public binding, as CreateInstanceUsingNonPublicConstructor
        /// does.
        /// </summary>
        protected Plugin(String name, String dataDirectory, String pluginDirectory, PluginLog log)
        {
            this.Name = name;
            this.DataDirectory = dataDirectory;
            this.PluginDirectory = pluginDirectory;
            this.Log = log;
        }

        public String Name { get; }
        public String DataDirectory { get; }
        public String PluginDirectory { get; }
        public PluginLog Log { get; }

        /// <summary>
        /// The defaults report a successful load and unload nothing, so a subclass overrides only
        /// what it needs.
        /// </summary>
        protected virtual Boolean Load() => true;

        protected virtual void Unload()
        {
        }
    }

    public class PluginLog
    {
        /// <summary>
        /// Receives the TraceType as an integer, the exception or null, and the message. PluginLog
        /// only forwards these, so whoever builds it with the internal constructor decides where
        /// lines go.
        /// </summary>
        private readonly Action<Int32, Exception, String> _write;

        internal PluginLog(Action<Int32, Exception, String> write) => this._write = write;

        public void Info(String message) => this._write((Int32)TraceType.Info, null, message);
        public void Warning(String message) => this._write((Int32)TraceType.Warning, null, message);
        public void Error(String message, Exception ex = null) => this._write((Int32)TraceType.Error, ex, message);
    }

    [Flags]
    public enum PluginActionType
    {
        Command = 0x01,
        Adjustment = 0x02,
        HasReset = 0x04,
        /// <summary>
        /// Reset is 0x08 | 0x01 = 0x09, so HasFlag(Command) is also true for a reset.
        /// </summary>
        Reset = 0x08 | Command
    }

    public abstract class PluginAction
    {
#pragma warning disable CS0649 // set by the host
        /// <summary>
        /// Both handlers take the action name and a second string, which ActionTextChanged and
        /// ActionImageChanged always pass as String.Empty.
        /// </summary>
        private Action<String, String> __actionTextChangedHandler;
        private Action<String, String> __actionImageChangedHandler;
#pragma warning restore CS0649

        public String Name { get; protected set; }
        public String DisplayName { get; protected set; }
        public String Description { get; protected set; }
        public String GroupName { get; protected set; }
        public PluginActionType ActionType { get; protected set; }

        public Plugin Plugin { get; private set; }
        public PluginLog Log { get; private set; }

        protected virtual Boolean Load() => true;

        protected virtual void Unload()
        {
        }

        protected virtual String GetText() => null;

        protected virtual Byte[] GetImage() => null;

        /// <summary>
        /// The proxies give null unless the subclass overrides GetText or GetImage.
        /// </summary>
        public String GetTextProxy() => this.GetText();

        public Byte[] GetImageProxy() => this.GetImage();

        /// <summary>
        /// This does nothing while no handler has been set.
        /// </summary>
        protected void ActionTextChanged() => this.__actionTextChangedHandler?.Invoke(this.Name, String.Empty);

        protected void ActionImageChanged() => this.__actionImageChangedHandler?.Invoke(this.Name, String.Empty);
    }

    public abstract class PluginPressAction : PluginAction
    {
        protected PluginPressAction() => this.ActionType = PluginActionType.Command;

        public abstract void Execute();
    }

    public abstract class PluginRotateAction : PluginAction
    {
        protected PluginRotateAction() => this.ActionType = PluginActionType.Adjustment;

        public abstract void Execute(Int32 diff);
    }

    public abstract class PluginRotateActionWithReset : PluginRotateAction
    {
        /// <summary>
        /// This runs after the PluginRotateAction constructor and replaces its Adjustment with
        /// Adjustment | HasReset = 0x06.
        /// </summary>
        protected PluginRotateActionWithReset() => this.ActionType = PluginActionType.Adjustment | PluginActionType.HasReset;

        public String ResetName { get; protected set; }
        public String ResetDisplayName { get; protected set; }
        public String ResetDescription { get; protected set; }
        public String ResetGroupName { get; protected set; }

        // Runs the reset.
        public abstract void Execute();
    }
}
