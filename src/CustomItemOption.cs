/*
 * Wraps one orderable def with its category and lists the materials it may be made from,
 * recomputing that list on every read of AvailableStuff.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace CustomWholesale
{
    public class CustomItemOption
    {
        public readonly ThingDef ThingDef;
        public readonly string category;

        public CustomItemOption(ThingDef thingDef, string category)
        {
            ThingDef = thingDef;
            this.category = category;
        }

        public string Label => ThingDef != null ? ThingDef.LabelCap.ToString() : "Unknown";

        public bool MadeFromStuff => ThingDef != null && ThingDef.MadeFromStuff;

        public List<ThingDef> AvailableStuff
        {
            get
            {
                if (!MadeFromStuff)
                {
                    return new List<ThingDef>();
                }

                // Passes Archotech, the highest tech level, as the cap, removes stuffs that fail
                // IsValidStuff and sorts the rest by label. Defs not made from stuff yield an
                // empty list.
                return GenStuff.AllowedStuffsFor(ThingDef, TechLevel.Archotech, allowAnyMediocre: true)
                    .Where(stuff => EquipmentCustomizationUtility.IsValidStuff(stuff))
                    .OrderBy(stuff => stuff.LabelCap.ToString())
                    .ToList();
            }
        }
    }
}
