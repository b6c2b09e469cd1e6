using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace DealerGTAV
{
    /// <summary>
    /// Follows one police report at a time: a witness call raises the wanted level and marks the
    /// spot, and the report ends when the player is arrested, which confiscates the drugs carried,
    /// or gets away.
    /// </summary>
    public class WantedSystem
    {
        private PlayerInventory inventory;
        private Blip reportBlip;
        private bool isReportActive;

        public WantedSystem(PlayerInventory inv)
        {
            inventory = inv;
        }

        public void ReportCrime(Vector3 position)
        {
            if (Game.Player.WantedLevel < 1) Game.Player.WantedLevel = 1;

            // A new report replaces the blip of the last one.
            CleanUp();
            reportBlip = World.CreateBlip(position, 150f);
            reportBlip.Color = BlipColor.Blue;
            reportBlip.Alpha = 110;
            reportBlip.Name = "Police Report";
            isReportActive = true;

            Notification.Show("~r~A witness called the police on you!");
        }

        /// <summary>
        /// Ending the report on the first arrest or escape means one report confiscates at most
        /// once.
        /// </summary>
        public void Process()
        {
            if (!isReportActive) return;

            if (Function.Call<bool>(Hash.IS_PLAYER_BEING_ARRESTED, Game.Player, true))
            {
                inventory.Clear();
                Notification.Show("~r~Busted! The police confiscated your drugs.");
                EndReport();
            }
            else if (Game.Player.WantedLevel == 0)
            {
                Notification.Show("~g~You got away from the police.");
                EndReport();
            }
        }

        private void EndReport()
        {
            isReportActive = false;
            CleanUp();
        }

        public void CleanUp()
        {
            if (reportBlip != null && reportBlip.Exists()) reportBlip.Delete();
            reportBlip = null;
        }
    }
}
