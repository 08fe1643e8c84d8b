/*
 * Extension helpers that test a plugin action's type flags and turn press or rotate actions into
 * the remote models used for discovery. Each flag check masks ActionType with one flag and passes
 * only if all of that flag's bits are set, so one action can pass several checks at once. The
 * conversions throw NotSupportedException when the action is not the matching subclass.
 */
using System;

using Loupedeck.Service;

using Logi.ActionsSdk;


internal static class PluginActionExtensions
{
    /// <summary>
    /// A flag with several bits passes only when every one of those bits is present in ActionType,
    /// not just some of them.
    /// </summary>
    public static Boolean IsPressAction(this PluginAction action) => (PluginActionType.Command & action.ActionType) == PluginActionType.Command;
    public static Boolean IsRotateAction(this PluginAction action) => (PluginActionType.Adjustment & action.ActionType) == PluginActionType.Adjustment;
    public static Boolean IsResetAction(this PluginAction action) => (PluginActionType.Reset & action.ActionType) == PluginActionType.Reset;
    public static Boolean HasReset(this PluginAction action) => (PluginActionType.HasReset & action.ActionType) == PluginActionType.HasReset;

    // Conversions for discovery

    public static RemotePluginCommandModel ToCommandModel(this PluginAction action) =>
        action is not PluginPressAction pressAction
            ? throw new NotSupportedException($"Unsupported type (discovery): {action.GetType().Name}.")
            : new RemotePluginCommandModel(pressAction.Name, pressAction.DisplayName, pressAction.Description, pressAction.GroupName);

    /// <summary>
    /// The fifth constructor argument is always passed as null here.
    /// </summary>
    public static RemotePluginAdjustmentModel ToAdjustmentModel(this PluginAction action) =>
        action is not PluginRotateAction rotateAction
            ? throw new NotSupportedException($"Unsupported type (discovery): {action.GetType().Name}.")
            : new RemotePluginAdjustmentModel(rotateAction.Name, rotateAction.DisplayName, rotateAction.Description, rotateAction.GroupName, null);
}
