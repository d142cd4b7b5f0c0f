/*
 * Defines string ids for bulk-resource categories and an ordered list pairing each id with a
 * translation key, used for category choices and for turning an id into display text. All comes
 * first and acts as the no-filter choice in WholesaleCatalog.
 */
using System.Collections.Generic;
using Verse;

namespace CustomWholesale
{
    public static class WholesaleCategories
    {
        public const string All = "All";
        public const string Infrastructure = "Infrastructure";
        public const string Textile = "Textile";
        public const string Medical = "Medical";
        public const string Food = "Food";
        public const string Military = "Military";
        public const string Spacer = "Spacer";
        public const string Biotech = "Biotech";
        public const string Anomaly = "Anomaly";
        public const string ModMaterial = "ModMaterial";

        private static readonly List<WholesaleCategoryOption> options = new List<WholesaleCategoryOption>
        {
            new WholesaleCategoryOption(All, "CustomWholesale_CategoryAll"),
            new WholesaleCategoryOption(Infrastructure, "CustomWholesale_CategoryInfrastructure"),
            new WholesaleCategoryOption(Textile, "CustomWholesale_CategoryTextile"),
            new WholesaleCategoryOption(Medical, "CustomWholesale_CategoryMedical"),
            new WholesaleCategoryOption(Food, "CustomWholesale_CategoryFood"),
            new WholesaleCategoryOption(Military, "CustomWholesale_CategoryMilitary"),
            new WholesaleCategoryOption(Spacer, "CustomWholesale_CategorySpacer"),
            new WholesaleCategoryOption(Biotech, "CustomWholesale_CategoryBiotech"),
            new WholesaleCategoryOption(Anomaly, "CustomWholesale_CategoryAnomaly"),
            new WholesaleCategoryOption(ModMaterial, "CustomWholesale_CategoryModMaterial"),
        };

        /// <summary>
        /// Returns the shared list itself, so a caller that edits it changes the options for every
        /// other user.
        /// </summary>
        public static List<WholesaleCategoryOption> Options => options;

        public static string LabelFor(string category)
        {
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i].id == category) return options[i].Label;
            }

            // An unknown id falls back to the raw id string rather than null, so a bad id still
            // shows readable text.
            return category;
        }
    }
}
