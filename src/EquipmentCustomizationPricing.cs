/*
 * Prices a custom equipment order. BaseItemPrice gives a per-unit value for the item and material.
 * CalculatePrice multiplies that value by quantity, quality, the Empire high-end surcharge and the
 * relation discount, then rounds up. When weapon traits are chosen, it scales the result by a
 * trait-count multiplier and adds per-trait surcharges scaled by the same discount. Either way the
 * price passes through WeaponDangerUtility.ApplyPriceRules for the item's danger level.
 */
using UnityEngine;
using RimWorld;
using Verse;
using System.Collections.Generic;

namespace CustomWholesale
{
    public static class EquipmentCustomizationPricing
    {
        public const int MaxQuantity = 10;

        public static float GetDiscountMultiplier(int relation)
        {
            return GetDiscountMultiplier(relation, WeaponDangerLevel.Normal);
        }

        /// <summary>
        /// Each relation point takes 0.2% off, but never below the danger level's minimum: relation
        /// 50 gives 1 - 0.1 = 0.9 unless that minimum is higher. A relation of zero or less never
        /// raises the price.
        /// </summary>
        public static float GetDiscountMultiplier(int relation, WeaponDangerLevel dangerLevel)
        {
            if (relation <= 0) return 1.0f;
            return Mathf.Max(WeaponDangerUtility.MinimumDiscount(dangerLevel), 1.0f - relation * 0.002f);
        }

        /// <summary>
        /// Anything below Good, including Normal, falls to the default 1.2, so even Normal quality
        /// costs more than market value.
        /// </summary>
        public static float QualityMultiplier(QualityCategory quality)
        {
            switch (quality)
            {
                case QualityCategory.Good:
                    return 1.5f;
                case QualityCategory.Excellent:
                    return 2.0f;
                case QualityCategory.Masterwork:
                    return 3.5f;
                case QualityCategory.Legendary:
                    return 6.0f;
                default:
                    return 1.2f;
            }
        }

        public static float EmpireHighEndMultiplier(Faction faction, QualityCategory quality)
        {
            if (EquipmentCustomizationUtility.IsEmpireFaction(faction) && quality >= QualityCategory.Masterwork)
                return 1.25f;

            return 1.0f;
        }

        /// <summary>
        /// A null def costs 0. With a material, the stuff-dependent market value is used but never
        /// less than the def's own base value. If the stat lookup throws, the base value (at least
        /// 1) is used instead.
        /// </summary>
        public static float BaseItemPrice(ThingDef thingDef, ThingDef stuffDef)
        {
            if (thingDef == null) return 0;

            if (stuffDef != null)
            {
                try
                {
                    return Mathf.Max(
                        thingDef.GetStatValueAbstract(StatDefOf.MarketValue, stuffDef),
                        thingDef.BaseMarketValue);
                }
                catch
                {
                    return Mathf.Max(thingDef.BaseMarketValue, 1f);
                }
            }

            // A stuff-made item with no material chosen skips the stat lookup and uses its base
            // value, at least 1.
            if (thingDef.MadeFromStuff)
            {
                return Mathf.Max(thingDef.BaseMarketValue, 1f);
            }

            return Mathf.Max(
                thingDef.BaseMarketValue,
                thingDef.GetStatValueAbstract(StatDefOf.MarketValue, null));
        }

        public static int CalculatePrice(ThingDef thingDef, ThingDef stuffDef, QualityCategory quality, int quantity, float discount, Faction faction)
        {
            return CalculatePrice(thingDef, stuffDef, quality, quantity, discount, faction, null);
        }

        public static int CalculatePrice(ThingDef thingDef, ThingDef stuffDef, QualityCategory quality, int quantity, float discount, Faction faction, List<WeaponTraitDef> weaponTraits)
        {
            var basePrice = BaseItemPrice(thingDef, stuffDef);
            var qualityMultiplier = QualityMultiplier(quality);
            var empireMultiplier = EmpireHighEndMultiplier(faction, quality);

            // Example: base 100, quantity 2, Excellent (2.0), not Empire, discount 0.9 gives
            // ceil(360) = 360.
            var itemPrices = Mathf.CeilToInt(basePrice * quantity * qualityMultiplier * empireMultiplier * discount);
            var dangerLevel = WeaponDangerUtility.DangerLevelFor(thingDef);
            if (weaponTraits == null || weaponTraits.Count == 0)
            {
                return WeaponDangerUtility.ApplyPriceRules(itemPrices, dangerLevel);
            }

            var traitMultiplier = WeaponTraitCustomizationPricing.TraitCountMultiplier(weaponTraits.Count);
            var traitSurcharge = 0;
            for (int i = 0; i < weaponTraits.Count; i++)
            {
                traitSurcharge += WeaponTraitCustomizationPricing.TraitSurcharge(weaponTraits[i]);
            }

            // Continuing with one trait whose surcharge is 500: ceil(360 * 2.0 + 500 * 0.9) = 1170
            // before danger rules. The surcharge is added once per order, not per unit.
            var price = Mathf.CeilToInt((itemPrices * traitMultiplier) + (traitSurcharge * discount));
            return WeaponDangerUtility.ApplyPriceRules(price, dangerLevel);
        }
    }
}
