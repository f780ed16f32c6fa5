// The start: a console program that does the engine's part. It makes the "Launch" and "TowerDevil" objects as the
// scene would, runs frames on the engine stand-in, passes on the commands typed on standard input, and prints the
// screen as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TowerDevil;
using UnityEngine;
using UnityEngine.UI;

namespace TowerDevil.Example
{
    public sealed class Host
    {
        /// <summary>
        /// Frames are sixtieths of a second; wait turns seconds into frames with it, so "wait 0.5"
        /// gives RoundToInt(0.5 / (1/60)) = 30 frames.
        /// </summary>
        private const float Step = 1f / 60f;

        public Host()
        {
            EngineHost.Reset();
            // Launch is made before TowerGame, as in the scene, so Launch's OnEnable has
            // subscribed to the platform-open event before TowerGame exists.
            new GameObject("Launch").AddComponent<Launch>();
            Game = new GameObject("TowerDevil").AddComponent<TowerGame>();
            // One frame runs before the first command, so the new components have had an Update
            // before anything is shown or tapped.
            EngineHost.Frame(Step);
        }

        public TowerGame Game { get; }

        /// <summary>Runs one command line and returns what it prints.</summary>
        public string Run(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            // Rest is the line after the first word with its inner spaces kept, so "find Play
            // Button" searches for the name "Play Button".
            string rest = line.Trim().Substring(words[0].Length).Trim();
            switch (words[0])
            {
                case "show":
                    return Show();
                case "find":
                    var found = new StringBuilder();
                    foreach (RectTransform rect in Named(rest)) found.AppendLine(rest + " " + Centre(rect));
                    return found.Length > 0 ? found.ToString() : "no active " + rest + "\n";
                case "tap":
                    Vector2 point;
                    // Exactly two numbers tap that point; anything else is taken as a name, and
                    // the last match in drawing order is tapped, e.g. the one drawn on top of two
                    // objects named Close.
                    if (words.Length == 3 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) point = new Vector2(x, y);
                    else
                    {
                        List<RectTransform> named = Named(rest);
                        if (named.Count == 0) return "no active " + rest + "\n";
                        point = named[named.Count - 1].TransformPoint(named[named.Count - 1].rect.center);
                    }
                    // Press and release fall in separate frames, so they arrive as two events and
                    // not as one.
                    EngineHost.PointerDown(point);
                    EngineHost.Frame(Step);
                    EngineHost.PointerUp(point);
                    EngineHost.Frame(Step);
                    return "";
                case "drag":
                    // The pointer moves in eight equal steps of one frame each: "drag 100 200 0
                    // -80" passes 100,190 then 100,180 and so on, releasing at 100,120 after ten
                    // frames in all.
                    Vector2 from = new Vector2(Number(words[1]), Number(words[2])), by = new Vector2(Number(words[3]), Number(words[4]));
                    EngineHost.PointerDown(from);
                    EngineHost.Frame(Step);
                    for (int i = 1; i <= 8; i++)
                    {
                        EngineHost.PointerMove(from + by * (i / 8f));
                        EngineHost.Frame(Step);
                    }
                    EngineHost.PointerUp(from + by);
                    EngineHost.Frame(Step);
                    return "";
                case "key":
                    if (rest != "escape") return "unknown key " + rest + "\n";
                    EngineHost.PressKey(KeyCode.Escape);
                    EngineHost.Frame(Step);
                    return "";
                case "wait":
                    for (int i = Mathf.RoundToInt(Number(words[1]) / Step); i > 0; i--) EngineHost.Frame(Step);
                    return "";
                case "screen":
                    // Width and height are cast to int, so fractions are dropped.
                    EngineHost.SetScreen((int)Number(words[1]), (int)Number(words[2]));
                    EngineHost.Frame(Step);
                    return "";
                case "focus":
                    // Any word but "on" takes focus away.
                    EngineHost.Focus(rest == "on");
                    EngineHost.Frame(Step);
                    return "";
                case "platform":
                    // The native layer reports that the platform opened.
                    AppRuntimesEvents.PlatformOpened();
                    EngineHost.Frame(Step);
                    return "";
            }
            return "unknown command " + words[0] + "\n";
        }

        /// <summary>Each active Text's text, and each Button's name with its screen centre and whether it is
        /// enabled, in drawing order.</summary>
        private static string Show()
        {
            var screen = new StringBuilder();
            // Roots are walked depth first; an inactive object is skipped with all its children,
            // because Describe stops there.
            foreach (GameObject root in EngineHost.Roots) Describe(root.transform, screen);
            return screen.ToString();
        }

        private static void Describe(Transform node, StringBuilder screen)
        {
            if (!node.gameObject.activeSelf) return;
            Text text = node.GetComponent<Text>();
            // Texts that are disabled or empty print nothing.
            if (text != null && text.enabled && text.text.Length > 0) screen.AppendLine("  " + text.text);
            Button button = node.GetComponent<Button>();
            if (button != null && button.enabled)
                screen.AppendLine("[" + node.name + "] " + Centre((RectTransform)node) + (button.IsInteractable() ? "" : " disabled"));
            foreach (Transform child in node) Describe(child, screen);
        }

        /// <summary>The active objects so named, in drawing order.</summary>
        private static List<RectTransform> Named(string name)
        {
            var found = new List<RectTransform>();
            void Visit(Transform node)
            {
                if (!node.gameObject.activeSelf) return;
                // Names must match exactly, case included.
                if (node.name == name && node is RectTransform rect) found.Add(rect);
                foreach (Transform child in node) Visit(child);
            }
            foreach (GameObject root in EngineHost.Roots) Visit(root.transform);
            return found;
        }

        private static string Centre(RectTransform rect)
        {
            // The rect's centre is in local space; TransformPoint gives the point tap and find
            // use, rounded to whole units, e.g. 99.6 becomes 100.
            Vector2 centre = rect.TransformPoint(rect.rect.center);
            return "at " + Mathf.RoundToInt(centre.x) + " " + Mathf.RoundToInt(centre.y);
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse the same whatever the machine's locale.
        /// </summary>
        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);
    }

    public static class Program
    {
        public static void Main()
        {
            var host = new Host();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Blank lines and lines starting with # are skipped without being echoed; every
                // other line is echoed with "> " before its output.
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                Console.Write(host.Run(line));
            }
        }
    }
}
