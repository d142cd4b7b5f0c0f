/*
 * Opens the three order dialogs through the console menu, as a player would, and checks what each
 * confirmed order costs and queues. The wholesale dialog is checked for silver, delivery tick,
 * quantity limits, discount floor and faction cooldown. The custom item dialog is checked for
 * quality, stuff, weapon traits and restricted weapons, and the gene dialog for category and
 * price. The pricing, catalog and silver helpers these dialogs use are also called directly. The
 * one test that turns cooldowns off turns them back on before it ends, because the settings are
 * shared across the collection.
 */
using System.Collections.Generic;
using System.Linq;
using CustomWholesaleExample;
using RimWorld;
using Verse;
using Xunit;

namespace CustomWholesale.Tests
{
	[Collection("Host")]
	public class DialogTests
	{
		/// <summary>
		/// Converts the delivery hours setting at 2500 ticks per hour; with the clamped 120 hours
		/// this is 300000 ticks.
		/// </summary>
		private static int DeliveryTicks => (int)(CustomWholesaleMod.Settings.deliveryHours * 2500f);

		[Fact]
		public void WholesaleOrderSpendsSilverQueuesTheResourceAndStartsTheCooldown()
		{
			Host host = Host.NewGame();
			// OpenDialog ticks 6 times while the colonist walks to the console, which is where the
			// 6 added to the delivery tick below comes from.
			Assert.IsType<Dialog_WholesaleOrder>(host.OpenDialog(1));
			Assert.False(host.Shows("Grey Union"));
			// These two factions are not offered as sellers.
			Assert.False(host.Shows("Red Raiders"));
			host.Press("select", "Sun Empire");
			host.Press("button", "Category");
			host.Press("button", "Infrastructure");
			host.Press("select", "Steel");
			// +50 on the starting 150 gives a quantity of 200.
			host.Press("button", "+50");
			Assert.True(host.Shows("Price factor: 80%"));
			host.Press("button", "Confirm order");

			WholesaleOrder order = Assert.Single(HostControls.PendingOrders());
			// 304 silver is the price for 200 steel at the 80% factor shown.
			Assert.Equal(("Sun Empire", "Steel", 200, 304), (order.faction.Name, order.thingDefName, order.quantity, order.pricePaid));
			// The due tick is the 6 walking ticks plus the delivery delay.
			Assert.Equal(6 + DeliveryTicks, order.deliveryTick);
			// A new game starts with 800 silver.
			Assert.Equal(800 - 304, host.Silver);
			Assert.Equal("Ordered 200 x Steel from Sun Empire.", Messages.Shown.Last().text);

			host.OpenDialog(1);
			host.Press("select", "Sun Empire");
			// Reopening for the same faction within its cooldown shows a notice, and confirming
			// queues nothing further.
			Assert.True(host.Shows("This faction is still preparing your last order."));
			host.Press("button", "Confirm order");
			Assert.Single(HostControls.PendingOrders());
		}

		[Fact]
		public void QuantityStaysWithinTheResourceRangeAndTheDiscountStopsAtItsFloor()
		{
			Host host = Host.NewGame();
			host.OpenDialog(1);
			host.Press("button", "-250");
			// -250 cannot go below steel's minimum, so the quantity stays at 150.
			Assert.True(host.Shows("Quantity: 150"));
			host.Press("select", "Shard");
			// Choosing Shard resets the quantity to 30.
			Assert.True(host.Shows("Quantity: 30"));
			for (int i = 0; i < 7; i++)
			{
				host.Press("button", "-5");
			}
			// Seven steps of -5 would reach -5, but the quantity stops at Shard's minimum of 3.
			Assert.True(host.Shows("Quantity: 3"));

			// A negative amount gives no discount, 20 gives 0.9, and 100 reaches the 0.5 floor
			// that is passed in.
			Assert.Equal(1f, WholesalePricing.GetDiscountMultiplier(-10, 0.5f));
			Assert.Equal(0.9f, WholesalePricing.GetDiscountMultiplier(20, 0.5f));
			Assert.Equal(0.5f, WholesalePricing.GetDiscountMultiplier(100, 0.5f));
			List<WholesaleResource> resources = WholesaleCatalog.AvailableResourcesForCategory(WholesaleCategories.All);
			// Shard carries its own floor of 0.8.
			Assert.Equal(0.8f, resources.First(r => r.thingDefName == "Shard").MinDiscount);
			// Steel has no floor of its own and uses the settings floor, which is clamped to 0.1
			// from the 0.05 on file.
			Assert.Equal(CustomWholesaleMod.Settings.minDiscount, resources.First(r => r.thingDefName == "Steel").MinDiscount);
		}

