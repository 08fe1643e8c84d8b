/*
 * Carries JSON requests, responses and events both ways over one client WebSocket.
 * DuplexWebSocketClient connects, then a background task reads whole messages and passes each text
 * to its handler's HandleMessage, sending back any reply that comes out. The handler maps a
 * message's Name to a method of its subclass that it finds by reflection in Start, so Start must
 * run before messages arrive or every message is unknown. Requests get a Response carrying the
 * method's result or its error, and events get no reply. Outgoing requests and events use the same
 * client's locked Send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Loupedeck.Service
{
    // One message of the wire format: {"Type":"Request","Id":1,"Name":"...","Parameters":{...}}; events have no Id.
    public abstract class DuplexWebSocketMessageBase
    {
        protected DuplexWebSocketMessageBase(String type, String name)
        {
            this.Type = type;
            this.Name = name;
        }

        public String Type { get; }

        /// <summary>
        /// WhenWritingDefault drops Id when it is 0, so an event, whose Id stays 0, is written
        /// without one. SendRequest numbers requests from 1, so a request's Id is always written.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public Int32 Id { get; set; }

        public String Name { get; }
        public Dictionary<String, String> Parameters { get; } = new Dictionary<String, String>();

        /// <summary>
        /// A parameter that is absent throws, and so does one present with a null value. An empty
        /// string counts as present.
        /// </summary>
        public String GetRequiredParameterString(String parameterName)
            => this.Parameters.TryGetValue(parameterName, out var value) == true && value != null
                ? value
                : throw new ArgumentException($"Message '{this.Name}' misses required parameter '{parameterName}'.");

        /// <summary>
        /// Parses with the invariant culture, so "-3" gives -3 on any machine. A non-number throws
        /// FormatException, and a value outside Int32 throws OverflowException.
        /// </summary>
        public Int32 GetRequiredParameterInt32(String parameterName)
            => Int32.Parse(this.GetRequiredParameterString(parameterName), CultureInfo.InvariantCulture);
    }

    public class DuplexWebSocketRequest : DuplexWebSocketMessageBase
    {
        public DuplexWebSocketRequest(String name) : base("Request", name)
        {
        }
    }

    public class DuplexWebSocketEvent : DuplexWebSocketMessageBase
    {
        public DuplexWebSocketEvent(String name) : base("Event", name)
        {
        }
    }

    // Serves the private methods of a subclass that take one request (returning the reply's result) or one event, by their names.
    public abstract class DuplexWebSocketClientMessageHandler
    {
        /// <summary>
        /// Keys are method names compared by case, so if two overloads both qualify, the one
        /// enumerated last wins.
        /// </summary>
        private readonly Dictionary<String, MethodInfo> _methods = new Dictionary<String, MethodInfo>();
        private Int32 _lastRequestId;

        internal DuplexWebSocketClient Client { get; set; }

        public Boolean Start()
        {
            // Non-public includes protected and internal methods as well as private ones,
            // inherited protected ones included.
            foreach (var method in this.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                var parameters = method.GetParameters();
                if (parameters.Length == 1 && (parameters[0].ParameterType == typeof(DuplexWebSocketRequest) || parameters[0].ParameterType == typeof(DuplexWebSocketEvent)))
                {
                    // The indexer overwrites, so calling Start again does not throw on a name
                    // already seen.
                    this._methods[method.Name] = method;
                }
            }
            return true;
        }

        /// <summary>
        /// After Stop, every message is answered as unknown until Start runs again.
        /// </summary>
        public void Stop() => this._methods.Clear();

        protected void SendRequest(DuplexWebSocketRequest request)
        {
            // Interlocked.Increment keeps Ids unique across threads; the first request gets 1.
            request.Id = Interlocked.Increment(ref this._lastRequestId);
            // Client is set only when a DuplexWebSocketClient is built with this handler, so
            // before that this call fails. Serializing as Object makes System.Text.Json write the
            // runtime type's properties.
            this.Client.Send(JsonSerializer.Serialize<Object>(request));
        }

        protected void SendEvent(DuplexWebSocketEvent message) => this.Client.Send(JsonSerializer.Serialize<Object>(message));

        // Returns the reply to a request, else null.
        internal String HandleMessage(String text)
        {
            // Invalid JSON throws here. Handle catches and logs it, and no reply is sent.
            var json = JsonNode.Parse(text);
            var type = (String)json["Type"];
            var name = (String)json["Name"];
            // A missing Type gives null. Such a message, or a Response to one of this side's own
            // requests, is dropped without a reply.
            if (type != "Request" && type != "Event")
            {
                return null;
            }
            // The Id cast throws if a request lacks a numeric Id, so the request is only logged by
            // Handle and never answered.
            DuplexWebSocketMessageBase message = type == "Request" ? new DuplexWebSocketRequest(name) { Id = (Int32)json["Id"] } : new DuplexWebSocketEvent(name);
            // Missing Parameters gives an empty set. ToString turns a string node into its bare
            // text and a number into its digits, so both "Ticks":3 and "Ticks":"3" store "3".
            foreach (var parameter in json["Parameters"]?.AsObject() ?? new JsonObject())
            {
                message.Parameters[parameter.Key] = parameter.Value?.ToString();
            }

            // Events never get a reply, so their failures are only logged.
            if (type == "Event")
            {
                try
                {
                    this.Invoke(message);
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, $"Event '{name}' failed.");
                }
                return null;
            }

            // The Response echoes the request's Id. Either Result or Error is set. ErrorCode holds
            // the enum name, for example "PluginHostSentWrongPluginMessage", and only for a
            // LoupedeckException. A void method gives a null Result.
            var reply = new Dictionary<String, Object> { ["Type"] = "Response", ["Id"] = message.Id };
            try
            {
                reply["Result"] = this.Invoke(message);
            }
            catch (Exception ex)
            {
                reply["Error"] = ex.Message;
                if (ex is LoupedeckException loupedeckException)
                {
                    reply["ErrorCode"] = loupedeckException.ErrorCode.ToString();
                }
            }
            return JsonSerializer.Serialize(reply);
        }

        /// <summary>
        /// A method is called only if its parameter type matches the message kind exactly, so an
        /// event named after a request method is refused as unknown. DoNotWrapExceptions lets the
        /// method's own exception reach HandleMessage, so its Message and ErrorCode go into the
        /// reply instead of those of a TargetInvocationException.
        /// </summary>
        private Object Invoke(DuplexWebSocketMessageBase message)
            => this._methods.TryGetValue(message.Name ?? "", out var method) == true && method.GetParameters()[0].ParameterType == message.GetType()
                ? method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, new Object[] { message }, null)
                : throw new NotSupportedException($"Unknown {message.Type.ToLowerInvariant()} '{message.Name}'.");
    }

    public class DuplexWebSocketClient
    {
        /// <summary>
        /// A ClientWebSocket connects only once, so after Disconnect disposes it a new
        /// DuplexWebSocketClient is needed.
        /// </summary>
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly DuplexWebSocketClientMessageHandler _handler;
        /// <summary>
        /// When true, each message runs on its own pool task, so a slow method does not hold up
        /// reading but messages may finish out of order. When false, they run one by one inside the
        /// receive loop.
        /// </summary>
        private readonly Boolean _handleMessagesOnOwnTasks;

        public DuplexWebSocketClient(DuplexWebSocketClientMessageHandler handler, Boolean handleMessagesOnOwnTasks)
        {
            this._handler = handler.CheckNullArgument(nameof(handler));
            // This links the handler back, so its SendRequest and SendEvent go out on this socket.
            this._handler.Client = this;
            this._handleMessagesOnOwnTasks = handleMessagesOnOwnTasks;
        }

        public Boolean Connect(String uri)
        {
            try
            {
                // This blocks until the handshake ends. Any failure, including a malformed uri
                // thrown by new Uri, is logged and returns false.
                this._socket.ConnectAsync(new Uri(uri), CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "WebSocket failed to connect '" + uri + "'.");
                return false;
            }
            // Reading starts only after a successful connect. The task is not awaited and ends on
            // a Close message or an error.
            Task.Run(this.ReceiveAsync);
            return true;
        }

        public void Disconnect()
        {
            try
            {
                // Closes only the sending side, waits at most one second for that, and disposes
                // the socket either way.
                this._socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait(1000);
            }
            catch (Exception ex)
            {
                Tracer.Warning("WebSocket failed to close: " + ex.Message);
            }
            this._socket.Dispose();
        }

        internal void Send(String text)
        {
            // A ClientWebSocket allows one send at a time, and replies, SendRequest and SendEvent
            // can come from different threads. The lock serializes them, and GetResult rethrows a
            // failed send to the caller.
            lock (this._socket)
            {
                this._socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        private async Task ReceiveAsync()
        {
            // A message longer than 8192 bytes arrives over several reads and is gathered in the
            // stream until EndOfMessage. Decoding it whole keeps a UTF-8 character that was split
            // between reads intact.
            var buffer = new Byte[8192];
            try
            {
                while (true)
                {
                    using var stream = new MemoryStream();
                    ValueWebSocketReceiveResult result;
                    do
                    {
                        result = await this._socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
                        stream.Write(buffer, 0, result.Count);
                    }
                    while (result.EndOfMessage == false);

                    // A Close message ends the loop without closing this side; that is left to
                    // Disconnect.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }
                    var text = Encoding.UTF8.GetString(stream.ToArray());
                    if (this._handleMessagesOnOwnTasks == true)
                    {
                        _ = Task.Run(() => this.Handle(text));
                    }
                    else
                    {
                        this.Handle(text);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any receive error ends reading, and nothing here restarts it.
                Tracer.Warning("WebSocket stopped receiving: " + ex.Message);
            }
        }

        /// <summary>
        /// This catches everything, so one bad message or failed reply send is logged and reading
        /// goes on.
        /// </summary>
        private void Handle(String text)
        {
            try
            {
                var reply = this._handler.HandleMessage(text);
                if (reply != null)
                {
                    this.Send(reply);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "WebSocket message failed to be handled: " + text);
            }
        }
    }
}
