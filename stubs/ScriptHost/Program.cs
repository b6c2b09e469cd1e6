// Console host standing in for the game's script host (see ScriptHost.cs).
using System;

namespace ScriptHost
{
    public static class Program
    {
        public static void Main()
        {
            ScriptHost host = new ScriptHost(AppDomain.CurrentDomain.BaseDirectory);
            host.LoadScripts("scripts");
            host.Tick();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!host.Execute(line)) return;
            }
            host.Quit();
        }
    }
}
