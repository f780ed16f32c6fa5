// Stand-in for UnityEngine's runtime services: Time, Screen, Application, Input, Handheld, Debug and Random. Their
// values come from the host (EngineHost), which runs the frames.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static double timeAsDouble { get; internal set; }
        /// <summary>The host's clock: the sum of its frame steps.</summary>
        public static double realtimeSinceStartupAsDouble => timeAsDouble;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 750;
        public static int height { get; internal set; } = 1334;
        public static Rect safeArea { get; internal set; } = new Rect(0, 0, 750, 1334);
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        /// <summary>True during the frame after the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Handheld
    {
        public static void Vibrate() => Console.Error.WriteLine("Handheld: vibrate");
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);

        public static void LogException(Exception exception)
        {
            EngineHost.Exceptions.Add(exception);
            Console.Error.WriteLine("Exception: " + exception);
        }
    }

    public static class Random
    {
        private static readonly System.Random generator = new System.Random();

        /// <summary>An int from min up to but not including max.</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? generator.Next(minInclusive, maxExclusive) : minInclusive;
    }
}