		[Fact]
		public void CooldownsRefuseEarlyOrdersUntilTurnedOffAndCustomItemsKeepTheirOwn()
		{
			Host host = Host.NewGame();
			GameComponent_CustomWholesale component = GameComponent_CustomWholesale.Get();
			Faction empire = HostControls.FactionOf("Empire");
			// An order with a far-off due tick starts only the Empire's faction cooldown of 60000
			// ticks; the custom item cooldown and other factions stay at 0.
			component.AddOrder(new WholesaleOrder { faction = empire, deliveryTick = int.MaxValue });
			Assert.Equal(60000, component.GetCooldownTicks(empire));
			Assert.Equal(0, component.GetCustomItemCooldownTicks(empire));
			Assert.Equal(0, component.GetCooldownTicks(HostControls.FactionOf("OutlanderCivil")));

			// A custom item order starts its own 120000-tick cooldown, and after 30000 ticks both
			// cooldowns have dropped by that amount.
			component.AddOrder(new WholesaleOrder { faction = empire, orderKind = "CustomItem", deliveryTick = int.MaxValue });
			host.Tick(30000);
			Assert.Equal(30000, component.GetCooldownTicks(empire));
			Assert.Equal(90000, component.GetCustomItemCooldownTicks(empire));

			CustomWholesaleMod.Settings.enableFactionCooldown = false;
			CustomWholesaleMod.Settings.enableCustomItemCooldown = false;
			// With both settings off, both getters report 0 even though cooldowns are running.
			Assert.Equal(0, component.GetCooldownTicks(empire) + component.GetCustomItemCooldownTicks(empire));
			// Both settings are turned back on so later tests in the collection see the defaults.
			CustomWholesaleMod.Settings.enableFactionCooldown = true;
			CustomWholesaleMod.Settings.enableCustomItemCooldown = true;
		}

		[Fact]
		public void SilverIsTakenAcrossStacksOnlyWhenTheMapHoldsEnough()
		{
			Host host = Host.NewGame();
			host.SetSilver(0);
			foreach (int count in new[] { 30, 50 })
			{
				Thing silver = ThingMaker.MakeThing(ThingDefOf.Silver);
				silver.stackCount = count;
				// Two stacks of 30 and 50 on separate cells make 80 silver.
				silver.SpawnSetup(host.map, new IntVec3(count, 0, 1));
			}
			// Asking for 81 fails and takes nothing.
			Assert.False(SilverUtility.TrySpendSilver(host.map, 81));
			Assert.Equal(80, host.Silver);
			Assert.True(SilverUtility.TrySpendSilver(host.map, 60));
			// Taking 60 empties one stack and leaves 20 in a single remaining stack, so silver is
			// drawn across stacks.
			Assert.Equal(20, Assert.Single(host.map.listerThings.ThingsOfDef(ThingDefOf.Silver)).stackCount);

			host.OpenDialog(1);
			// With only 20 silver left, the dialog warns and confirming queues nothing.
			Assert.True(host.Shows("Not enough silver on this map."));
			host.Press("button", "Confirm order");
			Assert.Empty(HostControls.PendingOrders());
		}

		[Fact]
		public void CustomItemOrderCarriesTheUniqueVariantQualityAndTraits()
		{
			Host host = Host.NewGame();
			host.SetSilver(9000);
			// Option 2 is the custom item dialog.
			Assert.IsType<Dialog_CustomItemOrder>(host.OpenDialog(2));
			host.Press("select", "Sun Empire");
			host.Press("button", "Quality");
			host.Press("button", "Masterwork");
			host.Press("select", "Gold inlay");
			host.Press("select", "Jade inlay");
			// Jade inlay conflicts with gold inlay, so it is refused with a message and not added.
			Assert.Equal("That trait conflicts with a chosen trait.", Messages.Shown.Last().text);
			// Masterwork allows two traits, so long barrel joins gold inlay.
			host.Press("select", "Long barrel");
			host.Press("button", "Confirm order");

			WholesaleOrder order = Assert.Single(HostControls.PendingOrders());
			Assert.Equal(("CustomItem", "Gun_AssaultRifle_Unique", "Masterwork", 1), (order.orderKind, order.thingDefName, order.qualityCategory, order.quantity));
			Assert.Equal(new[] { "GoldInlay", "LongBarrel" }, order.weaponTraitDefNames);
			// ceil(ceil(300 x 3.5 x 1.25 x 0.92) x 4 + (600 + 500) x 0.92)
			Assert.Equal(5844, order.pricePaid);
			// The price is taken from map silver.
			Assert.Equal(9000 - 5844, host.Silver);
		}

