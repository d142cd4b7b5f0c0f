/*
 * Keeps the saved queue of paid orders and the tick of each faction's last order, and delivers due
 * orders by drop pod. AddOrder appends an order and stamps the current tick under the faction's
 * key. GetCooldownTicks and GetCustomItemCooldownTicks turn those stamps into remaining ticks.
 * Every 250 ticks, DeliverDueOrders walks the queue and passes due orders to TryDeliver, which
 * routes by orderKind to the gene, custom-item or plain-resource path. An order leaves the queue
 * only when its path reports success, so failed deliveries are retried on later checks.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace CustomWholesale
{
    public class GameComponent_CustomWholesale : GameComponent
    {
        private List<WholesaleOrder> pendingOrders = new List<WholesaleOrder>();
        /// <summary>
        /// Keyed by WholesaleUtility.FactionKey strings, and saved with LookMode.Value for both key
        /// and value.
        /// </summary>
        private Dictionary<string, int> lastOrderTicksByFaction = new Dictionary<string, int>();
        private Dictionary<string, int> lastCustomItemOrderTicksByFaction = new Dictionary<string, int>();

        /// <summary>
        /// Takes the Game parameter in the constructor shape RimWorld uses to create game
        /// components; nothing is stored.
        /// </summary>
        public GameComponent_CustomWholesale(Game game)
        {
        }

        public static GameComponent_CustomWholesale Get()
        {
            return Current.Game.GetComponent<GameComponent_CustomWholesale>();
        }

        public override void ExposeData()
        {
            Scribe_Collections.Look(ref pendingOrders, "pendingOrders", LookMode.Deep);
            Scribe_Collections.Look(ref lastOrderTicksByFaction, "lastOrderTicksByFaction", LookMode.Value, LookMode.Value);
            Scribe_Collections.Look(ref lastCustomItemOrderTicksByFaction, "lastCustomItemOrderTicksByFaction", LookMode.Value, LookMode.Value);

            // A save without these entries leaves the collections null after loading. Replacing
            // them with empty ones keeps later Add, indexer and ContainsKey calls working.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (pendingOrders == null)
                {
                    pendingOrders = new List<WholesaleOrder>();
                }

                if (lastOrderTicksByFaction == null)
                {
                    lastOrderTicksByFaction = new Dictionary<string, int>();
                }

                if (lastCustomItemOrderTicksByFaction == null)
                {
                    lastCustomItemOrderTicksByFaction = new Dictionary<string, int>();
                }
            }
        }

        public override void GameComponentTick()
        {
            // Checks run every 250 ticks, so an order can arrive up to 249 ticks after its
            // deliveryTick.
            if (Find.TickManager.TicksGame % 250 == 0)
            {
                DeliverDueOrders();
            }
        }

        /// <summary>
        /// A null faction key still queues the order but records no cooldown. Orders of kind
        /// "CustomItem" stamp their own dictionary, and every other kind stamps the regular one.
        /// </summary>
        public void AddOrder(WholesaleOrder order)
        {
            pendingOrders.Add(order);
            string factionKey = WholesaleUtility.FactionKey(order.faction);
            if (factionKey != null)
            {
                if (order.orderKind == WholesaleOrderKind.CustomItem)
                {
                    lastCustomItemOrderTicksByFaction[factionKey] = Find.TickManager.TicksGame;
                }
                else
                {
                    lastOrderTicksByFaction[factionKey] = Find.TickManager.TicksGame;
                }
            }
        }

        /// <summary>
        /// Returns 0 when the setting is off or the faction has no recorded order. Otherwise it
        /// returns one day minus elapsed ticks, floored at 0. For example, with the last order at
        /// tick 100000, at tick 130000 it returns 60000 - 30000 = 30000.
        /// </summary>
        public int GetCooldownTicks(Faction faction)
        {
            if (!CustomWholesaleMod.Settings.enableFactionCooldown)
            {
                return 0;
            }

            string factionKey = WholesaleUtility.FactionKey(faction);
            if (factionKey == null || !lastOrderTicksByFaction.ContainsKey(factionKey))
            {
                return 0;
            }

            int elapsed = Find.TickManager.TicksGame - lastOrderTicksByFaction[factionKey];
            int cooldown = GenDate.TicksPerDay;
            return UnityEngine.Mathf.Max(0, cooldown - elapsed);
        }

        public int GetCustomItemCooldownTicks(Faction faction)
        {
            if (!CustomWholesaleMod.Settings.enableCustomItemCooldown)
            {
                return 0;
            }

            string factionKey = WholesaleUtility.FactionKey(faction);
            if (factionKey == null || !lastCustomItemOrderTicksByFaction.ContainsKey(factionKey))
            {
                return 0;
            }

            int elapsed = Find.TickManager.TicksGame - lastCustomItemOrderTicksByFaction[factionKey];
            // Custom-item orders wait two in-game days rather than one.
            int cooldown = GenDate.TicksPerDay * 2;
            return UnityEngine.Mathf.Max(0, cooldown - elapsed);
        }

        private void DeliverDueOrders()
        {
            int now = Find.TickManager.TicksGame;

            // Walks from the end so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = pendingOrders.Count - 1; i >= 0; i--)
            {
                WholesaleOrder order = pendingOrders[i];

                // Null entries are skipped and stay in the list.
                if (order == null)
                {
                    continue;
                }

                if (order.deliveryTick <= now)
                {
                    if (TryDeliver(order))
                    {
                        pendingOrders.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// "Gene" and "CustomItem" have their own paths. Any other orderKind, including null, is
        /// treated as a bulk resource order.
        /// </summary>
        private bool TryDeliver(WholesaleOrder order)
        {
            if (order.orderKind == WholesaleOrderKind.Gene)
            {
                return TryDeliverGeneOrder(order);
            }

            if (order.orderKind == WholesaleOrderKind.CustomItem)
            {
                return TryDeliverCustomItemOrder(order);
            }

            ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(order.thingDefName);
            Map map = WholesaleUtility.FindDeliveryMap(order.mapTile);

            // An unknown def or no map at the stored tile returns false, so the order stays queued
            // and is tried again on the next check.
            if (def == null || map == null)
            {
                return false;
            }

            // WholesaleUtility.MakeThingStacks turns the ordered quantity into a list of things to
            // drop.
            List<Thing> things = WholesaleUtility.MakeThingStacks(def, order.quantity);

            IntVec3 dropSpot = DropCellFinder.TradeDropSpot(map);

            DropPodUtility.DropThingsNear(
                dropSpot,
                map,
                things,
                110,
                false,
                false,
                true,
                true,
                true
            );

            // Falls back to "Unknown" when the saved faction reference is null.
            string factionName = order.faction != null ? order.faction.Name : "Unknown";

            Find.LetterStack.ReceiveLetter(
                "CustomWholesale_OrderArrivedTitle".Translate(),
                "CustomWholesale_OrderArrivedText".Translate(
                    factionName,
                    def.LabelCap,
                    order.quantity.ToString()
                ),
                LetterDefOf.PositiveEvent,
                new TargetInfo(dropSpot, map)
            );

            return true;
        }

        /// <summary>
        /// Builds individually made items with the order's stuff, quality and weapon traits, and
        /// drops them with a letter.
        /// </summary>
        private bool TryDeliverCustomItemOrder(WholesaleOrder order)
        {
            ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(order.thingDefName);
            ThingDef stuffDef = null;
            if (!string.IsNullOrEmpty(order.stuffDefName))
            {
                stuffDef = DefDatabase<ThingDef>.GetNamedSilentFail(order.stuffDefName);
            }

            Map map = WholesaleUtility.FindDeliveryMap(order.mapTile);

            if (def == null || map == null)
            {
                return false;
            }

            // A def made from stuff cannot be built without a resolved stuff def, so the order
            // waits.
            if (def.MadeFromStuff && stuffDef == null)
            {
                return false;
            }

            QualityCategory quality = EquipmentCustomizationUtility.QualityFromString(order.qualityCategory);
            List<WeaponTraitDef> traits = WeaponTraitCustomizationUtility.ResolveTraits(order.weaponTraitDefNames);
            List<Thing> things = new List<Thing>();

            // Delivers between 1 and 10 items; for example, an order of 25 yields 10 and an order
            // of 0 yields 1.
            int quantityToDeliver = UnityEngine.Mathf.Clamp(order.quantity, 1, EquipmentCustomizationPricing.MaxQuantity);
            for (int i = 0; i < quantityToDeliver; i++)
            {
                Thing thing = ThingMaker.MakeThing(def, stuffDef);
                if (thing != null)
                {
                    // Each item is forced to a stack of one, so each one carries its own quality
                    // and traits.
                    thing.stackCount = 1;
                    EquipmentCustomizationUtility.SetQuality(thing, quality);
                    WeaponTraitCustomizationUtility.ApplyTraits(thing, traits);
                    things.Add(thing);
                }
            }

            // The letter below reports things.Count, which can be lower than the requested count
            // if MakeThing returned null.
            if (things.Count == 0)
            {
                return false;
            }

            IntVec3 dropSpot = DropCellFinder.TradeDropSpot(map);

            DropPodUtility.DropThingsNear(
                dropSpot,
                map,
                things,
                110,
                false,
                false,
                true,
                true,
                true
            );

            string factionName = order.faction != null ? order.faction.Name : "Unknown";

            Find.LetterStack.ReceiveLetter(
                "CustomWholesale_CustomOrderArrivedTitle".Translate(),
                "CustomWholesale_CustomOrderArrivedText".Translate(
                    factionName,
                    EquipmentCustomizationUtility.OrderLabel(def, stuffDef, quality, traits),
                    things.Count.ToString()
                ),
                LetterDefOf.PositiveEvent,
                new TargetInfo(dropSpot, map)
            );

            return true;
        }

        /// <summary>
        /// Makes one genepack per ordered unit from the order's gene category, and drops whatever
        /// was made.
        /// </summary>
        private bool TryDeliverGeneOrder(WholesaleOrder order)
        {
            EmpireGeneCategory category = EmpireGeneCatalog.GetCategory(order.geneCategoryId);
            Map map = WholesaleUtility.FindDeliveryMap(order.mapTile);

            if (category == null || map == null || category.AvailableGenes.Count == 0)
            {
                return false;
            }

            List<Thing> things = new List<Thing>();
            // The set starts from GetOwnedGenepackGenes and gains each new genepack's genes. It is
            // passed to every MakeRandomGenepack call, so later packs in the batch see genes from
            // earlier ones.
            HashSet<GeneDef> generatedGenes = EmpireGeneUtility.GetOwnedGenepackGenes();
            for (int i = 0; i < order.quantity; i++)
            {
                Genepack genepack = EmpireGeneUtility.MakeRandomGenepack(category, generatedGenes);
                if (genepack != null)
                {
                    EmpireGeneUtility.AddGenepackGenesToSet(genepack, generatedGenes);
                    things.Add(genepack);
                }
            }

            // The order is kept for retry when no genepack could be made; otherwise the letter
            // counts what was actually made.
            if (things.Count == 0)
            {
                return false;
            }

            IntVec3 dropSpot = DropCellFinder.TradeDropSpot(map);

            DropPodUtility.DropThingsNear(
                dropSpot,
                map,
                things,
                110,
                false,
                false,
                true,
                true,
                true
            );

            // This path falls back to "Empire" rather than "Unknown" when the faction is null.
            string factionName = order.faction != null ? order.faction.Name : "Empire";

            Find.LetterStack.ReceiveLetter(
                "CustomWholesale_GeneOrderArrivedTitle".Translate(),
                "CustomWholesale_GeneOrderArrivedText".Translate(
                    factionName,
                    category.Label,
                    things.Count.ToString()
                ),
                LetterDefOf.PositiveEvent,
                new TargetInfo(dropSpot, map)
            );

            return true;
        }
    }
}
