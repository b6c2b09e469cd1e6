using GTA.Math;

namespace DealerGTAV
{
    /// <summary>
    /// Phone contact. Loyalty sets the maximum order size and moves up every third purchase.
    /// </summary>
    public class Client
    {
        public string Name { get; set; }
        public DrugType PreferredDrug { get; set; }
        public int TotalPurchases { get; set; } = 0;
        /// <summary>
        /// Default of 1. Declines and aborts never push it lower, though a failed delivery can drop
        /// it to 0.
        /// </summary>
        public int LoyaltyLevel { get; set; } = 1; // 1 to 5 stars

        public Client(string name, DrugType drug)
        {
            Name = name;
            PreferredDrug = drug;
        }
    }

    public class DeliveryOrder
    {
        public Client Client { get; set; }
        public DrugType Drug { get; set; }
        public int Quantity { get; set; }
        public int Payment { get; set; }
        public int Tip { get; set; }
        public Vector3 Location { get; set; }
        /// <summary>
        /// Raised by 45 000 each time the client starts boarding, and lowered again when the
        /// client misses the car.
        /// </summary>
        public int TimeLimit { get; set; } // ms
        /// <summary>
        /// -1 means offered but not yet accepted.
        /// </summary>
        public int StartTime { get; set; } // Game.GameTime when accepted
        public GTA.Blip DeliveryBlip { get; set; }
        public GTA.Ped ClientPed { get; set; }
        public GTA.Model clientModel;
        public int DeliveryState { get; set; } = 0; // 0=NotNear, 1=Entering, 2=Payment, 3=Leaving
        /// <summary>
        /// Absolute GameTime deadline, read in states 2 and 3.
        /// </summary>
        public int StateTimer { get; set; } = 0;
    }
}
