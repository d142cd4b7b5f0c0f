/*
 * Sorts weapons into danger levels and turns each level into trade rules: a price multiplier with
 * a minimum price, a discount floor and a quality requirement. DangerLevelFor tests in a fixed
 * order, boss before heavy mechanoid before mechanoid, so a weapon matching several sets gets the
 * highest level it matches. Anything that is not a weapon is Normal. The other methods take only
 * the level, and every level except Normal counts as restricted.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace CustomWholesale
{
    public static class WeaponDangerUtility
    {
        /// <summary>
        /// All three sets compare case-insensitively, so both name membership and HasAnyWeaponTag
        /// ignore case.
        /// </summary>
        private static readonly HashSet<string> bossWeaponDefNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Gun_HellsphereCannon",
            "Gun_InfernoCannon",
            "Gun_ChargeBlasterHeavy",
            "Gun_ThumpCannon",
        };

        private static readonly HashSet<string> bossWeaponTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "HellsphereCannonGun",
        };

        private static readonly HashSet<string> heavyMechanoidWeaponTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MechanoidGunHeavy",
            "MechanoidGunLongRange",
            "MechanoidGunBreach",
            "InfernoCannonGun",
            "ChargeBlasterHeavyGun",
        };

        public static WeaponDangerLevel DangerLevelFor(ThingDef thingDef)
        {
            if (thingDef == null || !thingDef.IsWeapon)
            {
                return WeaponDangerLevel.Normal;
            }

            // Checked first so that a def named as a boss weapon stays Boss even if one of its
            // tags is also in the heavy set.
            if (bossWeaponDefNames.Contains(thingDef.defName) || HasAnyWeaponTag(thingDef, bossWeaponTags))
            {
                return WeaponDangerLevel.Boss;
            }

            if (HasAnyWeaponTag(thingDef, heavyMechanoidWeaponTags))
            {
                return WeaponDangerLevel.HeavyMechanoid;
            }

            // Matches any tag containing Mechanoid, in any case.
            if (HasWeaponTagContaining(thingDef, "MechanoidGun") || HasWeaponTagContaining(thingDef, "Mechanoid"))
            {
                return WeaponDangerLevel.Mechanoid;
            }

            // A weapon without matching tags is still Mechanoid when it is untradeable, destroyed
            // on drop and has no recipe.
            if (LooksLikeRestrictedWeapon(thingDef))
            {
                return WeaponDangerLevel.Mechanoid;
            }

            return WeaponDangerLevel.Normal;
        }

        public static bool IsRestricted(WeaponDangerLevel level)
        {
            return level != WeaponDangerLevel.Normal;
        }

        public static bool RequiresMasterworkOrBetter(WeaponDangerLevel level)
        {
            return IsRestricted(level);
        }

        public static bool QualityAllowed(WeaponDangerLevel level, QualityCategory quality)
        {
            // Normal weapons accept any quality; restricted ones need Masterwork or Legendary.
            return !RequiresMasterworkOrBetter(level) || quality >= QualityCategory.Masterwork;
        }

        /// <summary>
        /// Boss gets 0.95, the other restricted levels 0.90, and Normal 0.80.
        /// </summary>
        public static float MinimumDiscount(WeaponDangerLevel level)
        {
            if (level == WeaponDangerLevel.Boss)
            {
                return 0.95f;
            }

            return IsRestricted(level) ? 0.90f : 0.80f;
        }

        /// <summary>
        /// Any level not listed, including Normal, gets 1.0.
        /// </summary>
        public static float PriceMultiplier(WeaponDangerLevel level)
        {
            switch (level)
            {
                case WeaponDangerLevel.Mechanoid:
                    return 4.0f;
                case WeaponDangerLevel.HeavyMechanoid:
                    return 8.0f;
                case WeaponDangerLevel.Boss:
                    return 15.0f;
                default:
                    return 1.0f;
            }
        }

        public static int MinimumPrice(WeaponDangerLevel level)
        {
            switch (level)
            {
                case WeaponDangerLevel.Mechanoid:
                    return 8000;
                case WeaponDangerLevel.HeavyMechanoid:
                    return 18000;
                case WeaponDangerLevel.Boss:
                    return 50000;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Normal prices pass through unchanged. Restricted prices are multiplied, rounded up, then
        /// raised to the level's minimum. For example, 1000 at HeavyMechanoid becomes 8000 and is
        /// lifted to 18000. 3000 at Mechanoid becomes 12000, above its 8000 floor. 1000 at Boss
        /// becomes 15000 and is lifted to 50000.
        /// </summary>
        public static int ApplyPriceRules(int currentPrice, WeaponDangerLevel level)
        {
            if (!IsRestricted(level))
            {
                return currentPrice;
            }

            int multiplied = Mathf.CeilToInt(currentPrice * PriceMultiplier(level));
            return Mathf.Max(multiplied, MinimumPrice(level));
        }

        /// <summary>
        /// Normal returns an empty string; the restricted levels return translated text.
        /// </summary>
        public static string LabelFor(WeaponDangerLevel level)
        {
            switch (level)
            {
                case WeaponDangerLevel.Mechanoid:
                    return "CustomWholesale_CustomDangerMechanoid".Translate();
                case WeaponDangerLevel.HeavyMechanoid:
                    return "CustomWholesale_CustomDangerHeavyMechanoid".Translate();
                case WeaponDangerLevel.Boss:
                    return "CustomWholesale_CustomDangerBoss".Translate();
                default:
                    return string.Empty;
            }
        }

        private static bool HasAnyWeaponTag(ThingDef thingDef, HashSet<string> tags)
        {
            // A def without weapon tags never matches any set.
            if (thingDef.weaponTags == null || tags == null)
            {
                return false;
            }

            for (int i = 0; i < thingDef.weaponTags.Count; i++)
            {
                if (tags.Contains(thingDef.weaponTags[i]))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasWeaponTagContaining(ThingDef thingDef, string value)
        {
            if (thingDef.weaponTags == null || value == null)
            {
                return false;
            }

            for (int i = 0; i < thingDef.weaponTags.Count; i++)
            {
                string tag = thingDef.weaponTags[i];
                // Null or empty tags are skipped, and the substring search ignores case.
                if (!string.IsNullOrEmpty(tag) && tag.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool LooksLikeRestrictedWeapon(ThingDef thingDef)
        {
            return thingDef.IsWeapon
                && thingDef.tradeability == Tradeability.None
                && thingDef.destroyOnDrop
                && thingDef.recipeMaker == null;
        }
    }
}
