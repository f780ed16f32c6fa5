// Stand-in for the Google Mobile Ads SDK for Unity (GoogleMobileAds.Api): initialization and rewarded ads. No
// network and no real ads: a load succeeds a few frames later, and a shown video ends a few frames after Show,
// granting its reward, then closes. Frames are counted by MobileAdsEventExecutor's Update.
using System;
using UnityEngine;
using GoogleMobileAds.Common;

namespace GoogleMobileAds.Api
{
    /// <summary>The SDK's entry point.</summary>
    public static class MobileAds
    {
        /// <summary>Starts the SDK; the status arrives on the next frame.</summary>
        public static void Initialize(Action<InitializationStatus> initCompleteAction)
        {
            EngineHost.Post(() => initCompleteAction?.Invoke(new InitializationStatus()));
        }
    }

    /// <summary>The outcome of MobileAds.Initialize.</summary>
    public class InitializationStatus
    {
        internal InitializationStatus()
        {
        }
    }

    /// <summary>The targeting for an ad load.</summary>
    public class AdRequest
    {
    }

    /// <summary>Why an ad could not be shown.</summary>
    public class AdError
    {
        private readonly string message;

        internal AdError(string message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            return message;
        }
    }

    /// <summary>Why an ad could not be loaded.</summary>
    public class LoadAdError : AdError
    {
        internal LoadAdError(string message) : base(message)
        {
        }
    }

    /// <summary>The reward a watched video grants.</summary>
    public class Reward
    {
    }

    /// <summary>A full-screen video that grants a reward when watched to its end. Each ad shows once.</summary>
    public class RewardedAd
    {
        private const int LoadFrames = 3;
        private const int VideoFrames = 5;

        private bool shown, destroyed;

        private RewardedAd()
        {
        }

        public event Action OnAdFullScreenContentClosed;
        public event Action<AdError> OnAdFullScreenContentFailed;

        /// <summary>Loads an ad a few frames later; the callback gets it, or an error for a missing unit id or request.</summary>
        public static void Load(string adUnitId, AdRequest request, Action<RewardedAd, LoadAdError> adLoadCallback)
        {
            MobileAdsEventExecutor.AfterFrames(LoadFrames, () =>
            {
                if (string.IsNullOrWhiteSpace(adUnitId) || request == null)
                {
                    adLoadCallback?.Invoke(null, new LoadAdError("Invalid request: an ad unit id and an AdRequest are needed."));
                    return;
                }
                adLoadCallback?.Invoke(new RewardedAd(), null);
            });
        }

        /// <summary>True while the ad is loaded, not yet shown and not destroyed.</summary>
        public bool CanShowAd()
        {
            return !shown && !destroyed;
        }

        /// <summary>Plays the video: a few frames later the reward is granted, then the ad closes.</summary>
        public void Show(Action<Reward> userRewardEarnedCallback)
        {
            if (!CanShowAd())
            {
                var error = new AdError(destroyed ? "The ad has been destroyed." : "The ad has already been shown.");
                MobileAdsEventExecutor.AfterFrames(1, () => OnAdFullScreenContentFailed?.Invoke(error));
                return;
            }
            shown = true;
            MobileAdsEventExecutor.AfterFrames(VideoFrames, () =>
            {
                // A destroyed ad is gone from the screen and reports nothing more.
                if (destroyed)
                {
                    return;
                }
                userRewardEarnedCallback?.Invoke(new Reward());
                OnAdFullScreenContentClosed?.Invoke();
            });
        }

        /// <summary>Releases the ad; it can no longer be shown.</summary>
        public void Destroy()
        {
            destroyed = true;
        }
    }
}
