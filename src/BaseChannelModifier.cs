/*
 * Base for channel editor components: Start wires the UI handlers once, and Update refreshes every
 * frame through the overrides. The base versions only log an error.
 */
using UnityEngine;

public class BaseChannelModifier : MonoBehaviour
{
    /// <summary>
    /// Static, so one flag is shared by every channel modifier.
    /// </summary>
    public static bool updateInProgress;

    void Start()
    {
        SetHandlers();
    }

    void Update()
    {
        UpdateChannelAndUI();
    }

    protected virtual void SetHandlers()
    {
        Debug.LogError("Function must be overwritten");
    }

    protected virtual void UpdateChannelAndUI()
    {
        Debug.LogError("Function must be overwritten");
    }

    protected virtual void GetDefaultValues()
    {
        Debug.LogError("Function must be overwritten");
    }
}
