/*
 * Exposes the reset side of a rotate-with-reset action as a standalone press action. Its name,
 * display name, description and group come from the reset fields, falling back to the rotate
 * action's values where those are null.
 */
using System;

using Loupedeck;

using Logi.ActionsSdk;


internal class RotateResetPressAction : PluginPressAction
{
    private readonly PluginRotateActionWithReset _rotateAction;
    private readonly String _adjustmentName;

    public String AdjustmentName => this._adjustmentName;

    public RotateResetPressAction(PluginRotateActionWithReset action)
    {
        this.ActionType = PluginActionType.Reset;
        this._rotateAction = action.CheckNullArgument(nameof(action));
        this.Name = action.ResetName;
        this._adjustmentName = this._rotateAction.Name;
        // No space is inserted, so a rotate display name of "Volume" yields "ChangeVolume".
        this.DisplayName = action.ResetDisplayName ?? ("Change" + action.DisplayName);
        this.Description = action.ResetDescription ?? action.Description;
        this.GroupName = action.ResetGroupName ?? action.GroupName;
    }
    /// <summary>
    /// The chained constructor runs first, so this name replaces the rotate action's name copied
    /// there.
    /// </summary>
    public RotateResetPressAction(PluginRotateActionWithReset action, String adjustmentName) : this(action) => this._adjustmentName = adjustmentName;

    /// <summary>
    /// Pressing it runs the wrapped rotate action's Execute.
    /// </summary>
    public override void Execute()
       => this._rotateAction.Execute();
}