		[Fact]
		public void CustomItemChoicesFollowTheFactionsTechLevelAndTheItemsStuff()
		{
			Host host = Host.NewGame();
			Faction tribe = HostControls.FactionOf("TribeCivil");
			Faction outlanders = HostControls.FactionOf("OutlanderCivil");
			// The tribe gets no ranged weapons or armor, and the long sword is its only melee
			// weapon.
			Assert.Empty(EquipmentCustomizationCatalog.AvailableItemsForCategory(EquipmentCustomizationCategories.RangedWeapon, tribe));
			Assert.Equal(new[] { "MeleeWeapon_LongSword" }, EquipmentCustomizationCatalog.AvailableItemsForCategory(EquipmentCustomizationCategories.MeleeWeapon, tribe).Select(i => i.ThingDef.defName));
			Assert.Empty(EquipmentCustomizationCatalog.AvailableItemsForCategory(EquipmentCustomizationCategories.Armor, tribe));
			Assert.Equal(new[] { "Gun_AssaultRifle", "Gun_ChargeBlaster", "Gun_ChargeRifle" }, EquipmentCustomizationCatalog.AvailableItemsForCategory(EquipmentCustomizationCategories.RangedWeapon, outlanders).Select(i => i.ThingDef.defName));
			// Tribe qualities stop at Excellent, outlanders at Masterwork, and the Empire reaches
			// Legendary.
			Assert.Equal(QualityCategory.Excellent, EquipmentCustomizationUtility.AvailableQualitiesForFaction(tribe).Last());
			Assert.Equal(QualityCategory.Masterwork, EquipmentCustomizationUtility.AvailableQualitiesForFaction(outlanders).Last());
			Assert.Equal(QualityCategory.Legendary, EquipmentCustomizationUtility.MaxQualityForFaction(HostControls.FactionOf("Empire")));

			host.OpenDialog(2);
			host.Press("button", "Category");
			host.Press("button", "Melee weapons");
			Assert.True(host.Shows("Steel") && host.Shows("Wood"));
			// Only materials the sword accepts are listed, so wood appears and cloth does not.
			Assert.False(host.Shows("Cloth"));
			host.Press("select", "Wood");
			Assert.True(host.Shows("Material: Wood"));
		}

		[Fact]
		public void TraitsFollowQualityConflictsAndTheWeaponsCategories()
		{
			Host.NewGame();
			// Good allows no traits, and each higher quality adds one, up to three at Legendary.
			Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { QualityCategory.Good, QualityCategory.Excellent, QualityCategory.Masterwork, QualityCategory.Legendary }.Select(WeaponTraitCustomizationUtility.MaxTraitsForQuality));
			List<WeaponTraitDef> traits = WeaponTraitCustomizationUtility.AvailableTraitsFor(DefDatabase<ThingDef>.GetNamed("Gun_AssaultRifle"));
			Assert.Equal(new[] { "GoldInlay", "JadeInlay", "LongBarrel" }, traits.Select(t => t.defName));
			// The charge rifle and the long sword have no traits available.
			Assert.Empty(WeaponTraitCustomizationUtility.AvailableTraitsFor(DefDatabase<ThingDef>.GetNamed("Gun_ChargeRifle")));
			Assert.Empty(WeaponTraitCustomizationUtility.AvailableTraitsFor(DefDatabase<ThingDef>.GetNamed("MeleeWeapon_LongSword")));

			List<WeaponTraitDef> selected = new List<WeaponTraitDef>(traits);
			WeaponTraitCustomizationUtility.RemoveInvalidSelectedTraits(selected, traits, 2);
			// From all three selected with a limit of 2, only GoldInlay remains.
			Assert.Equal(new[] { "GoldInlay" }, selected.Select(t => t.defName));
			selected = new List<WeaponTraitDef> { DefDatabase<WeaponTraitDef>.GetNamed("Frenzy"), traits[0], traits[2] };
			WeaponTraitCustomizationUtility.RemoveInvalidSelectedTraits(selected, traits, 2);
			// Frenzy is not among the available traits and is dropped, while GoldInlay and
			// LongBarrel keep their order.
			Assert.Equal(new[] { "GoldInlay", "LongBarrel" }, selected.Select(t => t.defName));
		}

