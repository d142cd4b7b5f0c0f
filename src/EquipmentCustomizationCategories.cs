/*
 * Holds the four category ids for custom equipment orders and their translation keys, in the order
 * they are offered. LabelFor scans the list linearly and returns the id itself when no option
 * matches. EquipmentCustomizationCatalog uses these labels as its primary sort key.
 */
using System.Collections.Generic;
using Verse;

namespace CustomWholesale
{
    public static class EquipmentCustomizationCategories
    {
        public const string RangedWeapon = "RangedWeapon";
        public const string MeleeWeapon = "MeleeWeapon";
        public const string Clothing = "Clothing";
        public const string Armor = "Armor";

        private static readonly List<EquipmentCustomizationCategoryOption> options = new List<EquipmentCustomizationCategoryOption>
        {
            new EquipmentCustomizationCategoryOption(RangedWeapon, "CustomWholesale_CustomCategoryRanged"),
            new EquipmentCustomizationCategoryOption(MeleeWeapon, "CustomWholesale_CustomCategoryMelee"),
            new EquipmentCustomizationCategoryOption(Clothing, "CustomWholesale_CustomCategoryClothing"),
            new EquipmentCustomizationCategoryOption(Armor, "CustomWholesale_CustomCategoryArmor"),
        };

        /// <summary>
        /// Exposes the shared list, not a copy, so edits by a caller are seen everywhere.
        /// </summary>
        public static List<EquipmentCustomizationCategoryOption> Options => options;

        public static string LabelFor(string category)
        {
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i].id == category) return options[i].Label;
            }

            return category;
        }
    }
}
