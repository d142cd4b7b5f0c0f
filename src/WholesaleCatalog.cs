/*
 * Supplies the list of bulk goods that can be ordered. It merges a hand-written table of
 * resources, each with fixed order sizes and pricing, with materials from other packages that are
 * found by scanning the def database and priced by market-value bands. The scan runs once and is
 * cached until ResolveDefs clears it, so its first run must come after defs are loaded. Every read
 * of AvailableResources copies the manual table, appends the cached automatic entries and drops
 * any entry whose def name is not in the database. Each caller therefore gets a fresh list it may
 * change freely. Category filtering is a plain string match applied on top of that list.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace CustomWholesale
{
    public static class WholesaleCatalog
    {
        /// <summary>
        /// Constructor arguments are def name, category, minimum quantity, step and maximum
        /// quantity, then an optional price multiplier and discount-floor override. Entries without
        /// an override take their floor from settings. The category argument decides the grouping,
        /// not the banner comment above an entry, so DeathrestCapacitySerum is listed under
        /// Medical. Def names the loaded game lacks stay in this table but are filtered out by
        /// AvailableResources.
        /// </summary>
        private static readonly List<WholesaleResource> resources = new List<WholesaleResource>
        {
            // ── Infrastructure ──────────────────────────────────
            new WholesaleResource("WoodLog", WholesaleCategories.Infrastructure, 150, 50, 5000),
            new WholesaleResource("Steel", WholesaleCategories.Infrastructure, 100, 50, 5000),
            new WholesaleResource("Plasteel", WholesaleCategories.Infrastructure, 50, 25, 2000),
            new WholesaleResource("Uranium", WholesaleCategories.Infrastructure, 25, 25, 1000),
            new WholesaleResource("Chemfuel", WholesaleCategories.Infrastructure, 100, 50, 3000),
            new WholesaleResource("BlocksSlate", WholesaleCategories.Infrastructure, 200, 100, 5000),
            new WholesaleResource("BlocksSandstone", WholesaleCategories.Infrastructure, 200, 100, 5000),
            new WholesaleResource("BlocksLimestone", WholesaleCategories.Infrastructure, 200, 100, 5000),
            new WholesaleResource("BlocksGranite", WholesaleCategories.Infrastructure, 200, 100, 5000),
            new WholesaleResource("BlocksMarble", WholesaleCategories.Infrastructure, 200, 100, 5000),

            // ── Spacer ──────────────────────────────────────────
            new WholesaleResource("ComponentIndustrial", WholesaleCategories.Spacer, 10, 10, 500),
            new WholesaleResource("ComponentSpacer", WholesaleCategories.Spacer, 5, 5, 200),

            // ── Textile ─────────────────────────────────────────
            new WholesaleResource("Cloth", WholesaleCategories.Textile, 150, 50, 5000),
            new WholesaleResource("Synthread", WholesaleCategories.Textile, 50, 25, 2000),
            new WholesaleResource("DevilstrandCloth", WholesaleCategories.Textile, 50, 25, 2000),
            new WholesaleResource("Hyperweave", WholesaleCategories.Textile, 25, 25, 1000),

            // ── Medical ─────────────────────────────────────────
            new WholesaleResource("MedicineHerbal", WholesaleCategories.Medical, 25, 25, 1000),
            new WholesaleResource("MedicineIndustrial", WholesaleCategories.Medical, 10, 10, 500),
            new WholesaleResource("MedicineUltratech", WholesaleCategories.Medical, 5, 5, 200),
            new WholesaleResource("Neutroamine", WholesaleCategories.Medical, 50, 25, 2000),
            new WholesaleResource("Penoxycyline", WholesaleCategories.Medical, 10, 10, 500),

            // ── Food ────────────────────────────────────────────
            new WholesaleResource("MealSimple", WholesaleCategories.Food, 20, 10, 500),
            new WholesaleResource("MealFine", WholesaleCategories.Food, 20, 10, 500),
            new WholesaleResource("MealLavish", WholesaleCategories.Food, 10, 10, 300),
            new WholesaleResource("MealSurvivalPack", WholesaleCategories.Food, 20, 10, 500),
            new WholesaleResource("Pemmican", WholesaleCategories.Food, 200, 100, 5000),
            new WholesaleResource("Kibble", WholesaleCategories.Food, 200, 100, 5000),

            // ── Military ────────────────────────────────────────
            new WholesaleResource("Shell_HighExplosive", WholesaleCategories.Military, 10, 10, 300),

            // ── Biotech ─────────────────────────────────────────
            new WholesaleResource("HemogenPack", WholesaleCategories.Biotech, 20, 10, 500),
            new WholesaleResource("SubcoreBasic", WholesaleCategories.Biotech, 5, 5, 100,
                priceMultiplier: 1.5f, minDiscountOverride: 0.80f),
            new WholesaleResource("SubcoreRegular", WholesaleCategories.Biotech, 3, 3, 60,
                priceMultiplier: 2.0f, minDiscountOverride: 0.80f),
            new WholesaleResource("SubcoreHigh", WholesaleCategories.Biotech, 1, 1, 30,
                priceMultiplier: 2.5f, minDiscountOverride: 0.80f),
            new WholesaleResource("SignalChip", WholesaleCategories.Biotech, 1, 1, 20,
                priceMultiplier: 2.5f, minDiscountOverride: 0.80f),
            new WholesaleResource("PowerfocusChip", WholesaleCategories.Biotech, 1, 1, 20,
                priceMultiplier: 2.5f, minDiscountOverride: 0.80f),
            new WholesaleResource("NanostructuringChip", WholesaleCategories.Biotech, 1, 1, 20,
                priceMultiplier: 3.0f, minDiscountOverride: 0.80f),
            new WholesaleResource("ArchiteCapsule", WholesaleCategories.Biotech, 5, 5, 100,
                priceMultiplier: 2.0f, minDiscountOverride: 0.80f),
            new WholesaleResource("DeathrestCapacitySerum", WholesaleCategories.Medical, 1, 1, 20,
                priceMultiplier: 2.0f, minDiscountOverride: 0.80f),

            // ── Anomaly ─────────────────────────────────────────
            new WholesaleResource("Bioferrite", WholesaleCategories.Anomaly, 100, 50, 3000,
                priceMultiplier: 1.25f),
            new WholesaleResource("Leather_Dread", WholesaleCategories.Anomaly, 25, 25, 1000,
                priceMultiplier: 1.5f),
            new WholesaleResource("Shard", WholesaleCategories.Anomaly, 3, 1, 30,
                priceMultiplier: 3.0f, minDiscountOverride: 0.80f),
            new WholesaleResource("RevenantSpine", WholesaleCategories.Anomaly, 1, 1, 10,
                priceMultiplier: 4.0f, minDiscountOverride: 0.90f),
            new WholesaleResource("VoidsightSerum", WholesaleCategories.Anomaly, 5, 5, 100,
                priceMultiplier: 1.5f, minDiscountOverride: 0.80f),
            new WholesaleResource("MetalbloodSerum", WholesaleCategories.Anomaly, 5, 5, 100,
                priceMultiplier: 1.5f, minDiscountOverride: 0.80f),
            new WholesaleResource("JuggernautSerum", WholesaleCategories.Anomaly, 5, 5, 100,
                priceMultiplier: 2.0f, minDiscountOverride: 0.80f),
            new WholesaleResource("MindNumbSerum", WholesaleCategories.Anomaly, 5, 5, 100,
                priceMultiplier: 1.5f, minDiscountOverride: 0.80f),
            new WholesaleResource("GhoulResurrectionSerum", WholesaleCategories.Anomaly, 3, 3, 60,
                priceMultiplier: 2.0f, minDiscountOverride: 0.80f),
        };

        /// <summary>
        /// Null until first use and again after ResolveDefs; when set it holds only the scanned
        /// entries, sorted by label.
        /// </summary>
        private static List<WholesaleResource> cachedAutoResources;

        public static List<WholesaleResource> AvailableResources
        {
            get
            {
                // Copies the manual table so that AddRange never grows the static list; manual
                // entries come first in declared order, automatic ones after.
                List<WholesaleResource> list = new List<WholesaleResource>(resources);
                list.AddRange(AutoResources);
                // Reading ThingDef here resolves each def lazily; entries whose name is not in the
                // database return null and are dropped, so callers never receive unresolved
                // entries.
                return list.Where(resource => resource.ThingDef != null).ToList();
            }
        }

        private static List<WholesaleResource> AutoResources
        {
            get
            {
                // The first read after startup or after ResolveDefs scans every def once; later
                // reads reuse the same list.
                if (cachedAutoResources == null)
                {
                    cachedAutoResources = BuildAutoResources();
                }

                return cachedAutoResources;
            }
        }

        private static List<WholesaleResource> BuildAutoResources()
        {
            // Def names from the manual table are excluded from the scan, so a material never
            // appears twice with conflicting terms.
            HashSet<string> manualDefs = new HashSet<string>(resources.Select(resource => resource.thingDefName));
            List<WholesaleResource> autoResources = new List<WholesaleResource>();

            foreach (ThingDef thingDef in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                if (!ShouldAutoInclude(thingDef, manualDefs))
                {
                    continue;
                }

                // All sizing and pricing derive from base market value through the same bands.
                // Example: a value of 30 falls in the band up to 50, giving multiplier 1.5,
                // discount floor 0.70, minimum 50, step 25 and maximum 1000. A value of 500 gives
                // 3, 0.85, 5, step 2 and maximum 100.
                float marketValue = thingDef.BaseMarketValue;
                float multiplier = AutoPriceMultiplier(marketValue);
                float minDiscount = AutoMinDiscount(marketValue);
                int minQuantity = AutoMinQuantity(marketValue);
                int step = AutoStep(minQuantity);
                int maxQuantity = AutoMaxQuantity(marketValue);

                autoResources.Add(new WholesaleResource(
                    thingDef.defName,
                    WholesaleCategories.ModMaterial,
                    minQuantity,
                    step,
                    maxQuantity,
                    multiplier,
                    minDiscount));
            }

            // Sorting by the translated label puts the ModMaterial entries in alphabetical display
            // order; Label resolves each def by name at this point.
            autoResources.SortBy(resource => resource.Label);
            return autoResources;
        }

        /// <summary>
        /// Each test rejects on its own, and they run in order. A def passes only if it is not
        /// already in the manual table, comes from another package, and is a stackable item with
        /// positive value. It also must not be a weapon, apparel, corpse, anything ingestible,
        /// medicine, a placeholder-named def, a genepack or a xenogerm. Finally it must sit in a
        /// matching category or be stuff.
        /// </summary>
        private static bool ShouldAutoInclude(ThingDef thingDef, HashSet<string> manualDefs)
        {
            if (thingDef == null || manualDefs.Contains(thingDef.defName))
            {
                return false;
            }

            if (!IsFromExternalMod(thingDef))
            {
                return false;
            }

            // A stack limit above 1 is required because orders are in bulk quantities; zero or
            // negative value is rejected because every price band keys off market value.
            if (thingDef.category != ThingCategory.Item || thingDef.stackLimit <= 1 || thingDef.BaseMarketValue <= 0f)
            {
                return false;
            }

            if (thingDef.IsWeapon || thingDef.IsApparel || thingDef.IsCorpse)
            {
                return false;
            }

            if (thingDef.ingestible != null || thingDef.IsMedicine)
            {
                return false;
            }

            // The Unfinished prefix test ignores case, while Blueprint and Frame are
            // case-sensitive substring tests anywhere in the def name.
            if (thingDef.defName.StartsWith("Unfinished", System.StringComparison.OrdinalIgnoreCase)
                || thingDef.defName.Contains("Blueprint")
                || thingDef.defName.Contains("Frame"))
            {
                return false;
            }

            if (thingDef.thingClass == typeof(Genepack) || thingDef.thingClass == typeof(Xenogerm))
            {
                return false;
            }

            if (thingDef.thingCategories == null || thingDef.thingCategories.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < thingDef.thingCategories.Count; i++)
            {
                string categoryName = thingDef.thingCategories[i].defName;
                // These are case-sensitive substring matches on category def names, and the first
                // category that matches admits the def. Broad fragments such as Items admit any
                // category whose name contains them.
                if (categoryName.Contains("Resources")
                    || categoryName.Contains("StoneBlocks")
                    || categoryName.Contains("Manufactured")
                    || categoryName.Contains("Textiles")
                    || categoryName.Contains("Leathers")
                    || categoryName.Contains("Items"))
                {
                    return true;
                }
            }

            // A def that has categories but none that match is still admitted when it can serve as
            // a building material.
            return thingDef.IsStuff;
        }

        /// <summary>
        /// A def counts as external only if its owning package has a non-empty id that, once
        /// lowercased, is none of the listed ids. Defs with no package, or with an empty id, are
        /// treated as not external.
        /// </summary>
        private static bool IsFromExternalMod(ThingDef thingDef)
        {
            ModContentPack modContentPack = thingDef.modContentPack;
            if (modContentPack == null || string.IsNullOrEmpty(modContentPack.PackageId))
            {
                return false;
            }

            string packageId = modContentPack.PackageId.ToLowerInvariant();
            return packageId != "ludeon.rimworld"
                && packageId != "ludeon.rimworld.royalty"
                && packageId != "ludeon.rimworld.ideology"
                && packageId != "ludeon.rimworld.biotech"
                && packageId != "ludeon.rimworld.anomaly"
                && packageId != "ludeon.rimworld.odyssey"
                && packageId != "codex.customwholesale";
        }

        /// <summary>
        /// Bands include their upper edge: a value of exactly 2 gets 1.1, a value just above 2 gets
        /// 1.25, and anything above 200 gets 3. The four banded helpers use identical thresholds,
        /// so all of one item's terms come from one band.
        /// </summary>
        private static float AutoPriceMultiplier(float marketValue)
        {
            if (marketValue <= 2f) return 1.1f;
            if (marketValue <= 10f) return 1.25f;
            if (marketValue <= 50f) return 1.5f;
            if (marketValue <= 200f) return 2f;
            return 3f;
        }

        private static float AutoMinDiscount(float marketValue)
        {
            if (marketValue <= 2f) return 0.50f;
            if (marketValue <= 10f) return 0.60f;
            if (marketValue <= 50f) return 0.70f;
            if (marketValue <= 200f) return 0.80f;
            return 0.85f;
        }

        /// <summary>
        /// Cheaper goods start at larger orders, from 200 units at a value of 2 or less down to 5
        /// units above 200.
        /// </summary>
        private static int AutoMinQuantity(float marketValue)
        {
            if (marketValue <= 2f) return 200;
            if (marketValue <= 10f) return 100;
            if (marketValue <= 50f) return 50;
            if (marketValue <= 200f) return 10;
            return 5;
        }

        /// <summary>
        /// Takes half the minimum with integer division, floored at 1. With the automatic minimums
        /// of 5 to 200 this yields steps from 2 to 100.
        /// </summary>
        private static int AutoStep(int minQuantity)
        {
            return Mathf.Max(1, minQuantity / 2);
        }

        /// <summary>
        /// Caps shrink as value rises, from 5000 units in the cheapest band to 100 above 200.
        /// </summary>
        private static int AutoMaxQuantity(float marketValue)
        {
            if (marketValue <= 2f) return 5000;
            if (marketValue <= 10f) return 3000;
            if (marketValue <= 50f) return 1000;
            if (marketValue <= 200f) return 300;
            return 100;
        }

        public static List<WholesaleResource> AvailableResourcesForCategory(string category)
        {
            List<WholesaleResource> available = AvailableResources;
            // All is a pseudo-category meaning no filter. Any other string must match a resource's
            // category exactly, so an unknown category returns an empty list.
            if (category == WholesaleCategories.All)
                return available;
            return available.Where(r => r.category == category).ToList();
        }

        /// <summary>
        /// Replaces each manual entry's def with a fresh lookup, even one that was already found,
        /// and clears the automatic cache so the next AutoResources read rescans the database.
        /// </summary>
        public static void ResolveDefs()
        {
            for (int i = 0; i < resources.Count; i++)
            {
                resources[i].ResolveDef();
            }

            cachedAutoResources = null;
        }
    }
}
