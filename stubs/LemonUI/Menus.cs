// Stand-in for the LemonUI menu library, which can't be had here: a menu pool, menus and items
// with only the members the mod calls. The visible menus take the frontend controls each time the
// pool is processed; instead of drawing, a menu writes itself to standard output at the end of a
// frame in which it opened or changed, and says when it closed.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using LemonUI.Menus;

namespace LemonUI
{
    public class ObjectPool
    {
        private readonly List<NativeMenu> menus = new List<NativeMenu>();

        public ObjectPool()
        {
            // Menus that closed are reported before those that opened.
            Game.FrameEnded += () =>
            {
                foreach (NativeMenu menu in menus.OrderBy(m => m.Visible)) menu.PrintIfChanged();
            };
        }

        public void Add(NativeMenu menu)
        {
            menus.Add(menu);
        }

        /// <summary>
        /// Each menu that is visible when this starts handles this frame's controls once.
        /// </summary>
        public void Process()
        {
            foreach (NativeMenu menu in menus.Where(m => m.Visible).ToList())
            {
                if (menu.Visible) menu.ProcessControls();
            }
        }

        public void HideAll()
        {
            foreach (NativeMenu menu in menus.ToList()) menu.Visible = false;
        }
    }
}

namespace LemonUI.Menus
{
    public class NativeItem
    {
        public NativeItem(string title) : this(title, "")
        {
        }

        public NativeItem(string title, string description)
        {
            Title = title;
            Description = description;
        }

        public string Title { get; }

        public string Description { get; }

        public bool Enabled { get; set; } = true;

        public event EventHandler Activated;

        internal void Activate()
        {
            Activated?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NativeMenu
    {
        private readonly List<NativeItem> items = new List<NativeItem>();
        private string name;
        private bool visible;
        private bool changed;
        private bool shown;
        private int selected;

        public NativeMenu(string title, string subtitle) : this(title, subtitle, "")
        {
        }

        public NativeMenu(string title, string subtitle, string description)
        {
            Title = title;
            name = subtitle;
        }

        public string Title { get; }

        /// <summary>
        /// The text on the bar under the title; the subtitle until set.
        /// </summary>
        public string Name
        {
            get => name;
            set
            {
                name = value;
                changed = true;
            }
        }

        /// <summary>
        /// Hiding a visible menu, by backing out or by setting this to false, raises Closed.
        /// </summary>
        public bool Visible
        {
            get => visible;
            set
            {
                if (value == visible) return;
                visible = value;
                changed = true;
                if (!value) Closed?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler Closed;

        public void Clear()
        {
            items.Clear();
            selected = 0;
            changed = true;
        }

        public void Add(NativeItem item)
        {
            items.Add(item);
            changed = true;
        }

        /// <summary>
        /// Up and down move the selection round the list, accept activates the selected item if
        /// it is enabled, and cancel closes the menu.
        /// </summary>
        internal void ProcessControls()
        {
            if (Game.IsControlJustPressed(Control.FrontendUp) && items.Count > 0)
            {
                selected = (selected + items.Count - 1) % items.Count;
                changed = true;
            }
            else if (Game.IsControlJustPressed(Control.FrontendDown) && items.Count > 0)
            {
                selected = (selected + 1) % items.Count;
                changed = true;
            }
            else if (Game.IsControlJustPressed(Control.FrontendAccept))
            {
                if (selected < items.Count && items[selected].Enabled) items[selected].Activate();
            }
            else if (Game.IsControlJustPressed(Control.FrontendCancel))
            {
                Visible = false;
            }
        }

        /// <summary>
        /// Prints the menu if it opened or changed since it last printed, or says it closed.
        /// </summary>
        internal void PrintIfChanged()
        {
            if (visible && changed)
            {
                Console.WriteLine("[Menu] " + Title + " | " + name);
                for (int i = 0; i < items.Count; i++)
                {
                    NativeItem item = items[i];
                    string line = (i == selected ? "  > " : "    ") + item.Title + (item.Enabled ? "" : " (disabled)");
                    Console.WriteLine(string.IsNullOrEmpty(item.Description) ? line : line + " :: " + item.Description);
                }
            }
            else if (!visible && shown)
            {
                Console.WriteLine("[Menu] " + Title + " closed");
            }
            shown = visible;
            changed = false;
        }
    }
}
