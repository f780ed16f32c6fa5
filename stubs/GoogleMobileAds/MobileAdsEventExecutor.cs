// Stand-in for the Google Mobile Ads SDK's main-thread executor (GoogleMobileAds.Common.MobileAdsEventExecutor): a
// MonoBehaviour on a GameObject of its own with nothing to draw, made when first needed and again if destroyed, that
// runs queued actions in its Update and counts the frames of the stand-in's ads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

namespace GoogleMobileAds.Common
{
    /// <summary>Runs actions from any thread in the engine's next Update.</summary>
    public class MobileAdsEventExecutor : MonoBehaviour
    {
        private static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        // Main thread only: actions waiting a number of Updates.
        private static readonly List<(int frames, Action action)> timers = new List<(int frames, Action action)>();
        private static MobileAdsEventExecutor instance;

        /// <summary>Queues an action for the next Update on the main thread.</summary>
        public static void ExecuteInUpdate(Action action)
        {
            queue.Enqueue(action);
            OnMainThread(Ensure);
        }

        /// <summary>Runs an action in the Update that many frames from now.</summary>
        internal static void AfterFrames(int frames, Action action)
        {
            OnMainThread(() =>
            {
                Ensure();
                timers.Add((frames, action));
            });
        }

        private static void OnMainThread(Action action)
        {
            if (EngineHost.IsMainThread)
            {
                action();
            }
            else
            {
                EngineHost.Post(action);
            }
        }

        private static void Ensure()
        {
            if (!instance)
            {
                instance = new GameObject("MobileAdsMainThreadExecuter").AddComponent<MobileAdsEventExecutor>();
            }
        }

        private void Update()
        {
            // Timers due this frame queue their actions behind those already waiting.
            for (var i = 0; i < timers.Count; i++)
            {
                var (frames, action) = timers[i];
                if (frames <= 1)
                {
                    queue.Enqueue(action);
                    timers.RemoveAt(i--);
                }
                else
                {
                    timers[i] = (frames - 1, action);
                }
            }
            // Only what was queued before this Update runs now; what these actions queue waits for the next.
            for (var waiting = queue.Count; waiting > 0 && queue.TryDequeue(out var action); waiting--)
            {
                action?.Invoke();
            }
        }
    }
}
