/*
 * Stores the output channel, then runs the subclass's UI setup and then GetDefaultValues, in that
 * order.
 */
using UnityEngine;

public class OutputChannelModifier : BaseChannelModifier
{
    protected OutputChannel outputChannel;

    public void Initialize(OutputChannel channel)
    {
        outputChannel = channel;
        InitUIElements();
        GetDefaultValues();
    }

    /// <summary>
    /// Subclasses must override this, since the base version only logs an error.
    /// </summary>
    protected virtual void InitUIElements()
    {
        Debug.LogError("Function must be overwritten");
    }
}
