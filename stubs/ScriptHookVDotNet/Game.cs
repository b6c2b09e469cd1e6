// Part of the script host stand-in (see Script.cs): game time, the player and the player's input.
using System;
using System.Collections.Generic;

namespace GTA
{
    public enum Control
    {
        Context,
        Talk,
        FrontendUp,
        FrontendDown,
        FrontendAccept,
        FrontendCancel
    }

    public enum WindowTitle
    {
        EnterMessage20,
        FMMC_KEY_TIP10
    }

    public sealed class Player
    {
        private int wantedLevel;

        internal Player(Ped character)
        {
            Character = character;
        }

        public Ped Character { get; }

        public int Money { get; set; }

        /// <summary>
        /// Police attention from 0 (none) to 5 stars.
        /// </summary>
        public int WantedLevel
        {
            get => wantedLevel;
            set => wantedLevel = System.Math.Max(0, System.Math.Min(5, value));
        }

        /// <summary>
        /// True while the police are cuffing the player, read by the IS_PLAYER_BEING_ARRESTED native.
        /// </summary>
        internal bool IsBeingArrested { get; set; }
    }

    public static class Game
    {
        /// <summary>
        /// Milliseconds of game time one frame takes.
        /// </summary>
        internal const int FrameTime = 50;

        private static readonly HashSet<Control> justPressed = new HashSet<Control>();
        private static readonly Queue<string> userInput = new Queue<string>();

        /// <summary>
        /// Raised by the host after every script has ticked, so what was drawn in the frame can be
        /// shown.
        /// </summary>
        internal static event Action FrameEnded;

        public static int GameTime { get; private set; }

        public static bool IsLoading => false;

        public static Player Player { get; private set; }

        public static bool IsWaypointActive => World.Waypoint.HasValue;

        /// <summary>
        /// True in the frame in which the control was pressed, whether or not a script disabled it.
        /// </summary>
        public static bool IsControlJustPressed(Control control)
        {
            return justPressed.Contains(control);
        }

        public static void DisableControlThisFrame(Control control)
        {
        }

        /// <summary>
        /// Returns the next text typed for the on-screen keyboard, or "" (cancelled) when none was.
        /// </summary>
        public static string GetUserInput(WindowTitle windowTitle, string defaultText, int maxLength)
        {
            if (userInput.Count == 0)
            {
                Console.WriteLine("[Keyboard] " + windowTitle + ": cancelled");
                return "";
            }
            string text = userInput.Dequeue();
            if (text.Length > maxLength) text = text.Substring(0, maxLength);
            Console.WriteLine("[Keyboard] " + windowTitle + ": " + text);
            return text;
        }

        internal static void Reset(Ped character)
        {
            GameTime = 0;
            Player = new Player(character);
            justPressed.Clear();
            userInput.Clear();
            FrameEnded = null;
        }

        internal static void AdvanceTime(int milliseconds)
        {
            GameTime += milliseconds;
            World.AdvanceClock(milliseconds);
        }

        internal static void Press(Control control)
        {
            justPressed.Add(control);
        }

        internal static void QueueInput(string text)
        {
            userInput.Enqueue(text);
        }

        internal static void EndFrame()
        {
            FrameEnded?.Invoke();
            justPressed.Clear();
            GTA.UI.Screen.EndFrame();
        }
    }
}
