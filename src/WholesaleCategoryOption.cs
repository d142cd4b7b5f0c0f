/*
 * Pairs a category id with a translation key, translating the key again on every read of Label.
 */
using Verse;

namespace CustomWholesale
{
    public class WholesaleCategoryOption
    {
        public readonly string id;
        private readonly string labelKey;

        public WholesaleCategoryOption(string id, string labelKey)
        {
            this.id = id;
            this.labelKey = labelKey;
        }

        public string Label => labelKey.Translate();
    }
}
