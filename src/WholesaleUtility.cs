/*
 * Helpers for the order flow: listing the factions the player may order from, turning ticks into
 * hours, choosing the map that receives a delivery, building item stacks, and counting and
 * spending silver on a map. Faction filtering reads goodwill through GetRelation. TrySpendSilver
 * calls CountSilver first, so no stack is touched unless the map holds enough silver in total.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace CustomWholesale
{
    public static class WholesaleUtility
    {
        public const float TicksPerHour = GenDate.TicksPerHour;

        // Non-hostile, non-player, non-defeated factions with relation >= 0, sorted by name.
        public static List<Faction> GetAvailableFactions()
        {
            var result = new List<Faction>();
            List<Faction> all = Find.FactionManager.AllFactionsListForReading;
            for (int i = 0; i < all.Count; i++)
            {
                Faction faction = all[i];
                if (faction == null || faction.IsPlayer || faction.defeated)
                {
                    continue;
                }

                // Hostility is checked apart from goodwill. Factions at exactly zero goodwill pass
                // the check below and are kept.
                if (FactionUtility.HostileTo(faction, Faction.OfPlayer))
                {
                    continue;
                }

                if (GetRelation(faction) < 0)
                {
                    continue;
                }

                result.Add(faction);
            }

            // Sorting by name keeps the list in a steady order between calls.
            result.SortBy(faction => faction.Name);
            return result;
        }

        public static int GetRelation(Faction faction)
        {
            if (faction == null)
            {
                return 0;
            }

            return faction.PlayerGoodwill;
        }

        /// <summary>
        /// Returns the faction's unique load ID as a string key, or null for a null faction.
        /// </summary>
        public static string FactionKey(Faction faction)
        {
            if (faction == null)
            {
                return null;
            }

            return faction.GetUniqueLoadID();
        }

        public static int TicksToHoursRounded(int ticks)
        {
            // Always round up to whole hours.
            return Mathf.CeilToInt(ticks / TicksPerHour);
        }

        // Best delivery map: prefer the map on the given tile, fall back to
        // the player's home base, then to any map.
        public static Map FindDeliveryMap(int tile)
        {
            List<Map> maps = Find.Maps;
            for (int i = 0; i < maps.Count; i++)
            {
                if (maps[i].Tile == tile)
                {
                    return maps[i];
                }
            }

            for (int i = 0; i < maps.Count; i++)
            {
                if (maps[i].IsPlayerHome)
                {
                    return maps[i];
                }
            }

            // Returns null when no map exists, so callers must handle that case.
            if (maps.Count > 0)
            {
                return maps[0];
            }

            return null;
        }

        public static List<Thing> MakeThingStacks(ThingDef thingDef, int count)
        {
            // Splits count into stacks no larger than the def's stack limit;
            // a non-stackable item gets one Thing each.
            var result = new List<Thing>();
            int remaining = count;
            // A count of zero or less returns an empty list. With a stack limit of 75, a count of
            // 200 gives stacks of 75, 75 and 50.
            while (remaining > 0)
            {
                Thing thing = ThingMaker.MakeThing(thingDef);
                int stack = Mathf.Min(remaining, thingDef.stackLimit);
                thing.stackCount = stack;
                result.Add(thing);
                remaining -= stack;
            }

            return result;
        }
    }

    // Counts and spends the silver lying on a map.
    public static class SilverUtility
    {
        public static int CountSilver(Map map)
        {
            if (map == null)
            {
                return 0;
            }

            List<Thing> silver = map.listerThings.ThingsOfDef(ThingDefOf.Silver);
            int total = 0;
            for (int i = 0; i < silver.Count; i++)
            {
                Thing thing = silver[i];
                if (thing != null && !thing.Destroyed)
                {
                    total += thing.stackCount;
                }
            }

            return total;
        }

        public static bool TrySpendSilver(Map map, int amount)
        {
            // Asks for nothing succeed at once without reading the map, even when the map is null.
            if (amount <= 0)
            {
                return true;
            }

            // CountSilver gives 0 for a null map, so a positive amount on a null map returns false
            // here before the map is dereferenced.
            if (CountSilver(map) < amount)
            {
                return false;
            }

            int remaining = amount;
            // Works on a copy because destroying stacks changes the lister's own list during the
            // loop.
            var silver = new List<Thing>(map.listerThings.ThingsOfDef(ThingDefOf.Silver));
            for (int i = 0; i < silver.Count && remaining > 0; i++)
            {
                Thing thing = silver[i];
                if (thing == null || thing.Destroyed)
                {
                    continue;
                }

                int take = Mathf.Min(remaining, thing.stackCount);
                // Taking less than a whole stack leaves the rest on the map. For example, stacks
                // of 30 and 50 paying 60 remove all 30, then 30 of the 50, leaving 20.
                Thing taken = thing.SplitOff(take);
                taken.Destroy(DestroyMode.Vanish);
                remaining -= take;
            }

            // Once the total check has passed, the loop should reach zero, so this returns true.
            return remaining <= 0;
        }
    }

    public enum WeaponDangerLevel
    {
        Normal,
        Mechanoid,
        HeavyMechanoid,
        Boss
    }

    public static class WholesaleOrderKind
    {
        public const string Gene = "Gene";
        public const string CustomItem = "CustomItem";
    }
}
