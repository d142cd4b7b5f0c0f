/*
 * Describes one orderable bulk good by def name, with its order bounds, price multiplier and
 * optional discount floor. It resolves the matching ThingDef on demand, so entries can be declared
 * before the def database is loaded.
 */
using Verse;

namespace CustomWholesale
{
    public class WholesaleResource
    {
        public readonly string thingDefName;
        public readonly string category;
        public readonly int minQuantity;
        public readonly int step;
        public readonly int maxQuantity;
        public readonly float priceMultiplier;
        public readonly float minDiscountOverride;

        private ThingDef thingDef;

        public WholesaleResource(string thingDefName, string category,
            int minQuantity, int step, int maxQuantity,
            float priceMultiplier = 1f, float minDiscountOverride = -1f)
        {
            this.thingDefName = thingDefName;
            this.category = category;
            this.minQuantity = minQuantity;
            this.step = step;
            this.maxQuantity = maxQuantity;
            this.priceMultiplier = priceMultiplier;
            this.minDiscountOverride = minDiscountOverride;
        }

        /// <summary>
        /// An override above zero wins, so the default of -1 means no override. Otherwise the
        /// settings floor is used, or 0.5 when settings are not yet available; for example, Shard's
        /// 0.80 applies regardless of the setting.
        /// </summary>
        public float MinDiscount => minDiscountOverride > 0f ? minDiscountOverride : (CustomWholesaleMod.Settings?.minDiscount ?? 0.5f);

        public ThingDef ThingDef
        {
            get
            {
                // While the def is missing, the lookup is retried on every access.
                if (thingDef == null)
                    ResolveDef();
                return thingDef;
            }
        }

        public string Label => ThingDef != null ? ThingDef.LabelCap.ToString() : thingDefName;

        public void ResolveDef()
        {
            thingDef = DefDatabase<ThingDef>.GetNamedSilentFail(thingDefName);
        }
    }
}
