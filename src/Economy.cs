/*
 * Prices drugs from base values that are copied out of the config at construction, so later config
 * changes do not reach an existing Economy. GetDrugPrice scales the base by quantity, by quality
 * as a percentage and by a random market factor, and GetRiskFactor maps each type to a fixed
 * weight.
 */
using System.Collections.Generic;

namespace DealerGTAV
{
    public class Economy
    {
        private Dictionary<DrugType, int> basePrices;

        public Economy()
        {
            basePrices = new Dictionary<DrugType, int>
            {
                { DrugType.Weed, ConfigManager.Config.PriceWeedBase },
                { DrugType.Meth, ConfigManager.Config.PriceMethBase },
                { DrugType.Cocaine, ConfigManager.Config.PriceCocaineBase },
                { DrugType.MDMA, ConfigManager.Config.PriceMDMABase },
                { DrugType.LSD, ConfigManager.Config.PriceLSDBase }
            };
        }

        public int GetBasePrice(DrugType type)
        {
            if (basePrices.ContainsKey(type))
                return basePrices[type];
            // A type without an entry gets 50 here, while GetDrugPrice returns 0 for the same
            // type.
            return 50;
        }

        public int GetDrugPrice(DrugType type, int quantity, int quality = 100)
        {
            if (!basePrices.ContainsKey(type))
                return 0;

            int basePrice = basePrices[type];
            // Quality Multiplier: 100% quality = 1.0 multiplier. 50% quality = 0.5 multiplier.
            double qMult = quality / 100.0;
            // NextDouble lies in [0, 1), so marketRandom lies in [0.9, 1.1).
            double marketRandom = (DealerMain.GlobalRandom.NextDouble() * 0.2) + 0.9;

            // The result is truncated, not rounded: base 100, quantity 3, quality 80 and factor
            // 1.05 give (int)252.0 = 252.
            return (int)(basePrice * quantity * qMult * marketRandom);
        }

        public double GetRiskFactor(DrugType type)
        {
            switch (type)
            {
                case DrugType.Weed: return 0.2;
                case DrugType.MDMA: return 0.4;
                case DrugType.LSD: return 0.5;
                case DrugType.Meth: return 0.7;
                case DrugType.Cocaine: return 0.9;
                default: return 0.1;
            }
        }
    }
}
