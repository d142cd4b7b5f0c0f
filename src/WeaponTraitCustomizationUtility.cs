/*
 * Decides which weapon traits a weapon can take, keeps a player's selection valid, and writes it
 * onto the delivered item. Only weapons with a bladelink or unique-weapon comp, or ranged weapons
 * with a "<defName>_Unique" variant that has one, can carry traits. Trait matching uses the
 * carrier's weapon categories. The allowed count follows quality. Saved selections come back
 * through ResolveTraits. DeliveryThingDef swaps to the unique variant so that ApplyTraits finds a
 * comp, and it then replaces the comp's trait list through reflection on its "traits" field.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;

namespace CustomWholesale
{
    public static class WeaponTraitCustomizationUtility
    {
        private const string UniqueSuffix = "_Unique";

        /// <summary>
        /// Normal and Good allow 0 traits, Excellent 1, Masterwork 2, Legendary 3.
        /// </summary>
        public static int MaxTraitsForQuality(QualityCategory quality)
        {
            if (quality >= QualityCategory.Legendary) return 3;
            if (quality >= QualityCategory.Masterwork) return 2;
            if (quality >= QualityCategory.Excellent) return 1;
            return 0;
        }

        /// <summary>
        /// Keeps the base def when there are no traits or it already has a trait comp. If no unique
        /// variant exists the base def is returned, and ApplyTraits then finds neither comp and
        /// delivers it without traits.
        /// </summary>
        public static ThingDef DeliveryThingDef(ThingDef baseThingDef, List<WeaponTraitDef> selectedTraits)
        {
            if (baseThingDef == null) return null;
            if (selectedTraits == null || selectedTraits.Count == 0) return baseThingDef;
            if (baseThingDef.GetCompProperties<CompProperties_UniqueWeapon>() != null) return baseThingDef;
            if (baseThingDef.GetCompProperties<CompProperties_BladelinkWeapon>() != null) return baseThingDef;

            var uniqueDef = UniqueThingDefFor(baseThingDef);
            return uniqueDef ?? baseThingDef;
        }

        public static ThingDef UniqueThingDefFor(ThingDef baseThingDef)
        {
            // Melee weapons without a bladelink comp get no variant here, so they offer no traits.
            if (baseThingDef == null || !baseThingDef.IsRangedWeapon) return null;

            // A same-named def is accepted only if it really has a unique-weapon comp; a miss
            // returns null instead of logging.
            var uniqueDef = DefDatabase<ThingDef>.GetNamedSilentFail(baseThingDef.defName + UniqueSuffix);
            if (uniqueDef != null && uniqueDef.GetCompProperties<CompProperties_UniqueWeapon>() != null)
            {
                return uniqueDef;
            }

            return null;
        }

        public static List<WeaponTraitDef> AvailableTraitsFor(ThingDef thingDef)
        {
            var carrierDef = TraitCarrierThingDef(thingDef);
            if (carrierDef == null) return new List<WeaponTraitDef>();

            var uniqueProps = carrierDef.GetCompProperties<CompProperties_UniqueWeapon>();
            var bladelinkProps = carrierDef.GetCompProperties<CompProperties_BladelinkWeapon>();
            var traits = DefDatabase<WeaponTraitDef>.AllDefsListForReading
                .Where(trait => IsSelectableTrait(trait) && TraitMatchesCarrier(trait, uniqueProps, bladelinkProps))
                .ToList();

            // Sorting by displayed label gives the picker a stable alphabetical order.
            traits.SortBy(trait => trait.LabelCap.ToString());
            return traits;
        }

        private static ThingDef TraitCarrierThingDef(ThingDef thingDef)
        {
            if (thingDef == null || !thingDef.IsWeapon) return null;
            if (thingDef.GetCompProperties<CompProperties_BladelinkWeapon>() != null) return thingDef;
            if (thingDef.GetCompProperties<CompProperties_UniqueWeapon>() != null) return thingDef;

            return UniqueThingDefFor(thingDef);
        }

        private static bool TraitMatchesCarrier(WeaponTraitDef trait, CompProperties_UniqueWeapon uniqueProps, CompProperties_BladelinkWeapon bladelinkProps)
        {
            if (trait == null || trait.weaponCategory == null) return false;

            // Bladelink carriers take traits whose category defName is "BladeLink"; unique
            // carriers take traits whose category is in their list.
            if (bladelinkProps != null && trait.weaponCategory.defName == "BladeLink")
                return true;

            if (uniqueProps?.weaponCategories != null && uniqueProps.weaponCategories.Contains(trait.weaponCategory))
                return true;

            return false;
        }

        private static bool IsSelectableTrait(WeaponTraitDef trait)
        {
            // Excludes traits that never generate, cannot stand alone, or have a negative net
            // market value offset.
            if (trait == null || trait.commonality <= 0f) return false;
            if (!trait.canGenerateAlone) return false;
            return WeaponTraitCustomizationPricing.NativeMarketValueOffset(trait) >= 0f;
        }

        /// <summary>
        /// Counts a duplicate of the same def as a conflict, so a trait cannot be picked twice.
        /// </summary>
        public static bool ConflictsWithSelected(WeaponTraitDef candidate, List<WeaponTraitDef> selectedTraits)
        {
            if (candidate == null || selectedTraits == null) return false;

            for (int i = 0; i < selectedTraits.Count; i++)
            {
                var selected = selectedTraits[i];
                if (selected == candidate || TraitsConflict(candidate, selected))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TraitsConflict(WeaponTraitDef a, WeaponTraitDef b)
        {
            // A trait without exclusion tags never conflicts by tags.
            if (a == null || b == null || a.exclusionTags == null || b.exclusionTags == null) return false;

            for (int i = 0; i < a.exclusionTags.Count; i++)
            {
                if (b.exclusionTags.Contains(a.exclusionTags[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The first pass walks backwards so RemoveAt does not shift unvisited items. It drops
        /// traits not in availableTraits; then entries at index maxTraits or beyond are dropped,
        /// keeping the earliest picks. The second pass takes each trait out and re-inserts it only
        /// if it clashes with none left. Example: in [A, B, C] where A and C conflict, C is checked
        /// against [A, B] and dropped, then B and A survive, giving [A, B].
        /// </summary>
        public static void RemoveInvalidSelectedTraits(List<WeaponTraitDef> selectedTraits, List<WeaponTraitDef> availableTraits, int maxTraits)
        {
            if (selectedTraits == null) return;
            if (availableTraits == null) availableTraits = new List<WeaponTraitDef>();

            for (int i = selectedTraits.Count - 1; i >= 0; i--)
            {
                if (!availableTraits.Contains(selectedTraits[i]))
                {
                    selectedTraits.RemoveAt(i);
                }
            }

            if (selectedTraits.Count > maxTraits)
            {
                selectedTraits.RemoveRange(maxTraits, selectedTraits.Count - maxTraits);
            }

            for (int i = selectedTraits.Count - 1; i >= 0; i--)
            {
                var trait = selectedTraits[i];
                selectedTraits.RemoveAt(i);
                if (!ConflictsWithSelected(trait, selectedTraits))
                {
                    selectedTraits.Insert(i, trait);
                }
            }
        }

        /// <summary>
        /// Names that no longer resolve are skipped, so the result can be shorter than the input.
        /// </summary>
        public static List<WeaponTraitDef> ResolveTraits(List<string> traitDefNames)
        {
            var traits = new List<WeaponTraitDef>();
            if (traitDefNames == null) return traits;

            for (int i = 0; i < traitDefNames.Count; i++)
            {
                var trait = DefDatabase<WeaponTraitDef>.GetNamedSilentFail(traitDefNames[i]);
                if (trait != null)
                {
                    traits.Add(trait);
                }
            }

            return traits;
        }

        /// <summary>
        /// A unique-weapon comp takes priority: its list is replaced with an empty one, and each
        /// trait is added only when the comp's CanAddTrait accepts it. A bladelink comp instead has
        /// its existing list cleared and refilled in order, skipping conflicts. The Thing must come
        /// from DeliveryThingDef for either comp to be present.
        /// </summary>
        public static void ApplyTraits(Thing thing, List<WeaponTraitDef> traits)
        {
            if (thing == null || traits == null || traits.Count == 0) return;

            var uniqueComp = thing.TryGetComp<CompUniqueWeapon>();
            if (uniqueComp != null)
            {
                ClearCompTraitList(uniqueComp);
                for (int i = 0; i < traits.Count; i++)
                {
                    var trait = traits[i];
                    if (uniqueComp.CanAddTrait(trait))
                    {
                        uniqueComp.AddTrait(trait);
                    }
                }
                return;
            }

            var bladelinkComp = thing.TryGetComp<CompBladelinkWeapon>();
            if (bladelinkComp != null)
            {
                var selected = bladelinkComp.TraitsListForReading;
                if (selected == null)
                {
                    SetCompTraitList(bladelinkComp, new List<WeaponTraitDef>());
                    selected = bladelinkComp.TraitsListForReading;
                }

                selected.Clear();
                for (int i = 0; i < traits.Count; i++)
                {
                    var trait = traits[i];
                    if (!ConflictsWithSelected(trait, selected))
                    {
                        selected.Add(trait);
                    }
                }
            }
        }

        private static void ClearCompTraitList(ThingComp comp)
        {
            SetCompTraitList(comp, new List<WeaponTraitDef>());
        }

        private static void SetCompTraitList(ThingComp comp, List<WeaponTraitDef> traits)
        {
            // The field is looked up by name on the comp's runtime type; if none is found the call
            // does nothing.
            var field = AccessTools.Field(comp.GetType(), "traits");
            if (field != null)
            {
                field.SetValue(comp, traits);
            }
        }

        /// <summary>
        /// An empty or null list shows the translated "none" label instead of an empty string.
        /// </summary>
        public static string TraitLabels(List<WeaponTraitDef> traits)
        {
            if (traits == null || traits.Count == 0)
            {
                return "CustomWholesale_CustomTraitNone".Translate();
            }

            return string.Join(", ", traits.Select(trait => trait.LabelCap.ToString()).ToArray());
        }
    }
}
