// Stand-in for a third-party Logi Actions SDK plugin: the example package that the README and the tests load.
using System;
using System.Text;
using Logi.ActionsSdk;

public class ExamplePlugin : Plugin
{
    protected ExamplePlugin(String name, String dataDirectory, String pluginDirectory, PluginLog log) : base(name, dataDirectory, pluginDirectory, log)
    {
    }

    protected override Boolean Load()
    {
        this.Log.Info("Example plugin loaded.");
        return true;
    }
}

public class HelloCommand : PluginPressAction
{
    private Int32 _presses;

    public HelloCommand()
    {
        this.Name = "Hello";
        this.DisplayName = "Say hello";
        this.Description = "Counts the presses.";
        this.GroupName = "Example";
    }

    public override void Execute()
    {
        this._presses++;
        this.ActionTextChanged();
    }

    protected override String GetText() => $"Hello x{this._presses}";
}

public class CounterAdjustment : PluginRotateActionWithReset
{
    private Int32 _value;

    public CounterAdjustment()
    {
        this.Name = "Counter";
        this.DisplayName = "Counter";
        this.Description = "Follows the ticks.";
        this.GroupName = "Example";
        this.ResetName = "ResetCounter";
    }

    public override void Execute(Int32 diff) => this.SetValue(this._value + diff);

    public override void Execute() => this.SetValue(0);

    private void SetValue(Int32 value)
    {
        this._value = value;
        this.ActionTextChanged();
        this.ActionImageChanged();
    }

    protected override String GetText() => $"Counter {this._value}";

    // A one-pixel grey PGM image whose level is the value.
    protected override Byte[] GetImage() => Encoding.ASCII.GetBytes($"P2 1 1 255 {this._value & 255}");
}
