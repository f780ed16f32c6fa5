// Stand-in for Unity's iOS 14 Advertising Support package (Unity.Advertisement.IosSupport): the App Tracking
// Transparency request.
using System;
using System.Globalization;
using UnityEngine;

namespace Unity.Advertisement.IosSupport
{
    /// <summary>The App Tracking Transparency prompt.</summary>
    public static class ATTrackingStatusBinding
    {
        /// <summary>The setting holding the user's answer: 0 not determined, 1 restricted, 2 denied, 3 authorized.</summary>
        private const string StatusSetting = "ATT_TRACKING_STATUS";

        /// <summary>Asks for tracking permission; the answer comes back on the main thread on the next frame.</summary>
        public static void RequestAuthorizationTracking(Action<int> callback)
        {
            int.TryParse(Environment.GetEnvironmentVariable(StatusSetting), NumberStyles.Integer, CultureInfo.InvariantCulture, out var status);
            EngineHost.Post(() => callback?.Invoke(status));
        }
    }
}
