/*
 * Converts faction goodwill into a price discount and applies it to an item def's market value.
 * The overload that takes only goodwill reads the discount floor from the mod settings, or uses
 * 0.5 when settings are absent, and passes it on. The price overload without a multiplier passes
 * 1.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace CustomWholesale
{
    // Price model for the wholesale vendor: market value scaled by a
    // relation-based discount and an optional price multiplier.
    public static class WholesalePricing
    {
        public static float GetDiscountMultiplier(int relation)
        {
            float floor = CustomWholesaleMod.Settings != null ? CustomWholesaleMod.Settings.minDiscount : 0.5f;
            return GetDiscountMultiplier(relation, floor);
        }

        public static float GetDiscountMultiplier(int relation, float minDiscount)
        {
            // Goodwill of zero or less gives no discount. Each positive point takes off 0.5%, so
            // goodwill 40 gives 0.8, and goodwill 100 would give 0.5 before the floor applies.
            if (relation <= 0)
            {
                return 1f;
            }

            // Never drops below the configured minimum discount floor.
            return Mathf.Max(minDiscount, 1f - relation * 0.005f);
        }

        public static int CalculatePrice(ThingDef thingDef, int quantity, float discountMultiplier)
        {
            return CalculatePrice(thingDef, quantity, discountMultiplier, 1f);
        }

        public static int CalculatePrice(ThingDef thingDef, int quantity, float discountMultiplier, float priceMultiplier)
        {
            if (thingDef == null)
            {
                return 0;
            }

            // Rounds up to whole silver. For example, value 3.3 × 10 items × 0.8 = 26.4, which
            // becomes 27. A null def costs nothing.
            return Mathf.CeilToInt(thingDef.BaseMarketValue * quantity * discountMultiplier * priceMultiplier);
        }
    }
}
