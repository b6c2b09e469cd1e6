/*
 * Default base prices for each drug, raw materials and the RV lab, plus a debug switch, held as
 * settable properties that start with these values.
 */
namespace DealerGTAV
{
    public class ModConfig
    {
        public int PriceWeedBase { get; set; } = 30;
        public int PriceMethBase { get; set; } = 120;
        public int PriceCocaineBase { get; set; } = 200;
        public int PriceMDMABase { get; set; } = 80;
        public int PriceLSDBase { get; set; } = 60;

        public int PriceRawMaterials { get; set; } = 10;
        public int PriceRVLab { get; set; } = 25000;

        public bool DebugMode { get; set; } = false;
    }
}
