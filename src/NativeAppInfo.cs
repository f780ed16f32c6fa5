/*
 * Wraps native calls for a logging flag and a native string; GetTestUrl copies that string into
 * managed memory and hands the native buffer back.
 */
using System;
using System.Runtime.InteropServices;

public static class NativeAppInfo
{
    private static IntPtr AppRuntimes_GetTestUserID()
    {
        return NativeApi.AppInfo.AppRuntimes_GetTestUserID();
    }

    private static int AppRuntimes_GetEnableUnityLog()
    {
        return NativeApi.AppInfo.AppRuntimes_GetEnableUnityLog();
    }

    private static void AppRuntimes_FreeString(IntPtr value)
    {
        NativeApi.AppInfo.AppRuntimes_FreeString(value);
    }

    public static bool GetEnableUnityLog()
    {
        return AppRuntimes_GetEnableUnityLog() != 0;
    }

    public static string GetTestUrl()
    {
        var pointer = AppRuntimes_GetTestUserID();
        // A zero pointer yields an empty string and is never freed.
        if (pointer == IntPtr.Zero)
        {
            return string.Empty;
        }

        try
        {
            return Marshal.PtrToStringAnsi(pointer) ?? string.Empty;
        }
        finally
        {
            // Runs even if marshalling throws, so every non-zero pointer goes to
            // AppRuntimes_FreeString exactly once.
            AppRuntimes_FreeString(pointer);
        }
    }
}
