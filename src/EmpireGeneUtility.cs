/*
 * Sells Empire genepacks. A fixed list of categories maps gene display-category defNames to a base
 * price and quantity settings, and an "other" category catches genes whose display category is
 * outside the known set. Categories without matching genes are hidden. Purchase is allowed only
 * with a non-defeated, non-hostile Empire at non-negative relation, a loaded Genepack def and at
 * least one category with genes. Each pack holds one random gene from its category, preferring
 * genes not already in a genepack on any player map.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace CustomWholesale
{
    public static class EmpireGeneCatalog
    {
        /// <summary>
        /// Must hold exactly the names used by the named categories below, currently the same 17. A
        /// name used there but missing here would also put its genes in "other". A name listed here
        /// but used by no category would hide its genes entirely.
        /// </summary>
        private static readonly HashSet<string> knownDisplayCategoryDefNames = new HashSet<string>
        {
            "Healing",
            "Temperature",
            "ResistanceAndWeakness",
            "Sleep",
            "Mood",
            "Aptitudes",
            "Violence",
            "Pain",
            "Movement",
            "Beauty",
            "Cosmetic_Body",
            "Ability",
            "Hemogen",
            "Psychic",
            "Drugs",
            "Reproduction",
            "Archite"
        };

        /// <summary>
        /// Arguments in order: id, label key, base price per pack, min quantity, step, max
        /// quantity, min discount, then either the display-category names or the flag for unknown
        /// categories.
        /// </summary>
        private static readonly List<EmpireGeneCategory> categories = new List<EmpireGeneCategory>
        {
            new EmpireGeneCategory("basic", "CustomWholesale_GeneCategoryBasic", 1200, 1, 1, 20, 0.8f,
                "Healing", "Temperature", "ResistanceAndWeakness", "Sleep", "Mood"),
            new EmpireGeneCategory("labor", "CustomWholesale_GeneCategoryLabor", 1400, 1, 1, 20, 0.8f,
                "Aptitudes"),
            new EmpireGeneCategory("combat", "CustomWholesale_GeneCategoryCombat", 2400, 1, 1, 15, 0.8f,
                "Violence", "Pain", "Movement"),
            new EmpireGeneCategory("appearance", "CustomWholesale_GeneCategoryAppearance", 1200, 1, 1, 20, 0.8f,
                "Beauty"),
            new EmpireGeneCategory("xenotype", "CustomWholesale_GeneCategoryXenotype", 1000, 1, 1, 20, 0.8f,
                "Cosmetic_Body"),
            new EmpireGeneCategory("ability", "CustomWholesale_GeneCategoryAbility", 3500, 1, 1, 10, 0.8f,
                "Ability", "Hemogen", "Psychic", "Drugs", "Reproduction"),
            new EmpireGeneCategory("archite", "CustomWholesale_GeneCategoryArchite", 9000, 1, 1, 5, 0.9f,
                "Archite"),
            new EmpireGeneCategory("other", "CustomWholesale_GeneCategoryOther", 1800, 1, 1, 20, 0.8f, true)
        };

        public static List<EmpireGeneCategory> AvailableCategories
        {
            // Each access rebuilds every category's gene list by scanning all GeneDefs.
            get { return categories.Where(category => category.AvailableGenes.Count > 0).ToList(); }
        }

        public static HashSet<string> KnownDisplayCategoryDefNames => knownDisplayCategoryDefNames;

        /// <summary>
        /// Linear search by id; an unknown id returns null.
        /// </summary>
        public static EmpireGeneCategory GetCategory(string id)
        {
            for (int i = 0; i < categories.Count; i++)
            {
                if (categories[i].id == id)
                {
                    return categories[i];
                }
            }

            return null;
        }
    }

    public class EmpireGeneCategory
    {
        public readonly string id;
        private readonly string labelKey;
        public readonly int basePrice;
        public readonly int minQuantity;
        public readonly int step;
        public readonly int maxQuantity;
        public readonly float minDiscount;
        private readonly List<string> displayCategoryDefNames;
        private readonly bool includeUnknownCategories;

        public EmpireGeneCategory(string id, string labelKey, int basePrice, int minQuantity, int step, int maxQuantity, float minDiscount, params string[] displayCategoryDefNames)
        {
            this.id = id;
            this.labelKey = labelKey;
            this.basePrice = basePrice;
            this.minQuantity = minQuantity;
            this.step = step;
            this.maxQuantity = maxQuantity;
            this.minDiscount = minDiscount;
            this.displayCategoryDefNames = displayCategoryDefNames.ToList();
            this.includeUnknownCategories = false;
        }

        /// <summary>
        /// With includeUnknownCategories true, genes are matched by being absent from the known set
        /// rather than by an explicit list.
        /// </summary>
        public EmpireGeneCategory(string id, string labelKey, int basePrice, int minQuantity, int step, int maxQuantity, float minDiscount, bool includeUnknownCategories)
        {
            this.id = id;
            this.labelKey = labelKey;
            this.basePrice = basePrice;
            this.minQuantity = minQuantity;
            this.step = step;
            this.maxQuantity = maxQuantity;
            this.minDiscount = minDiscount;
            this.displayCategoryDefNames = new List<string>();
            this.includeUnknownCategories = includeUnknownCategories;
        }

        public string Label
        {
            get { return labelKey.Translate(); }
        }

        public List<GeneDef> AvailableGenes
        {
            get
            {
                // Genes without a display category match no category in either mode.
                return DefDatabase<GeneDef>.AllDefsListForReading
                    .Where(gene => gene != null && gene.displayCategory != null
                        && (includeUnknownCategories
                            ? !EmpireGeneCatalog.KnownDisplayCategoryDefNames.Contains(gene.displayCategory.defName)
                            : displayCategoryDefNames.Contains(gene.displayCategory.defName)))
                    .ToList();
            }
        }

        public int CalculatePrice(int count, float discount)
        {
            // Example: combat at 2400, 3 packs, discount 0.9 gives ceil(6480) = 6480; the discount
            // comes from the caller.
            return Mathf.CeilToInt(basePrice * count * discount);
        }
    }

    public static class EmpireGeneUtility
    {
        /// <summary>
        /// Returns the first non-defeated Empire faction in manager order, or null when none
        /// exists.
        /// </summary>
        public static Faction GetEmpireFaction()
        {
            var factions = Find.FactionManager.AllFactionsListForReading;
            for (int i = 0; i < factions.Count; i++)
            {
                var faction = factions[i];
                if (faction != null && faction.def != null && faction.def.defName == "Empire" && !faction.defeated)
                {
                    return faction;
                }
            }

            return null;
        }

        public static bool CanUseEmpireGenePurchase(Faction empire)
        {
            // Also refused when WholesaleUtility.GetRelation reports a negative value, even if the
            // faction is not hostile.
            if (empire == null || empire.HostileTo(Faction.OfPlayer) || WholesaleUtility.GetRelation(empire) < 0)
                return false;

            return DefDatabase<ThingDef>.GetNamedSilentFail("Genepack") != null
                && EmpireGeneCatalog.AvailableCategories.Count > 0;
        }

        /// <summary>
        /// Returns null when the Genepack def is missing, the category is null or empty, or the
        /// made thing is not a Genepack. Otherwise it returns a single pack holding one gene.
        /// </summary>
        public static Genepack MakeRandomGenepack(EmpireGeneCategory category, HashSet<GeneDef> ownedGenes)
        {
            var genepackDef = DefDatabase<ThingDef>.GetNamedSilentFail("Genepack");
            if (genepackDef == null || category == null || category.AvailableGenes.Count == 0) return null;

            var geneDef = ChooseGene(category, ownedGenes);
            var thing = ThingMaker.MakeThing(genepackDef) as Genepack;
            if (thing == null) return null;

            thing.Initialize(new List<GeneDef> { geneDef });
            thing.stackCount = 1;
            return thing;
        }

        /// <summary>
        /// Falls back to any gene in the category when ownedGenes is null or already covers every
        /// gene. The caller must ensure the category is not empty.
        /// </summary>
        private static GeneDef ChooseGene(EmpireGeneCategory category, HashSet<GeneDef> ownedGenes)
        {
            var genes = category.AvailableGenes;
            if (ownedGenes != null)
            {
                var missingGenes = genes.Where(gene => !ownedGenes.Contains(gene)).ToList();
                if (missingGenes.Count > 0)
                {
                    return missingGenes.RandomElement();
                }
            }

            return genes.RandomElement();
        }

        /// <summary>
        /// Collects genes from every Genepack listed on each loaded map, so purchases can favor
        /// genes the player lacks.
        /// </summary>
        public static HashSet<GeneDef> GetOwnedGenepackGenes()
        {
            var genes = new HashSet<GeneDef>();
            var maps = Find.Maps;
            for (int m = 0; m < maps.Count; m++)
            {
                var things = maps[m].listerThings.AllThings;
                for (int i = 0; i < things.Count; i++)
                {
                    if (things[i] is Genepack genepack)
                    {
                        AddGenepackGenesToSet(genepack, genes);
                    }
                }
            }

            return genes;
        }

        public static void AddGenepackGenesToSet(Genepack genepack, HashSet<GeneDef> genes)
        {
            // A null genepack, target set or gene set adds nothing, and null genes are skipped.
            if (genepack == null || genes == null || genepack.GeneSet == null) return;

            for (int i = 0; i < genepack.GeneSet.GenesListForReading.Count; i++)
            {
                var gene = genepack.GeneSet.GenesListForReading[i];
                if (gene != null)
                {
                    genes.Add(gene);
                }
            }
        }
    }
}
