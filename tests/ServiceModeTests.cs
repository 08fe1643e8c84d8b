/*
 * Runs the LoupedeckService program as a child process on port 18765 for a package folder and
 * works it through its input and output. Each input line makes it send a request or an event to
 * the plugin host. The Service helper reads printed lines until one contains a marker, by default
 * a Response, so each call waits for the host's answer before the next. The tests check the host's
 * first request, the action list, execution with its change events, error replies, and the lines
 * printed when the plugin unloads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Loupedeck;
using Xunit;

// The host process, started by the stand-in Loupedeck service of stubs/, which prints what the host sends.
public class ServiceModeTests
{
    private sealed class Service : IDisposable
    {
        private readonly Process _process;

        public Service(String packageFolder)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LoupedeckService.dll"));
            start.ArgumentList.Add(packageFolder);
            // Every test uses this port. xUnit runs the tests of one class one after another, so
            // they do not collide.
            start.ArgumentList.Add("18765");
            this._process = Process.Start(start);
        }

        // Sends a line (none when null), then returns the lines printed up to the one that contains `until`.
        public List<String> Send(String line, String until = "\"Type\":\"Response\"")
        {
            if (line != null)
            {
                this._process.StandardInput.WriteLine(line);
            }
            var lines = new List<String>();
            do
            {
                // The 30-second WaitAsync keeps a silent host from hanging the test: Result then
                // throws an AggregateException around a TimeoutException. A null line means the
                // program ended and throws EndOfStreamException.
                lines.Add(this._process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result ?? throw new EndOfStreamException());
            }
            while (lines.Last().Contains(until) == false);
            return lines;
        }

        /// <summary>
        /// The last line holds the marker, which is the Response to this request.
        /// </summary>
        public JsonNode Request(String line) => JsonNode.Parse(this.Send("request " + line).Last());

        /// <summary>
        /// An empty ActionParameter= still sends the key, with value "".
        /// </summary>
        public String Text(String actionName) => (String)this.Request($"GetActionText ActionName={actionName} ActionParameter=")["Result"]["Text"];

        /// <summary>
        /// Closing input ends the service's read loop, after which it releases its mutex and waits
        /// for the host.
        /// </summary>
        public void EndInput() => this._process.StandardInput.Close();

        public void Dispose()
        {
            this.EndInput();
            if (this._process.WaitForExit(30000) == false)
            {
                // Kill(true) also ends the child process tree, which includes the host the service
                // started.
                this._process.Kill(true);
            }
        }
    }

    [Fact]
    public void ServesThePluginsActionsUntilStopPlugin()
    {
        var logFile = Path.Combine(Helpers.GetLoupedeckDataDirectory(), "Logs", "plugin_logs", "Example.log");
        // Deleting the old log makes the "loaded" line below come from this run.
        if (File.Exists(logFile) == true) // File.Delete throws while the log folder does not exist yet
        {
            File.Delete(logFile);
        }
        using var service = new Service(StandaloneTests.ExamplePackage);

        // The host speaks first, so null sends nothing and waits for its InitConnection request.
        var init = JsonNode.Parse(service.Send(null, "InitConnection").Last());
        Assert.Equal("Example", (String)init["Parameters"]["PluginName"]);
        // 32 is the length of a Guid in "N" format, which the service passes as the token. The ?.
        // turns a missing token into a failed assert rather than an exception.
        Assert.Equal(32, ((String)init["Parameters"]["SecurityToken"])?.Length);
        Assert.Contains("Example plugin loaded.", File.ReadAllText(logFile));

        var list = service.Request("GetActionList")["Result"];
        Assert.Equal(new[] { "Hello", "ResetCounter" }, list["Commands"].AsArray().Select(command => (String)command["Name"]).OrderBy(name => name));
        Assert.Equal("Counter", (String)list["Adjustments"].AsArray().Single()["Name"]);

        // Send is used instead of Request to keep the change events printed before the Response.
        var adjusted = service.Send("request ExecuteAdjustment ActionName=Counter ActionParameter= Ticks=3");
        Assert.Contains(adjusted, message => message.Contains("\"ActionTextChanged\"") && message.Contains("\"Counter\""));
        Assert.Contains(adjusted, message => message.Contains("\"ActionImageChanged\"") && message.Contains("\"Counter\""));
        Assert.Equal("Counter 3", service.Text("Counter"));
        var image = (String)service.Request("GetActionImage ActionName=Counter ActionParameter=")["Result"]["Image"];
        // The image arrives as Base64; decoded, it is the PGM text CounterAdjustment builds for
        // value 3.
        Assert.Equal("P2 1 1 255 3", Encoding.ASCII.GetString(Convert.FromBase64String(image)));

        service.Request("ExecuteCommand ActionName=Hello ActionParameter=");
        Assert.Equal("Hello x1", service.Text("Hello"));
        service.Request("ExecuteCommand ActionName=ResetCounter ActionParameter=");
        // Pressing ResetCounter is expected to run the reset and bring the counter back to 0.
        Assert.Equal("Counter 0", service.Text("Counter"));

        // StopPlugin is an event and gets no Response, so the wait is for the host's last line
        // instead.
        var stopped = service.Send("event StopPlugin", "Leaving PluginHost Run function.");
        Assert.Contains("Plugin unloaded Example.", stopped);
    }

    [Fact]
    public void AnswersBadRequestsWithErrorsAndEndsWithTheService()
    {
        using var service = new Service(StandaloneTests.ExamplePackage);
        service.Send(null, "InitConnection");

        // PluginName=Other overrides the PluginName the service adds to every message, and the
        // host is expected to refuse it with this code.
        Assert.Equal("PluginHostSentWrongPluginMessage", (String)service.Request("GetActionList PluginName=Other")["ErrorCode"]);
        Assert.Contains("'Ticks'", (String)service.Request("ExecuteAdjustment ActionName=Counter ActionParameter=")["Error"]);
        Assert.Equal("ChangeCounter", service.Text("ResetCounter"));

        service.EndInput();
        // With no StopPlugin, closing the service is still expected to unload the plugin.
        Assert.Contains("Plugin unloaded Example.", service.Send(null, "Leaving PluginHost Run function."));
    }

    [Fact]
    public void SendsFailConnectionWhenThePluginFailsToLoad()
    {
        // An empty folder has no metadata, so loading fails and the first request is expected to
        // be FailConnection.
        using var service = new Service(Directory.CreateTempSubdirectory().FullName);

        Assert.Contains("\"Name\":\"FailConnection\"", service.Send(null, "\"Type\":\"Request\"").Last());
    }
}
