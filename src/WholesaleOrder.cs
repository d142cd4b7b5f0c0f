/*
 * Holds one paid order and saves it with the game: its delivery kind, the faction, what to make,
 * how many, what was paid, and the tick and map tile for delivery.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace CustomWholesale
{
    public class WholesaleOrder : IExposable
    {
        /// <summary>
        /// "Gene" and "CustomItem" select their own delivery paths; null or any other value is
        /// delivered as a bulk resource.
        /// </summary>
        public string orderKind;
        /// <summary>
        /// Saved as a reference, so it resolves to the live faction after loading.
        /// </summary>
        public Faction faction;
        public string thingDefName;
        public string geneCategoryId;
        public string stuffDefName;
        public string qualityCategory;
        public List<string> weaponTraitDefNames;
        public int quantity;
        public int pricePaid;
        public float discountMultiplier;
        public int deliveryTick;
        public int mapTile;

        public void ExposeData()
        {
            Scribe_Values.Look(ref orderKind, "orderKind");
            Scribe_References.Look(ref faction, "faction");
            Scribe_Values.Look(ref thingDefName, "thingDefName");
            Scribe_Values.Look(ref geneCategoryId, "geneCategoryId");
            Scribe_Values.Look(ref stuffDefName, "stuffDefName");
            Scribe_Values.Look(ref qualityCategory, "qualityCategory");
            Scribe_Collections.Look(ref weaponTraitDefNames, "weaponTraitDefNames", LookMode.Value);
            Scribe_Values.Look(ref quantity, "quantity");
            Scribe_Values.Look(ref pricePaid, "pricePaid");
            Scribe_Values.Look(ref discountMultiplier, "discountMultiplier");
            Scribe_Values.Look(ref deliveryTick, "deliveryTick");
            Scribe_Values.Look(ref mapTile, "mapTile");

            // A save without a trait list leaves it null, so it is replaced by an empty list after
            // loading.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && weaponTraitDefNames == null)
            {
                weaponTraitDefNames = new List<string>();
            }
        }
    }
}
