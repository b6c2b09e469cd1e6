// Part of the script host stand-in (see Script.cs): the screen. What the game would show is written
// to standard output instead; help text and drawn text only when they change from one frame to the
// next. Notifications are also kept in a log.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GTA.UI
{
    public enum Font
    {
        ChaletComprimeCologne
    }

    public enum Alignment
    {
        Right
    }

    public static class Notification
    {
        internal static readonly List<string> Log = new List<string>();

        public static void Show(string message)
        {
            Log.Add(message);
            Console.WriteLine("[Notification] " + message);
        }
    }

    public static class Screen
    {
        private static readonly HashSet<string> shownLastFrame = new HashSet<string>();
        private static readonly HashSet<string> shownThisFrame = new HashSet<string>();
        private static bool isFadedOut;

        public static void ShowHelpTextThisFrame(string helpText)
        {
            ShowThisFrame("[Help] " + helpText);
        }

        public static void ShowSubtitle(string message, int duration)
        {
            Console.WriteLine("[Subtitle] " + message);
        }

        /// <summary>
        /// Sets a flag at once and ignores the time over which the game would fade.
        /// </summary>
        public static void FadeOut(int time)
        {
            if (!isFadedOut) Console.WriteLine("[Screen] fading out");
            isFadedOut = true;
        }

        public static void FadeIn(int time)
        {
            if (isFadedOut) Console.WriteLine("[Screen] fading in");
            isFadedOut = false;
        }

        internal static void ShowThisFrame(string line)
        {
            if (shownThisFrame.Add(line) && !shownLastFrame.Contains(line)) Console.WriteLine(line);
        }

        internal static void Reset()
        {
            shownLastFrame.Clear();
            shownThisFrame.Clear();
            isFadedOut = false;
        }

        internal static void EndFrame()
        {
            shownLastFrame.Clear();
            shownLastFrame.UnionWith(shownThisFrame);
            shownThisFrame.Clear();
        }
    }

    public sealed class TextElement
    {
        private readonly string caption;

        /// <summary>
        /// Only the caption is kept; the library also draws with the position, scale, colour, font,
        /// alignment, shadow and outline given.
        /// </summary>
        public TextElement(string caption, PointF position, float scale, Color color, Font font, Alignment alignment, bool shadow, bool outline)
        {
            this.caption = caption;
        }

        public void Draw()
        {
            Screen.ShowThisFrame("[Text] " + caption);
        }
    }
}
