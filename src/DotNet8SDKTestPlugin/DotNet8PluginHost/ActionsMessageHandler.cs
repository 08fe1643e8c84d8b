/*
 * Relays websocket messages between a remote peer and the single plugin that PluginHost has
 * loaded. Requests and events that this class sends are built by CreateRequest and CreateEvent,
 * which add the plugin's name. Incoming messages pass CheckPluginName against that same name
 * before PluginHost lists, runs or renders actions. Handlers return plain objects: true after a
 * press or rotate action runs, and holder wrappers for text and image data.
 */
using System;
using System.Linq;
using Logi.ActionsSdk;
using Loupedeck;
using Loupedeck.Service;

class ActionsMessageHandler : DuplexWebSocketClientMessageHandler
{
    private readonly PluginHost _pluginLoader;

    public ActionsMessageHandler(PluginHost pluginLoader)
    {
        // The host is stored once; the plugin name and every action call are read through it
        // later.
        this._pluginLoader = pluginLoader.CheckNullArgument(nameof(pluginLoader));
    }

    public void InitConnection(String securityToken)
    {
        // The token rides alongside the PluginName parameter that CreateRequest already set.
        DuplexWebSocketRequest request = this.CreateRequest("InitConnection");
        request.Parameters["SecurityToken"] = securityToken;
        this.SendRequest(request);
    }
    
    public void FailConnection()
    {
        DuplexWebSocketRequest request = this.CreateRequest("FailConnection");
        this.SendRequest(request);
    }
    
    private void StopPlugin(DuplexWebSocketEvent message)
    {
        // The name check comes first, so a stop message addressed to another plugin throws before
        // the host is told to stop.
        this.CheckPluginName(message);
        this._pluginLoader.OnStopPlugin();
    }

    private Object GetActionList(DuplexWebSocketRequest message)
    {
        this.CheckPluginName(message);
        // Actions are split by kind: press actions become commands and rotate actions become
        // adjustments. An action that is neither kind appears in neither list. PluginActions is
        // enumerated once for each list.
        return new RemotePluginActionListModel()
        {
            Commands = this._pluginLoader.PluginActions.Where(action => action.IsPressAction()).Select(action => action.ToCommandModel()).ToList(),
            Adjustments = this._pluginLoader.PluginActions.Where(action => action.IsRotateAction()).Select(action => action.ToAdjustmentModel()).ToList()
        };
    }

    private Object ExecuteCommand(DuplexWebSocketRequest request)
    {
        this.CheckPluginName(request);
        String actionName = request.GetRequiredParameterString("ActionName");
        // An action is identified by its name together with its parameter string, and the same
        // pair is used by the text and image lookups.
        String actionParameter = request.GetRequiredParameterString("ActionParameter");
        this._pluginLoader.ExecutePressAction(actionName, actionParameter);
        // The value true only reports that the host call returned without throwing.
        return true;
    }

    private Object ExecuteAdjustment(DuplexWebSocketRequest request)
    {
        this.CheckPluginName(request);
        String actionName = request.GetRequiredParameterString("ActionName");
        String actionParameter = request.GetRequiredParameterString("ActionParameter");
        // Ticks is passed to the host unchanged, together with the name and parameter.
        Int32 ticks = request.GetRequiredParameterInt32("Ticks");
        this._pluginLoader.ExecuteRotateAction(actionName, actionParameter, ticks);
        return true;
    }
    
    private Object GetActionText(DuplexWebSocketRequest request)
    {
        this.CheckPluginName(request);
        String actionName = request.GetRequiredParameterString("ActionName");
        String actionParameter = request.GetRequiredParameterString("ActionParameter");
        return new TextHolder<String>(this._pluginLoader.GetActionText(actionName, actionParameter));
    }
    
    public void SendActionTextChanged(String actionName, String actionParameter)
    {
        // Only the name and parameter are sent; the new text is fetched through GetActionText.
        DuplexWebSocketEvent message = this.CreateEvent("ActionTextChanged");
        message.Parameters["ActionName"] = actionName;
        message.Parameters["ActionParameter"] = actionParameter;
        this.SendEvent(message);
    }
    
    private Object GetActionImage(DuplexWebSocketRequest request)
    {
        this.CheckPluginName(request);
        String actionName = request.GetRequiredParameterString("ActionName");
        String actionParameter = request.GetRequiredParameterString("ActionParameter");
        return new ImageHolder<Byte[]>(this._pluginLoader.GetActionImage(actionName, actionParameter));
    }
    
    public void SendActionImageChanged(String actionName, String actionParameter)
    {
        DuplexWebSocketEvent message = this.CreateEvent("ActionImageChanged");
        message.Parameters["ActionName"] = actionName;
        message.Parameters["ActionParameter"] = actionParameter;
        this.SendEvent(message);
    }
    
    /// <summary>
    /// Each incoming handler calls this first. A message for plugin "A" reaching a host that loaded
    /// "B" throws a LoupedeckException with PluginHostSentWrongPluginMessage before any work is
    /// done.
    /// </summary>
    private void CheckPluginName(DuplexWebSocketMessageBase message)
    {
        String pluginName = message.GetRequiredParameterString("PluginName");
        if (pluginName != this._pluginLoader.PluginName)
        {
            throw new LoupedeckException($"This Plugin Host received a request for Plugin <{pluginName}> but can only handle plugin-specific requests to Plugin <{this._pluginLoader.PluginName}>.",
                                         LoupedeckErrorCodes.PluginHostSentWrongPluginMessage);
        }
    }
    
    private DuplexWebSocketRequest CreateRequest(String requestName)
    {
        var request = new DuplexWebSocketRequest(requestName);
        // Every outgoing request carries the name that incoming messages must match in
        // CheckPluginName.
        request.Parameters["PluginName"] = this._pluginLoader.PluginName;
        return request;
    }
    
    private DuplexWebSocketEvent CreateEvent(String eventName)
    {
        var message = new DuplexWebSocketEvent(eventName);
        message.Parameters["PluginName"] = this._pluginLoader.PluginName;
        return message;
    }
}
