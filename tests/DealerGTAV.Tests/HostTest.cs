using System;
using System.Globalization;
using System.IO;
using GTA.Math;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DealerGTAV.Tests
{
    /// <summary>
    /// Runs the mod in the console host, in a game folder of its own, as the host's start does.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string GameFolder = Path.Combine(Path.GetTempPath(), "dealer-tests", Guid.NewGuid().ToString("N"));
        protected ScriptHost.ScriptHost Host;

        protected string ScriptsFile(string name)
        {
            return Path.Combine(GameFolder, "scripts", name);
        }

        /// <summary>
        /// Puts a file in the game's scripts folder, as a former session or the player left it.
        /// </summary>
        protected void WriteScriptsFile(string name, string text)
        {
            Directory.CreateDirectory(Path.Combine(GameFolder, "scripts"));
            File.WriteAllText(ScriptsFile(name), text);
        }

        /// <summary>
        /// A save holding the given drugs ("Type:Quantity:Quality" each) and clients ("Name:Drug:Loyalty").
        /// </summary>
        protected void WriteSave(string drugs = "", int raw = 0, bool lab = false, int couriers = 0, int skill = 0, int trust = 0, string clients = "")
        {
            string drugJson = string.Join(",", Array.ConvertAll(drugs.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), d =>
            {
                string[] p = d.Split(':');
                return $"{{\"Type\":{p[0]},\"Quantity\":{p[1]},\"Quality\":{p[2]}}}";
            }));
            string clientJson = string.Join(",", Array.ConvertAll(clients.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), c =>
            {
                string[] p = c.Split(':');
                return $"{{\"Name\":\"{p[0]}\",\"PreferredDrug\":{p[1]},\"LoyaltyLevel\":{p[2]},\"TotalPurchases\":0}}";
            }));
            WriteScriptsFile("DealerSave.json", $"{{\"RawMaterials\":{raw},\"Drugs\":[{drugJson}],\"HasRVLab\":{(lab ? "true" : "false")},"
                + $"\"Clients\":[{clientJson}],\"CouriersHired\":{couriers},\"CookingSkill\":{skill},\"DailyCooksRemaining\":5,\"LastCookDay\":0,\"SupplierTrustLevel\":{trust}}}");
        }

        /// <summary>
        /// Starts the host, loads the mod with its random rolls seeded, and runs the first frame.
        /// </summary>
        protected void Start(int seed = 1)
        {
            DealerMain.GlobalRandom = new Random(seed);
            Host = new ScriptHost.ScriptHost(GameFolder);
            Host.Load(typeof(DealerMain).Assembly);
            Host.Tick();
        }

        /// <summary>
        /// Seeds the rolls that come next, except those of the phone's clients, which keep the
        /// generator the mod started with.
        /// </summary>
        protected static void Seed(int seed)
        {
            DealerMain.GlobalRandom = new Random(seed);
        }

        /// <summary>
        /// Types the commands into the host and returns what it printed meanwhile.
        /// </summary>
        protected string Run(params string[] commands)
        {
            int start = Host.Output.Length;
            foreach (string command in commands) Host.Execute(command);
            return Host.Output.Substring(start);
        }

        /// <summary>
        /// A command that takes a position, such as "goto", for a point east of the given one.
        /// </summary>
        protected static string At(string command, Vector3 position, float east = 0f)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", command, position.X + east, position.Y, position.Z);
        }

        public void Dispose()
        {
            Host?.Quit();
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            if (Directory.Exists(GameFolder)) Directory.Delete(GameFolder, true);
        }
    }
}
