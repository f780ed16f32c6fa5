// Stand-in for the native AppRuntimes iOS plugin (NativeApi.AppInfo): the test user id and the log switch come
// from settings, and strings are allocated and freed for real, as the plugin's are.
using System;
using System.Runtime.InteropServices;

namespace NativeApi
{
    /// <summary>The plugin's exported functions.</summary>
    public static class AppInfo
    {
        private const string TestUserIdSetting = "APPRUNTIMES_TEST_USER_ID";
        private const string UnityLogSetting = "APPRUNTIMES_UNITY_LOG";

        /// <summary>The test user id as a newly allocated ANSI string the caller frees, or IntPtr.Zero when none is set.</summary>
        public static IntPtr AppRuntimes_GetTestUserID()
        {
            var value = Environment.GetEnvironmentVariable(TestUserIdSetting);
            return string.IsNullOrEmpty(value) ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(value);
        }

        /// <summary>1 while the Unity log is switched on ("1"), else 0.</summary>
        public static int AppRuntimes_GetEnableUnityLog()
        {
            return Environment.GetEnvironmentVariable(UnityLogSetting)?.Trim() == "1" ? 1 : 0;
        }

        /// <summary>Frees a string this plugin returned.</summary>
        public static void AppRuntimes_FreeString(IntPtr value)
        {
            Marshal.FreeHGlobal(value);
        }
    }
}
