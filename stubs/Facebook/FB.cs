// Stand-in for the Facebook SDK for Unity (Facebook.Unity): FB.Init, the Mobile tracking switches, ActivateApp and
// the app events, each written to the log as a plain line instead of being sent to Facebook.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Facebook.Unity
{
    /// <summary>Called when FB.Init has finished, whether or not it succeeded.</summary>
    public delegate void InitDelegate();

    /// <summary>Called when the SDK hides or shows the game.</summary>
    public delegate void HideUnityDelegate(bool isUnityShown);

    /// <summary>The app event names the game logs.</summary>
    public static class AppEventName
    {
        public const string CompletedRegistration = "fb_mobile_complete_registration";
        public const string AddedToWishlist = "fb_mobile_add_to_wishlist";
        public const string AddedToCart = "fb_mobile_add_to_cart";
    }

    /// <summary>The app event parameter names the game logs.</summary>
    public static class AppEventParameterName
    {
        public const string Currency = "fb_currency";
    }

    /// <summary>The SDK's entry point.</summary>
    public static class FB
    {
        /// <summary>The setting holding the app id used when Init is given none (the app's Facebook settings on the device).</summary>
        private const string AppIdSetting = "FACEBOOK_APP_ID";
        private const string PurchaseEvent = "fb_mobile_purchase";

        /// <summary>True once an Init with an app id has completed.</summary>
        public static bool IsInitialized { get; private set; }

        /// <summary>Initializes with the app id from the app's settings.</summary>
        public static void Init(InitDelegate onInitComplete)
        {
            Start(Environment.GetEnvironmentVariable(AppIdSetting), null, onInitComplete);
        }

        /// <summary>Initializes with the app id and client token given.</summary>
        public static void Init(string appId, string clientToken, bool cookie, bool logging, bool status, bool xfbml,
            bool frictionlessRequests, string authResponse, string javascriptSDKLocale, HideUnityDelegate onHideUnity,
            InitDelegate onInitComplete)
        {
            Start(appId, clientToken, onInitComplete);
        }

        // Init completes on the next frame, as the native SDK's answer comes back to the main thread.
        private static void Start(string appId, string clientToken, InitDelegate onInitComplete)
        {
            appId = appId?.Trim();
            EngineHost.Post(() =>
            {
                if (string.IsNullOrEmpty(appId))
                {
                    Debug.LogError($"Facebook init failed: no app id (set {AppIdSetting}).");
                }
                else
                {
                    IsInitialized = true;
                    var token = string.IsNullOrEmpty(clientToken) ? "no client token" : "a client token";
                    Debug.Log($"Facebook initialized with app id {appId} and {token}.");
                }
                onInitComplete?.Invoke();
            });
        }

        /// <summary>Logs the app's activation.</summary>
        public static void ActivateApp()
        {
            RequireInit();
            Debug.Log("Facebook app activated.");
        }

        /// <summary>Logs an app event with its value and parameters.</summary>
        public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null)
        {
            RequireInit();
            Write(logEvent, valueToSum?.ToString(CultureInfo.InvariantCulture), null, parameters);
        }

        /// <summary>Logs a purchase of the amount in the currency given.</summary>
        public static void LogPurchase(decimal logPurchase, string currency = null, Dictionary<string, object> parameters = null)
        {
            RequireInit();
            Write(PurchaseEvent, logPurchase.ToString(CultureInfo.InvariantCulture), currency, parameters);
        }

        // One line: the event, its value, its currency, then any other parameters.
        private static void Write(string eventName, string value, string currency, Dictionary<string, object> parameters)
        {
            if (string.IsNullOrEmpty(eventName))
            {
                throw new ArgumentException("An app event needs a name.", nameof(eventName));
            }
            if (string.IsNullOrEmpty(currency) && parameters != null && parameters.TryGetValue(AppEventParameterName.Currency, out var given))
            {
                currency = Convert.ToString(given, CultureInfo.InvariantCulture);
            }
            var line = $"Facebook event {eventName}";
            if (value != null)
            {
                line += $" value {value}";
            }
            if (!string.IsNullOrEmpty(currency))
            {
                line += $" currency {currency}";
            }
            var others = (parameters ?? new Dictionary<string, object>()).Where(p => p.Key != AppEventParameterName.Currency)
                .Select(p => $"{p.Key}={Convert.ToString(p.Value, CultureInfo.InvariantCulture)}");
            Debug.Log(string.Join(" ", new[] { line }.Concat(others)));
        }

        private static void RequireInit()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("The Facebook SDK is not initialized; call FB.Init first.");
            }
        }

        /// <summary>The mobile-only calls.</summary>
        public static class Mobile
        {
            /// <summary>Whether events may be used for ad tracking (the ATT answer).</summary>
            public static void SetAdvertiserTrackingEnabled(bool advertiserTrackingEnabled)
            {
                Debug.Log($"Facebook advertiser tracking {(advertiserTrackingEnabled ? "enabled" : "disabled")}.");
            }

            /// <summary>Whether the advertiser id is collected with events.</summary>
            public static void SetAdvertiserIDCollectionEnabled(bool advertiserIDCollectionEnabled)
            {
                Debug.Log($"Facebook advertiser id collection {(advertiserIDCollectionEnabled ? "enabled" : "disabled")}.");
            }
        }
    }
}
