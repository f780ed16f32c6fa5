// Stand-in for the app's native Facebook iOS plugin (FacebookNativeBridge), which hands the Facebook SDK its app id and
// client token at run time: here it writes to the log that they were set.
using UnityEngine;

/// <summary>The plugin's call.</summary>
public static class FacebookNativeBridge
{
    /// <summary>Sets the app id and client token the native Facebook SDK uses.</summary>
    public static void IOS_FBSetDynamicCredentials(string appId, string clientToken)
    {
        var token = string.IsNullOrEmpty(clientToken) ? "no client token" : "a client token";
        Debug.Log($"Facebook credentials set for app id {appId} with {token}.");
    }
}
