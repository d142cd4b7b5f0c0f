/*
 * Starts a fresh game for each test and checks that queued wholesale orders are delivered once
 * their delivery tick has passed. The orders cover plain resource stacks, custom items with
 * quality, stuff and weapon traits, and genepacks. Queue puts orders straight into the game
 * component without going through the dialogs, and Things reads back what landed on the map by def
 * name. Other tests check orders that cannot be delivered, how genepack genes and stack sizes are
 * chosen, orders and cooldowns surviving save and load, and the terms listed for the other mod's
 * materials.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CustomWholesaleExample;
using RimWorld;
using Verse;
using Xunit;

namespace CustomWholesale.Tests
{
	[Collection("Host")]
	public class DeliveryTests
	{
		/// <summary>
		/// Fills in the Empire only where an order has no faction, so a test can still name another
		/// seller, then passes each order to AddOrder in the order given.
		/// </summary>
		private static void Queue(params WholesaleOrder[] orders)
		{
			foreach (WholesaleOrder order in orders)
			{
				order.faction = order.faction ?? HostControls.FactionOf("Empire");
				GameComponent_CustomWholesale.Get().AddOrder(order);
			}
		}

		/// <summary>
		/// Returns every spawned thing of the named def on the host map; tests compare the stack
		/// counts in the order this list holds them.
		/// </summary>
		private static List<Thing> Things(Host host, string defName) => host.map.listerThings.ThingsOfDef(DefDatabase<ThingDef>.GetNamed(defName));

		[Fact]
		public void DueOrdersArriveByDropPodWithALetterAtTheNextCheck()
		{
			Host host = Host.NewGame();
			// The three item orders fall due at tick 500 and the gene order one tick later, so the
			// gene order misses the check at 500.
			Queue(new WholesaleOrder { thingDefName = "Steel", quantity = 200, deliveryTick = 500 },
				new WholesaleOrder { orderKind = "CustomItem", thingDefName = "Gun_AssaultRifle_Unique", qualityCategory = "Masterwork", weaponTraitDefNames = new List<string> { "GoldInlay", "LongBarrel" }, quantity = 1, deliveryTick = 500 },
				new WholesaleOrder { orderKind = "CustomItem", thingDefName = "MeleeWeapon_LongSword", stuffDefName = "Steel", qualityCategory = "Good", quantity = 2, deliveryTick = 500 },
				new WholesaleOrder { orderKind = "Gene", geneCategoryId = "basic", quantity = 2, deliveryTick = 501 });
			// One tick short of 500, no delivery has run and no letter exists.
			host.Tick(499);
			Assert.Empty(Verse.Find.LetterStack.letters);
			host.Tick(1);
			// 200 steel arrive as 75, 75 and 50, which splits the quantity at a stack limit of 75.
			Assert.Equal(new[] { 75, 75, 50 }, Things(host, "Steel").Select(t => t.stackCount));
			Thing rifle = Assert.Single(Things(host, "Gun_AssaultRifle_Unique"));
			Assert.Equal(QualityCategory.Masterwork, rifle.TryGetComp<CompQuality>().Quality);
			Assert.Equal(new[] { "GoldInlay", "LongBarrel" }, rifle.TryGetComp<CompUniqueWeapon>().TraitsListForReading.Select(t => t.defName));
			List<Thing> swords = Things(host, "MeleeWeapon_LongSword");
			Assert.Equal(2, swords.Count);
			Assert.All(swords, s => Assert.Equal(("Steel", QualityCategory.Good), (s.Stuff.defName, s.TryGetComp<CompQuality>().Quality)));
			// Label and text are joined with a colon so the whole steel letter is checked in one
			// string.
			Assert.Equal("Wholesale order arrived: Sun Empire delivered 200 x Steel by drop pod.", Verse.Find.LetterStack.letters.Last().label + ": " + Verse.Find.LetterStack.letters.Last().text);
			// Only the gene order, due at 501, is still waiting.
			Assert.Single(HostControls.PendingOrders());

			// The next 250 ticks reach the following check, which delivers the gene order.
			host.Tick(250);
			Assert.Empty(HostControls.PendingOrders());
			// Each genepack holds one gene; sorting the names makes the check independent of spawn
			// order.
			Assert.Equal(new[] { "Immunity_Strong", "WoundHealing_Fast" }, Things(host, "Genepack").Select(g => ((Genepack)g).GeneSet.GenesListForReading.Single().defName).OrderBy(n => n));
			// One letter per delivered order, four in all.
			Assert.Equal(4, Verse.Find.LetterStack.letters.Count);
		}

		[Fact]
		public void AnOrderThatCannotBeDeliveredStaysQueuedAndIsTriedAgain()
		{
			Host host = Host.NewGame();
			// All four orders are due at once: an unknown def, a sword with no stuff or quality
			// given, a labor gene order and plain steel.
			Queue(new WholesaleOrder { thingDefName = "NoSuchThing", quantity = 10, deliveryTick = 0 },
				new WholesaleOrder { orderKind = "CustomItem", thingDefName = "MeleeWeapon_LongSword", quantity = 1, deliveryTick = 0 },
				new WholesaleOrder { orderKind = "Gene", geneCategoryId = "labor", quantity = 1, deliveryTick = 0 },
				new WholesaleOrder { thingDefName = "Steel", quantity = 10, deliveryTick = 0 });
			// With no map there is nowhere to drop the pods, so every delivery at this check
			// fails.
			Current.Game.Maps.Clear();
			host.Tick(250);
			// Failed orders stay queued and none is dropped.
			Assert.Equal(4, HostControls.PendingOrders().Count);
			Current.Game.Maps.Add(host.map);
			host.Tick(250);
			// With the map back only the steel is delivered; the other three fail again and remain
			// queued.
			Assert.Equal(3, HostControls.PendingOrders().Count);
			Assert.Equal(10, Assert.Single(Things(host, "Steel")).stackCount);
		}

		[Fact]
		public void GenepacksPreferGenesTheColonyLacksAndStacksKeepTheStackLimit()
		{
			Host host = Host.NewGame();
			Genepack owned = (Genepack)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Genepack"));
			owned.Initialize(new List<GeneDef> { DefDatabase<GeneDef>.GetNamed("WoundHealing_Fast") });
			// A spawned genepack holding WoundHealing_Fast counts that gene as already owned by
			// the colony.
			owned.SpawnSetup(host.map, new IntVec3(1, 0, 1));
			HashSet<GeneDef> ownedGenes = EmpireGeneUtility.GetOwnedGenepackGenes();
			// The basic category then yields Immunity_Strong, the gene the colony lacks.
			Assert.Equal("Immunity_Strong", EmpireGeneUtility.MakeRandomGenepack(EmpireGeneCatalog.GetCategory("basic"), ownedGenes).GeneSet.GenesListForReading.Single().defName);
			ownedGenes.Add(DefDatabase<GeneDef>.GetNamed("Immunity_Strong"));
			// Even when both of these genes are owned, a pack is still made.
			Assert.NotNull(EmpireGeneUtility.MakeRandomGenepack(EmpireGeneCatalog.GetCategory("basic"), ownedGenes));

			// 55 starmetal gives full stacks of 25 plus a remainder of 5, guns come one per stack,
			// and a quantity of 0 gives no stacks.
			Assert.Equal(new[] { 25, 25, 5 }, WholesaleUtility.MakeThingStacks(DefDatabase<ThingDef>.GetNamed("Starmetal"), 55).Select(t => t.stackCount));
			Assert.Equal(new[] { 1, 1 }, WholesaleUtility.MakeThingStacks(DefDatabase<ThingDef>.GetNamed("Gun_ChargeRifle"), 2).Select(t => t.stackCount));
			Assert.Empty(WholesaleUtility.MakeThingStacks(DefDatabase<ThingDef>.GetNamed("Steel"), 0));
		}

		[Fact]
		public void SavedOrdersAndCooldownsComeBackAfterLoadingAndArriveOnTime()
		{
			Host host = Host.NewGame();
			Faction outlanders = HostControls.FactionOf("OutlanderCivil");
			// Moving to tick 100 before queuing lets the loaded game prove that the tick count was
			// saved.
			host.Tick(100);
			Queue(new WholesaleOrder { faction = outlanders, thingDefName = "Steel", quantity = 80, deliveryTick = 1000 },
				new WholesaleOrder { orderKind = "CustomItem", thingDefName = "Gun_ChargeRifle", qualityCategory = "Good", quantity = 1, deliveryTick = 1000 });
			string file = Path.Combine(HostFixture.ConfigFolder, "save.xml");
			host.Save(file);

			host = Host.NewGame();
			// Loading over a new game means every check below reads restored state.
			host.Load(file);
			GameComponent_CustomWholesale component = GameComponent_CustomWholesale.Get();
			Assert.Equal(100, Verse.Find.TickManager.TicksGame);
			// Assert.Same shows the restored order refers to the loaded game's faction object.
			Assert.Same(HostControls.FactionOf("OutlanderCivil"), HostControls.PendingOrders()[0].faction);
			// At tick 100, right after both orders were added, the outlanders' cooldown and the
			// Empire's custom item cooldown are still at their full lengths.
			Assert.Equal(60000, component.GetCooldownTicks(HostControls.FactionOf("OutlanderCivil")));
			Assert.Equal(120000, component.GetCustomItemCooldownTicks(HostControls.FactionOf("Empire")));
			// 899 ticks from tick 100 stop one short of the due tick of 1000; the next tick
			// delivers both.
			host.Tick(899);
			Assert.Equal(2, HostControls.PendingOrders().Count);
			host.Tick(1);
			Assert.Empty(HostControls.PendingOrders());
			// The 80 steel arrive as a full stack of 75 and 5.
			Assert.Equal(new[] { 75, 5 }, Things(host, "Steel").Select(t => t.stackCount));
			Assert.Equal(QualityCategory.Good, Assert.Single(Things(host, "Gun_ChargeRifle")).TryGetComp<CompQuality>().Quality);
		}

		[Fact]
		public void OtherModsMaterialsAreListedWithTheTermsOfTheirPriceBand()
		{
			Host host = Host.NewGame();
			// Option 1 is the wholesale dialog.
			host.OpenDialog(1);
			host.Press("button", "Category");
			host.Press("button", "Mod materials");
			// The first three select rows are skipped and the text before " / " in each remaining
			// label is the def name.
			Assert.Equal(new[] { "Copper", "Mithril", "Silk", "Starmetal", "Tin" }, host.Draw().Where(c => c.kind == "select").Skip(3).Select(c => c.label.Split(" / ")[0]));

			List<WholesaleResource> materials = WholesaleCatalog.AvailableResourcesForCategory(WholesaleCategories.ModMaterial);
			var terms = materials.Select(r => (r.thingDefName, r.minQuantity, r.step, r.maxQuantity, r.priceMultiplier, r.MinDiscount));
			// Each material has its own quantity range, step, price multiplier and discount floor;
			// in these rows a higher multiplier comes with a higher floor.
			Assert.Equal(new[]
			{
				("Copper", 100, 50, 3000, 1.25f, 0.6f),
				("Mithril", 10, 5, 300, 2f, 0.8f),
				("Silk", 50, 25, 1000, 1.5f, 0.7f),
				("Starmetal", 5, 2, 100, 3f, 0.85f),
				("Tin", 200, 100, 5000, 1.1f, 0.5f),
			}, terms);
		}
	}
}
