// Stand-in for the game's .NET script host API (ScriptHookVDotNet v3, namespaces GTA, GTA.Math,
// GTA.Native and GTA.UI). The game can't run here, so this assembly keeps a small in-memory world
// instead: the peds, vehicles, props and blips that scripts and the console host create, a game
// clock, the player, and the screen output written to standard output. It holds only the members
// the mod calls. The console host (stubs/ScriptHost) drives it through the internal members.
using System;
using System.Windows.Forms;

namespace GTA
{
    /// <summary>
    /// Base class of every script; the host creates each subclass, raises Tick once per frame,
    /// KeyDown on a key press and Aborted when the script is unloaded.
    /// </summary>
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event EventHandler Aborted;

        /// <summary>
        /// Lets one frame of game time pass before the caller goes on.
        /// </summary>
        public static void Yield()
        {
            Game.AdvanceTime(Game.FrameTime);
        }

        internal void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseKeyDown(Keys key)
        {
            KeyDown?.Invoke(this, new KeyEventArgs(key));
        }

        internal void RaiseAborted()
        {
            Aborted?.Invoke(this, EventArgs.Empty);
        }
    }
}
