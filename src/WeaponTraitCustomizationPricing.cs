/*
 * Supplies the trait part of a weapon price: a multiplier that grows with the number of traits,
 * and a flat surcharge per trait taken from the trait's own market value offset.
 */
using RimWorld;
using UnityEngine;

namespace CustomWholesale
{
    public static class WeaponTraitCustomizationPricing
    {
        public static float TraitCountMultiplier(int count)
        {
            if (count <= 0) return 1.0f;
            if (count == 1) return 2.0f;
            if (count == 2) return 4.0f;
            // Three or more traits all use 7x.
            return 7.0f;
        }

        public static int TraitSurcharge(WeaponTraitDef trait)
        {
            // The surcharge is at least 500, otherwise double the offset: offset 400 gives 800,
            // offset 100 gives 500.
            return Mathf.CeilToInt(Mathf.Max(500f, NativeMarketValueOffset(trait) * 2f));
        }

        public static float NativeMarketValueOffset(WeaponTraitDef trait)
        {
            if (trait == null) return 0f;

            var value = trait.marketValueOffset;
            if (trait.statOffsets != null)
            {
                for (int i = 0; i < trait.statOffsets.Count; i++)
                {
                    var stat = trait.statOffsets[i];
                    if (stat.stat == StatDefOf.MarketValue)
                    {
                        value += stat.value;
                    }
                }
            }

            return value;
        }
    }
}
