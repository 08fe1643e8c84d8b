using System;

using Loupedeck.Service;

using Logi.ActionsSdk;

using IPluginAction = Logi.ActionsSdk.PluginAction;
using IPluginPressAction = Logi.ActionsSdk.PluginPressAction;
using IPluginRotateAction = Logi.ActionsSdk.PluginRotateAction;


internal static class PluginActionExtensions
{
    public static Boolean IsPressAction(this IPluginAction action) => (PluginActionType.Command & action.ActionType) == PluginActionType.Command;
    public static Boolean IsRotateAction(this IPluginAction action) => (PluginActionType.Adjustment & action.ActionType) == PluginActionType.Adjustment;
    public static Boolean IsResetAction(this IPluginAction action) => (PluginActionType.Reset & action.ActionType) == PluginActionType.Reset;
    public static Boolean HasReset(this IPluginAction action) => (PluginActionType.HasReset & action.ActionType) == PluginActionType.HasReset;

    // Conversions for discovery

    public static RemotePluginCommandModel ToCommandModel(this IPluginAction action) =>
        action is not IPluginPressAction pressAction
            ? throw new NotSupportedException($"Unsupported type (discovery): {action.GetType().Name}.")
            : new RemotePluginCommandModel(pressAction.Name, pressAction.DisplayName, pressAction.Description, pressAction.GroupName);

    public static RemotePluginAdjustmentModel ToAdjustmentModel(this IPluginAction action) =>
        action is not IPluginRotateAction rotateAction
            ? throw new NotSupportedException($"Unsupported type (discovery): {action.GetType().Name}.")
            : new RemotePluginAdjustmentModel(rotateAction.Name, rotateAction.DisplayName, rotateAction.Description, rotateAction.GroupName, null);
}
