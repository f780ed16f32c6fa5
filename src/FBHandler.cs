using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Unity.Advertisement.IosSupport;
using Facebook.Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class FBHandler
{
    private const string EVENT_REGISTER = "completeregistration";
    private const string EVENT_ADDTOWISHLIST = "addtowishlist";
    private const string EVENT_PURCHASED = "purchased";
    private const string EVENT_ADDTOCART = "addtocart";
    private const string LOCAL_ATT_STATUS = "LOCAL_ATT_STATUS";

    private struct EventData
    {
        public string eventName;
        public string data;
    }

    private static readonly Queue<EventData> pendingFBEvents = new();

    private static void IOS_FBSetDynamicCredentials(string appId, string clientToken)
    {
#if UNITY_IOS && !UNITY_EDITOR
        FacebookNativeBridge.IOS_FBSetDynamicCredentials(appId, clientToken);
#endif
    }

    public static void Init(string appID = "", string token = "")
    {
        appID = appID?.Trim();
        token = token?.Trim();

        if (FB.IsInitialized) return;

        try
        {
            var savedAtt = PlayerPrefs.GetInt(LOCAL_ATT_STATUS, 0);
            var attAuthorized = savedAtt == 3;
            OnInit(appID, token, () =>
            {
                FB.Mobile.SetAdvertiserTrackingEnabled(attAuthorized);
                FB.Mobile.SetAdvertiserIDCollectionEnabled(attAuthorized);
            });
        }
        catch (Exception ex)
        {
            Debug.LogError($"FBHandler Init Error: {ex}");
        }
    }

    public static async void RequestAtt()
    {
        var responseValue = await GetATT();
        await UniTask.SwitchToMainThread();
        PlayerPrefs.SetInt(LOCAL_ATT_STATUS, responseValue);
    }

    private static UniTask<int> GetATT()
    {
        var completionSource = new UniTaskCompletionSource<int>();

        try
        {
#if UNITY_IOS && !UNITY_EDITOR
            ATTrackingStatusBinding.RequestAuthorizationTracking(status =>
            {
                completionSource.TrySetResult(status);
            });
#else
            completionSource.TrySetResult(0);
#endif
        }
        catch
        {
            completionSource.TrySetResult(0);
        }

        return completionSource.Task;
    }

    private static void OnInit(string appID = "", string token = "", Action callback = null)
    {
        InitDelegate initDelegate = () =>
        {
            if (!FB.IsInitialized)
            {
                // Do not retain unrelated events in permanent memory if SDK init fails.
                pendingFBEvents.Clear();
                Debug.LogError("Facebook SDK initialization failed; pending WebView events were discarded.");
                return;
            }

            callback?.Invoke();
            FB.ActivateApp();

            while (pendingFBEvents.Count > 0)
            {
                var queuedEvent = pendingFBEvents.Dequeue();
                OnLogEvent(queuedEvent.eventName, queuedEvent.data);
            }
        };

        if (!string.IsNullOrEmpty(appID) && !string.IsNullOrEmpty(token))
        {
            IOS_FBSetDynamicCredentials(appID, token);
            FB.Init(appID, token, true, true, true, false, true, null, "en_US", null, initDelegate);
        }
        else
        {
            FB.Init(initDelegate);
        }
    }

    public static void LogEvent(string eventName, string data)
    {
        if (string.IsNullOrWhiteSpace(eventName))
        {
            Debug.LogWarning("Ignored FB event with an empty event name.");
            return;
        }

        if (!FB.IsInitialized)
        {
            AppRuntimes.Log("Fb not initialized!!");
            pendingFBEvents.Enqueue(new EventData { eventName = eventName, data = data });
            return;
        }

        AppRuntimes.Log("Fb log event: " + eventName);
        OnLogEvent(eventName, data);
    }

    private static void OnLogEvent(string eventName, string data)
    {
        JObject dataDictionary;
        try
        {
            dataDictionary = JToken.Parse(data ?? string.Empty) as JObject;
        }
        catch (JsonReaderException)
        {
            return;
        }
        if (dataDictionary == null) return;

        var valueToSum = 0f;
        var currency = string.Empty;
        if (dataDictionary.TryGetValue("value", out var valueToken))
        {
            valueToSum = valueToken.Value<float>();
        }
        if (dataDictionary.TryGetValue("currency", out var currencyToken))
        {
            currency = currencyToken.Value<string>();
        }

        var parameters = new Dictionary<string, object> {
            { AppEventParameterName.Currency, currency }
        };
        eventName = eventName.Trim();
        switch (eventName)
        {
            case EVENT_REGISTER:
                FB.LogAppEvent(AppEventName.CompletedRegistration,
                valueToSum,
                parameters);
                break;
            case EVENT_ADDTOWISHLIST:
                FB.LogAppEvent(AppEventName.AddedToWishlist,
                valueToSum,
                parameters);
                break;
            case EVENT_PURCHASED:
                FB.LogPurchase(
                (decimal)valueToSum,
                currency,
                parameters);
                break;
            case EVENT_ADDTOCART:
                FB.LogAppEvent(AppEventName.AddedToCart,
                valueToSum,
                parameters);
                break;
            default:
                FB.LogAppEvent(eventName, valueToSum, parameters);
                break;
        }
    }
}
