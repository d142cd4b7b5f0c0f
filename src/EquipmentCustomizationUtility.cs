/*
 * Sets what a faction may supply and at which quality, and provides order helpers: armor
 * detection, material validation, applying quality to a made item, quality parsing and order
 * labels. The Empire, or a missing faction or def, bypasses tech limits. Other factions can supply
 * items up to one tech level above their own, with extra limits for Neolithic factions. Maximum
 * quality follows the same tech tiers.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace CustomWholesale
{
    public static class EquipmentCustomizationUtility
    {
        /// <summary>
        /// Awful and Poor are never offered; the list order gives ascending quality in the picker.
        /// </summary>
        private static readonly List<QualityCategory> orderedQualities = new List<QualityCategory>
        {
            QualityCategory.Normal,
            QualityCategory.Good,
            QualityCategory.Excellent,
            QualityCategory.Masterwork,
            QualityCategory.Legendary
        };

        public static bool FactionCanSupplyItem(Faction faction, ThingDef thingDef, string category)
        {
            if (thingDef == null) return false;
            if (faction == null || faction.def == null || IsEmpireFaction(faction)) return true;

            var factionTech = faction.def.techLevel;
            var itemTech = thingDef.techLevel;
            // Items with no tech level count as Industrial: a Medieval faction can supply them, a
            // Neolithic one cannot.
            if (itemTech == TechLevel.Undefined)
            {
                itemTech = TechLevel.Industrial;
            }

            // Neolithic factions sell only melee weapons and clothing up to Medieval tech; the
            // category strings must match exactly.
            if (factionTech <= TechLevel.Neolithic)
            {
                return (category == EquipmentCustomizationCategories.MeleeWeapon || category == EquipmentCustomizationCategories.Clothing) && itemTech <= TechLevel.Medieval;
            }

            if (factionTech <= TechLevel.Medieval)
            {
                return itemTech <= TechLevel.Industrial;
            }

            if (factionTech <= TechLevel.Industrial)
            {
                return itemTech <= TechLevel.Spacer;
            }

            // Factions above Industrial, such as Spacer, supply any tech level.
            return true;
        }

        public static List<QualityCategory> AvailableQualitiesForFaction(Faction faction)
        {
            var maxQuality = MaxQualityForFaction(faction);
            return orderedQualities
                .Where(quality => quality <= maxQuality)
                .ToList();
        }

        /// <summary>
        /// The Empire and Spacer-or-higher factions reach Legendary, Neolithic-or-lower reach
        /// Excellent, and everything else, including a null faction, stops at Masterwork.
        /// </summary>
        public static QualityCategory MaxQualityForFaction(Faction faction)
        {
            if (IsEmpireFaction(faction) || (faction != null && faction.def != null && faction.def.techLevel >= TechLevel.Spacer))
            {
                return QualityCategory.Legendary;
            }

            if (faction != null && faction.def != null && faction.def.techLevel <= TechLevel.Neolithic)
            {
                return QualityCategory.Excellent;
            }

            return QualityCategory.Masterwork;
        }

        public static bool IsEmpireFaction(Faction faction)
        {
            return faction != null && faction.def != null && faction.def.defName == "Empire";
        }

        /// <summary>
        /// Apparel counts as armor when its sharp armor rating, using the default material for
        /// stuff-made items, reaches 0.2. Otherwise the defName is matched against keywords. A stat
        /// lookup that throws counts as 0 armor.
        /// </summary>
        public static bool IsArmor(ThingDef thingDef)
        {
            if (thingDef == null || !thingDef.IsApparel) return false;

            float armorSharp = 0f;
            ThingDef stuffDef = null;
            try
            {
                stuffDef = thingDef.MadeFromStuff ? GenStuff.DefaultStuffFor(thingDef) : null;
                armorSharp = thingDef.GetStatValueAbstract(StatDefOf.ArmorRating_Sharp, stuffDef);
            }
            catch
            {
                armorSharp = 0f;
            }

            if (armorSharp >= 0.2f) return true;

            var defName = thingDef.defName.ToLowerInvariant();
            return defName.Contains("armor") || defName.Contains("helmet") || defName.Contains("flak") || defName.Contains("vest") || defName.Contains("shieldbelt");
        }

        public static bool IsValidStuff(ThingDef stuff)
        {
            // Rejects materials with no market value, and corpse, weapon or apparel defs that are
            // flagged as stuff.
            if (stuff == null || !stuff.IsStuff || stuff.BaseMarketValue <= 0f) return false;
            if (stuff.IsCorpse || stuff.IsWeapon || stuff.IsApparel) return false;
            return true;
        }

        /// <summary>
        /// Sets quality with an outsider art context and restores full hit points so the delivered
        /// item arrives undamaged.
        /// </summary>
        public static void SetQuality(Thing thing, QualityCategory quality)
        {
            if (thing == null) return;

            var qualityComp = thing.TryGetComp<CompQuality>();
            if (qualityComp != null)
            {
                qualityComp.SetQuality(quality, ArtGenerationContext.Outsider);
            }

            if (thing.def != null && thing.def.useHitPoints)
            {
                thing.HitPoints = thing.MaxHitPoints;
            }
        }

        /// <summary>
        /// Enum.TryParse is case-sensitive here and also accepts numeric text; anything unparseable
        /// becomes Normal.
        /// </summary>
        public static QualityCategory QualityFromString(string quality)
        {
            if (!string.IsNullOrEmpty(quality) && System.Enum.TryParse<QualityCategory>(quality, out var parsed))
            {
                return parsed;
            }

            return QualityCategory.Normal;
        }

        public static string QualityLabel(QualityCategory quality)
        {
            return QualityUtility.GetLabel(quality).CapitalizeFirst();
        }

        public static string OrderLabel(ThingDef thingDef, ThingDef stuffDef, QualityCategory quality)
        {
            return OrderLabel(thingDef, stuffDef, quality, null);
        }

        /// <summary>
        /// Produces "&lt;Quality&gt; &lt;Stuff&gt; &lt;Item&gt;" plus " [&lt;trait&gt;,
        /// &lt;trait&gt;]" when traits are chosen; a null def shows as "Unknown".
        /// </summary>
        public static string OrderLabel(ThingDef thingDef, ThingDef stuffDef, QualityCategory quality, List<WeaponTraitDef> weaponTraits)
        {
            var label = thingDef != null ? thingDef.LabelCap.ToString() : "Unknown";
            if (stuffDef != null)
            {
                label = stuffDef.LabelCap + " " + label;
            }

            var result = QualityLabel(quality) + " " + label;
            if (weaponTraits != null && weaponTraits.Count > 0)
            {
                result += " [" + WeaponTraitCustomizationUtility.TraitLabels(weaponTraits) + "]";
            }

            return result;
        }
    }
}
