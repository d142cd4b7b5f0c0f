/*
 * Builds the list of weapons and apparel that can be ordered custom-made, once and then from
 * cache, by scanning every def and keeping non-stackable items that pass a set of exclusions. Each
 * kept def is tagged ranged, melee, clothing or armor. The list is sorted by translated category
 * label and then by item label. Per-faction queries filter the cached list on each call without
 * changing it, and Reset discards the cache so the next read rescans.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace CustomWholesale
{
    public static class EquipmentCustomizationCatalog
    {
        private static List<CustomItemOption> cachedItems;

        public static List<CustomItemOption> AvailableItems
        {
            get
            {
                if (cachedItems == null)
                {
                    cachedItems = BuildItems();
                }

                return cachedItems;
            }
        }

        /// <summary>
        /// The category must match exactly, and the faction test is delegated per item, so results
        /// vary by faction while the cache stays the same.
        /// </summary>
        public static List<CustomItemOption> AvailableItemsForCategory(string category, Faction faction)
        {
            return AvailableItems
                .Where(item => item.category == category && EquipmentCustomizationUtility.FactionCanSupplyItem(faction, item.ThingDef, item.category))
                .ToList();
        }

        private static List<CustomItemOption> BuildItems()
        {
            List<CustomItemOption> items = new List<CustomItemOption>();

            foreach (ThingDef thingDef in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                string category;
                if (!ShouldInclude(thingDef, out category))
                {
                    continue;
                }

                items.Add(new CustomItemOption(thingDef, category));
            }

            items.SortBy(item => EquipmentCustomizationCategories.LabelFor(item.category), item => item.Label);
            return items;
        }

        /// <summary>
        /// category stays null on the early rejects. A weapon or apparel def rejected only for
        /// stacking still gets its category set, which callers ignore because the result is false.
        /// </summary>
        private static bool ShouldInclude(ThingDef thingDef, out string category)
        {
            category = null;

            if (thingDef == null || thingDef.category != ThingCategory.Item || thingDef.BaseMarketValue <= 0f)
                return false;

            if (thingDef.IsCorpse || thingDef.Minifiable)
                return false;

            if (thingDef.defName.StartsWith("Unfinished", System.StringComparison.OrdinalIgnoreCase)
                || thingDef.defName.Contains("Blueprint")
                || thingDef.defName.Contains("Frame"))
                return false;

            // Defs carrying unique-weapon comp properties are left out, whatever their other
            // traits.
            if (thingDef.GetCompProperties<CompProperties_UniqueWeapon>() != null)
                return false;

            if (IsSpecialOrConsumableEquipment(thingDef))
                return false;

            if (thingDef.IsWeapon)
            {
                category = thingDef.IsRangedWeapon
                    ? EquipmentCustomizationCategories.RangedWeapon
                    : EquipmentCustomizationCategories.MeleeWeapon;
                // Only defs with a stack limit of 1 or less qualify, so each order is for
                // individual pieces.
                return thingDef.stackLimit <= 1;
            }

            if (thingDef.IsApparel)
            {
                category = EquipmentCustomizationUtility.IsArmor(thingDef)
                    ? EquipmentCustomizationCategories.Armor
                    : EquipmentCustomizationCategories.Clothing;
                return thingDef.stackLimit <= 1;
            }

            return false;
        }

        /// <summary>
        /// All name and tag checks are case-insensitive substring tests on lowercased text. The two
        /// lance names are checked only when the def is a weapon.
        /// </summary>
        private static bool IsSpecialOrConsumableEquipment(ThingDef thingDef)
        {
            string defName = thingDef.defName.ToLowerInvariant();

            if (defName.Contains("persona") || defName.Contains("artifact") || defName.Contains("archotech"))
                return true;

            if (thingDef.IsWeapon)
            {
                if (defName.Contains("psychicshocklance") || defName.Contains("psychicinsanitylance"))
                    return true;
            }

            if (thingDef.tradeTags != null)
            {
                for (int i = 0; i < thingDef.tradeTags.Count; i++)
                {
                    string tradeTag = thingDef.tradeTags[i].ToLowerInvariant();
                    if (tradeTag.Contains("artifact") || tradeTag.Contains("questreward"))
                        return true;
                }
            }

            return false;
        }

        public static void Reset()
        {
            cachedItems = null;
        }
    }
}
