// Console host standing in for the game's script host, which can't run here. It loads the scripts,
// runs the game's frames (50 ms of game time each) and plays the game's and the player's part from
// typed commands; Program reads the commands from standard input, and tests call this class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;

namespace ScriptHost
{
    public class ScriptHost
    {
        public const string Commands = "wait SECONDS | key KEY | press CONTROL [N] | input TEXT | goto X Y Z | ped X Y Z | car X Y Z | "
            + "enter | exit | money N | time HH:MM | waypoint X Y Z | wanted N | arrest | status | blips | quit";

        private static readonly TextWriter console = Console.Out;
        private readonly List<Script> scripts = new List<Script>();
        private readonly StringWriter transcript = new StringWriter();

        /// <summary>
        /// Starts a new world, with the given folder as the game's folder and working directory.
        /// </summary>
        public ScriptHost(string gameFolder)
        {
            Directory.CreateDirectory(gameFolder);
            Directory.SetCurrentDirectory(gameFolder);
            Console.SetOut(new TeeWriter(console, transcript));
            World.Reset();
        }

        /// <summary>
        /// Everything written to standard output since this host started.
        /// </summary>
        public string Output => transcript.ToString();

        public IList<string> Notifications => Notification.Log;

        public IEnumerable<Blip> Blips => World.Blips;

        public void LoadScripts(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                Load(Assembly.LoadFrom(file));
            }
        }

        /// <summary>
        /// Creates one instance of each Script subclass in the assembly.
        /// </summary>
        public void Load(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
            {
                try
                {
                    scripts.Add((Script)Activator.CreateInstance(type));
                    Console.WriteLine("[Host] Loaded " + type.FullName);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[Host] " + type.FullName + " failed to start: " + (e.InnerException ?? e));
                }
            }
        }

        /// <summary>
        /// Runs one frame: game time moves on and every script ticks.
        /// </summary>
        public void Tick()
        {
            Game.AdvanceTime(Game.FrameTime);
            Raise(s => s.RaiseTick());
            Game.EndFrame();
        }

        public void Wait(double seconds)
        {
            for (int frames = (int)System.Math.Ceiling(seconds * 1000 / Game.FrameTime); frames > 0; frames--) Tick();
        }

        public void Key(Keys key)
        {
            Raise(s => s.RaiseKeyDown(key));
            Tick();
        }

        public void Press(GTA.Control control, int times = 1)
        {
            for (int i = 0; i < times; i++)
            {
                Game.Press(control);
                Tick();
            }
        }

        /// <summary>
        /// Queues text for the next on-screen keyboard a script opens.
        /// </summary>
        public void Input(string text)
        {
            Game.QueueInput(text);
        }

        /// <summary>
        /// Moves the player, or the vehicle the player is in.
        /// </summary>
        public void Goto(Vector3 position)
        {
            Ped player = Game.Player.Character;
            if (player.IsInVehicle()) player.CurrentVehicle.Position = position;
            else player.Position = position;
            Tick();
        }

        public Ped SpawnPed(Vector3 position)
        {
            Ped ped = World.CreatePed(new Model("a_m_y_hipster_01"), position);
            Console.WriteLine("[Host] Pedestrian " + ped.Handle + " at " + position);
            Tick();
            return ped;
        }

        public Vehicle SpawnCar(Vector3 position)
        {
            Vehicle vehicle = World.CreateVehicle(VehicleHash.Sultan, position);
            Console.WriteLine("[Host] " + vehicle.LocalizedName + " at " + position + ", plate " + vehicle.Mods.LicensePlate);
            Tick();
            return vehicle;
        }

        /// <summary>
        /// Puts the player in the driver seat of the nearest vehicle within 10 m.
        /// </summary>
        public void Enter()
        {
            Ped player = Game.Player.Character;
            Vehicle vehicle = World.GetAllVehicles().Where(v => v.Position.DistanceTo(player.Position) < 10f)
                .OrderBy(v => v.Position.DistanceTo(player.Position)).FirstOrDefault();
            if (vehicle == null) Console.WriteLine("[Host] No vehicle within 10 m.");
            else if (!vehicle.Seat(player, VehicleSeat.Driver)) Console.WriteLine("[Host] The driver seat is taken.");
            else Console.WriteLine("[Host] You are driving the " + vehicle.LocalizedName + " (" + vehicle.Mods.LicensePlate + ").");
            Tick();
        }

