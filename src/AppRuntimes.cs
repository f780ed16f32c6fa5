using System;
using UnityEngine;

public static class AppRuntimes
{
    /// <summary>Writes to the Unity log while the native layer has the log switched on.</summary>
    public static void Log(string message)
    {
        if (NativeAppInfo.GetEnableUnityLog())
        {
            Debug.Log(message);
        }
    }
}

public static class AppRuntimesEvents
{
    /// <summary>Raised when the native layer reports that the platform opened.</summary>
    public static event Action OnPlatformOpen;

    /// <summary>Called by the native layer when the platform opens.</summary>
    public static void PlatformOpened()
    {
        OnPlatformOpen?.Invoke();
    }
}