		[Fact]
		public void RestrictedWeaponsNeedMasterworkCostMoreAndComeOneAtATime()
		{
			Host host = Host.NewGame();
			ThingDef blaster = DefDatabase<ThingDef>.GetNamed("Gun_ChargeBlaster");
			Assert.Equal(WeaponDangerLevel.Mechanoid, WeaponDangerUtility.DangerLevelFor(blaster));
			Assert.Equal(WeaponDangerLevel.Normal, WeaponDangerUtility.DangerLevelFor(DefDatabase<ThingDef>.GetNamed("Gun_ChargeRifle")));
			// The same heavy mechanoid tag gives Boss under the name Gun_ThumpCannon and
			// HeavyMechanoid under another name.
			Assert.Equal(WeaponDangerLevel.Boss, WeaponDangerUtility.DangerLevelFor(new ThingDef { defName = "Gun_ThumpCannon", equipmentType = "Ranged", weaponTags = new List<string> { "MechanoidGunHeavy" } }));
			Assert.Equal(WeaponDangerLevel.HeavyMechanoid, WeaponDangerUtility.DangerLevelFor(new ThingDef { defName = "Gun_Heavy", equipmentType = "Ranged", weaponTags = new List<string> { "MechanoidGunHeavy" } }));
			// Mechanoid rules give 8000 for 1000 and 12000 for 3000, so they are not a single
			// fixed factor.
			Assert.Equal((8000, 12000), (WeaponDangerUtility.ApplyPriceRules(1000, WeaponDangerLevel.Mechanoid), WeaponDangerUtility.ApplyPriceRules(3000, WeaponDangerLevel.Mechanoid)));
			Assert.Equal(0.9f, EquipmentCustomizationPricing.GetDiscountMultiplier(100, WeaponDangerLevel.Mechanoid));
			Assert.Equal(0.95f, EquipmentCustomizationPricing.GetDiscountMultiplier(100, WeaponDangerLevel.Boss));
			Assert.Equal(0.8f, EquipmentCustomizationPricing.GetDiscountMultiplier(100, WeaponDangerLevel.Normal));
			// Mechanoid weapons cannot be ordered below Masterwork.
			Assert.False(WeaponDangerUtility.QualityAllowed(WeaponDangerLevel.Mechanoid, QualityCategory.Excellent));

			host.SetSilver(20000);
			host.OpenDialog(2);
			host.Press("select", "Sun Empire");
			host.Press("select", "Charge blaster");
			// Choosing the blaster forces Masterwork and shows the one-at-a-time notice.
			Assert.True(host.Shows("Quality: Masterwork"));
			Assert.True(host.Shows("Restricted weapons are made one at a time."));
			host.Press("button", "Confirm order");
			WholesaleOrder order = Assert.Single(HostControls.PendingOrders());
			// Quantity stays at 1, and 9660 silver is paid.
			Assert.Equal(("Masterwork", 1, 9660), (order.qualityCategory, order.quantity, order.pricePaid));
		}

		[Fact]
		public void GeneOrderSpendsSilverAndQueuesPacksOfTheChosenCategory()
		{
			Host host = Host.NewGame();
			host.SetSilver(5000);
			// Option 3 is the gene dialog.
			Assert.IsType<Dialog_EmpireGeneOrder>(host.OpenDialog(3));
			host.Press("select", "Combat");
			// +1 on the starting quantity of 1 orders 2 packs.
			host.Press("button", "+1");
			host.Press("button", "Confirm order");

			WholesaleOrder order = Assert.Single(HostControls.PendingOrders());
			// 3840 fits 2400 per combat pack × 2 × 0.8.
			Assert.Equal(("Gene", "combat", "Sun Empire", 2, 3840), (order.orderKind, order.geneCategoryId, order.faction.Name, order.quantity, order.pricePaid));
			Assert.Equal(5000 - 3840, host.Silver);
		}

		[Fact]
		public void GenePricesFollowTheCategoryItsFloorAndItsQuantityRange()
		{
			Host host = Host.NewGame();
			Assert.Equal(new[] { "basic", "combat", "archite", "other" }, EmpireGeneCatalog.AvailableCategories.Select(c => c.id));
			Assert.Equal("Fur_Furskin", Assert.Single(EmpireGeneCatalog.GetCategory("other").AvailableGenes).defName);
			// 6480 = 2400 × 3 × 0.9.
			Assert.Equal(6480, EmpireGeneCatalog.GetCategory("combat").CalculatePrice(3, 0.9f));

			host.SetSilver(90000);
			host.OpenDialog(3);
			host.Press("select", "Archite");
			Assert.True(host.Shows("Price factor: 90%"));
			for (int i = 0; i < 2; i++)
			{
				host.Press("button", "+5");
			}
			// Two presses of +5 stop at the Archite maximum of 5.
			Assert.True(host.Shows("Quantity: 5"));
			// 40500 = 5 packs × 0.9 × 9000.
			Assert.True(host.Shows("Final price: 40500 silver"));
		}
	}
}