        public void Exit()
        {
            Ped player = Game.Player.Character;
            if (player.IsInVehicle()) player.CurrentVehicle.Unseat(player);
            Tick();
        }

        /// <summary>
        /// The police arrest a wanted player: the arrest runs for a frame, then the wanted level is
        /// cleared.
        /// </summary>
        public void Arrest()
        {
            Player player = Game.Player;
            if (player.WantedLevel == 0)
            {
                Console.WriteLine("[Host] Nobody is after you.");
                return;
            }
            player.IsBeingArrested = true;
            Tick();
            player.IsBeingArrested = false;
            player.WantedLevel = 0;
            Console.WriteLine("[Host] Busted.");
            Tick();
        }

        public string Status()
        {
            Ped player = Game.Player.Character;
            Vehicle vehicle = player.CurrentVehicle;
            return "Money $" + Game.Player.Money + " | Wanted " + Game.Player.WantedLevel + " | Position " + player.Position
                + " | Vehicle " + (vehicle == null ? "none" : vehicle.LocalizedName + " (" + vehicle.Mods.LicensePlate + ")")
                + " | Clock " + World.CurrentDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        public string DescribeBlips()
        {
            return string.Join(Environment.NewLine, World.Blips.Select(b => "'" + b.Name + "' at " + b.Position + ", " + b.Color
                + (b.Radius > 0 ? ", radius " + b.Radius.ToString(CultureInfo.InvariantCulture) : "")));
        }

        /// <summary>
        /// Unloads every script, raising Aborted.
        /// </summary>
        public void Quit()
        {
            foreach (Script script in scripts.ToList()) Abort(script);
        }

        /// <summary>
        /// Runs one typed command; returns false after quit.
        /// </summary>
        public bool Execute(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "wait": Wait(double.Parse(words[1], CultureInfo.InvariantCulture)); break;
                    case "key": Key((Keys)Enum.Parse(typeof(Keys), words[1], true)); break;
                    case "press": Press((GTA.Control)Enum.Parse(typeof(GTA.Control), words[1], true), words.Length > 2 ? int.Parse(words[2]) : 1); break;
                    case "input": Input(line.Trim().Substring(5).Trim()); break;
                    case "goto": Goto(ParseVector(words)); break;
                    case "ped": SpawnPed(ParseVector(words)); break;
                    case "car": SpawnCar(ParseVector(words)); break;
                    case "enter": Enter(); break;
                    case "exit": Exit(); break;
                    case "money": Game.Player.Money = int.Parse(words[1]); Tick(); break;
                    case "time": World.CurrentTimeOfDay = TimeSpan.ParseExact(words[1], "h\\:mm", CultureInfo.InvariantCulture); Tick(); break;
                    case "waypoint": World.Waypoint = ParseVector(words); Tick(); break;
                    case "wanted": Game.Player.WantedLevel = int.Parse(words[1]); Tick(); break;
                    case "arrest": Arrest(); break;
                    case "status": Console.WriteLine(Status()); break;
                    case "blips": Console.WriteLine(DescribeBlips()); break;
                    case "quit": Quit(); return false;
                    default: Console.WriteLine("[Host] Commands: " + Commands); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is OverflowException)
            {
                Console.WriteLine("[Host] Can't read '" + line.Trim() + "'. Commands: " + Commands);
            }
            return true;
        }

        private static Vector3 ParseVector(string[] words)
        {
            return new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture),
                float.Parse(words[3], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Raises an event on every script; a script whose handler throws is reported and aborted.
        /// </summary>
        private void Raise(Action<Script> raise)
        {
            foreach (Script script in scripts.ToList())
            {
                try
                {
                    raise(script);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[Host] " + script.GetType().FullName + " threw and is aborted: " + e);
                    Abort(script);
                }
            }
        }

        private void Abort(Script script)
        {
            scripts.Remove(script);
            try
            {
                script.RaiseAborted();
            }
            catch (Exception e)
            {
                Console.WriteLine("[Host] " + script.GetType().FullName + " threw while aborting: " + e);
            }
        }

        private sealed class TeeWriter : TextWriter
        {
            private readonly TextWriter first;
            private readonly TextWriter second;

            public TeeWriter(TextWriter first, TextWriter second)
            {
                this.first = first;
                this.second = second;
            }

            public override Encoding Encoding => first.Encoding;

            public override void Write(char value)
            {
                first.Write(value);
                second.Write(value);
            }

            public override void Write(string value)
            {
                first.Write(value);
                second.Write(value);
            }
        }
    }
}
