// Stand-in for the Loupedeck service, the host program that starts one plugin host per plugin and can't be had here.
// It holds the host's named mutex, listens for the host's WebSocket on 127.0.0.1 (port: second argument, else 8765),
// starts the host on the package folder given, prints each message of the host as one JSON line, answers its requests,
// and sends each line of its input: "request NAME key=value ..." or "event NAME key=value ...".
// At the end of its input it releases the mutex and waits for the host to end.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Loupedeck.Service;

if (args.Length == 0)
{
    Console.WriteLine("Usage: LoupedeckService PACKAGE_FOLDER [PORT]");
    return 1;
}
var packageFolder = Path.GetFullPath(args[0]);
var port = args.Length > 1 ? args[1] : "8765";
LibraryPackageMetadata.TryReadFromDirectory<PluginLibraryPackageMetadata>(packageFolder, out var package);
var pluginName = package?.Name;

var mutex = new Mutex(false, @"Local\{LP_ACTIONSSDK_APPLICATIONGUID}_PLUGINHOST");
mutex.WaitOne();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();

var hostStart = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "DotNet8PluginHost.dll") } };
hostStart.Environment["LP_ACTIONSSDK_PLUGINNAME"] = pluginName;
hostStart.Environment["LP_ACTIONSSDK_PLUGINPATH"] = packageFolder;
hostStart.Environment["LP_ACTIONSSDK_URI"] = $"ws://127.0.0.1:{port}/";
hostStart.Environment["LP_ACTIONSSDK_WSSECURITYTOKEN"] = Guid.NewGuid().ToString("N");
var host = Process.Start(hostStart);

var socket = listener.GetContextAsync().Result.AcceptWebSocketAsync(null).Result.WebSocket;
var lastId = 0;
var connected = new ManualResetEventSlim();
var replied = new AutoResetEvent(false);

void Send(JsonObject message)
{
    lock (socket)
    {
        socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
    }
}

var receiving = new Thread(() =>
{
    var buffer = new Byte[65536];
    try
    {
        while (true)
        {
            using var received = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = socket.ReceiveAsync(buffer, CancellationToken.None).Result;
                received.Write(buffer, 0, result.Count);
            }
            while (result.EndOfMessage == false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                Console.WriteLine("The host closed the connection.");
                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait();
                return;
            }
            var text = Encoding.UTF8.GetString(received.ToArray()); // decoded whole: a character may span two frames
            Console.WriteLine(text);
            var message = JsonNode.Parse(text);
            if ((String)message["Type"] == "Response")
            {
                replied.Set();
            }
            if ((String)message["Type"] == "Request")
            {
                connected.Set();
                Send(new JsonObject { ["Type"] = "Response", ["Id"] = (Int32)message["Id"], ["Result"] = true });
            }
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("The connection ended: " + ex.GetBaseException().Message);
    }
    finally
    {
        connected.Set();
    }
}) { IsBackground = true };
receiving.Start();
connected.Wait(); // Like the service, send nothing before the host's first request (InitConnection or FailConnection).

String line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length < 2 || (words[0] != "request" && words[0] != "event"))
    {
        Console.WriteLine("Expected: request NAME key=value ... | event NAME key=value ...");
        continue;
    }
    var parameters = new JsonObject { ["PluginName"] = pluginName };
    foreach (var word in words[2..])
    {
        var pair = word.Split('=', 2);
        parameters[pair[0]] = pair.Length > 1 ? pair[1] : "";
    }
    var outgoing = new JsonObject { ["Type"] = words[0] == "request" ? "Request" : "Event", ["Name"] = words[1], ["Parameters"] = parameters };
    if (words[0] == "request")
    {
        outgoing["Id"] = ++lastId;
    }
    try
    {
        Send(outgoing);
        if (words[0] == "request" && replied.WaitOne(10000) == false) // like the service, one request at a time
        {
            Console.WriteLine("No reply.");
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("Not sent: " + ex.GetBaseException().Message);
    }
}

mutex.ReleaseMutex();
host.WaitForExit();
Console.WriteLine($"The host ended with exit code {host.ExitCode}.");
return 0;
