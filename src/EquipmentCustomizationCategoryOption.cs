/*
 * Pairs an equipment category id with a translation key, translating the key anew on each Label
 * read.
 */
using Verse;

namespace CustomWholesale
{
    public class EquipmentCustomizationCategoryOption
    {
        public readonly string id;
        private readonly string labelKey;

        public EquipmentCustomizationCategoryOption(string id, string labelKey)
        {
            this.id = id;
            this.labelKey = labelKey;
        }

        public string Label => labelKey.Translate();
    }
}
