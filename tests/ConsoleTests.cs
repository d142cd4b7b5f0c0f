/*
 * xUnit tests that drive a comms console through the Host harness and check its results on the
 * recorded controls, windows and messages. The tests open the mod's settings page and the
 * console's float menu, click or slide numbered controls, and tick the game. From those steps they
 * check the saved settings, the menu options, the walk to the console that opens the order dialog,
 * and the rejection messages.
 */
using System.Linq;
using CustomWholesaleExample;
using RimWorld;
using Verse;
using Xunit;

namespace CustomWholesale.Tests
{
	/// <summary>
	/// Tests in one xUnit collection run one at a time. That matters here because they share static
	/// state: the mod settings, the window stack and the message list.
	/// </summary>
	[Collection("Host")]
	public class ConsoleTests
	{
		[Fact]
		public void SettingsPageSlidesRoundsTogglesAndWritesTheFile()
		{
			Host host = Host.NewGame();
			host.OpenSettings();
			int minSlider = host.Draw().First(c => c.kind == "slider").number;
			host.Slide(minSlider, 0.05f);
			// Controls are numbered in drawing order, so minSlider + 2 is the second control drawn
			// after the first slider, which the asserts treat as the delivery-hours slider.
			host.Slide(minSlider + 2, 23.6f);
			host.Press("checkbox", "One-day");
			// The slid values are not kept as given: 0.05 is expected back as 0.1, and 23.6 as 24.
			Assert.Equal(0.1f, CustomWholesaleMod.Settings.minDiscount);
			Assert.Equal(24f, CustomWholesaleMod.Settings.deliveryHours);
			Assert.False(CustomWholesaleMod.Settings.enableFactionCooldown);
			host.Close();
			string file = System.IO.File.ReadAllText(System.IO.Path.Combine(HostFixture.ConfigFolder, "Mod_codex.customwholesale_CustomWholesaleMod.xml"));
			Assert.Contains("<deliveryHours>24</deliveryHours>", file);
			Assert.Contains("<enableFactionCooldown>False</enableFactionCooldown>", file);
			// Settings is static, so the toggle is set back to on for the tests that follow.
			CustomWholesaleMod.Settings.enableFactionCooldown = true;
		}

		[Fact]
		public void MenuOffersThreeOrdersAndOneDisabledOptionWithoutPowerOrMap()
		{
			Host host = Host.NewGame();
			Assert.Equal(new[] { "Place a wholesale order", "Order custom equipment", "Order Empire genepacks" }, host.OpenMenu().options.Select(o => o.Label));

			host.SetPower(false);
			FloatMenuOption noPower = Assert.Single(host.console.GetFloatMenuOptions(host.colonist));
			Assert.True(noPower.Disabled);
			host.SetPower(true);

			// With the colonist off the map, no options are offered at all, not even a disabled
			// one.
			host.colonist.DeSpawn();
			Assert.Empty(host.console.GetFloatMenuOptions(host.colonist));

			host.console.DeSpawn();
			Assert.Equal("Cannot order: the console is not on a map", Assert.Single(host.console.GetFloatMenuOptions(host.colonist)).Label);
		}

		[Fact]
		public void ChosenOptionWalksToTheConsoleThenOpensItsDialog()
		{
			Host host = Host.NewGame();
			host.OpenMenu();
			host.Click(1);
			// The dialog is expected only on the sixth tick after the click, once the colonist
			// stands on the console's interaction cell.
			host.Tick(5);
			Assert.Null(Verse.Find.WindowStack.Top);
			host.Tick(1);
			Assert.IsType<Dialog_WholesaleOrder>(Verse.Find.WindowStack.Top);
			Assert.Equal(host.console.InteractionCell, host.colonist.Position);
		}

		[Fact]
		public void PowerLostOrEmpireTurnedHostileOnTheWayGivesAMessageAndNoDialog()
		{
			Host host = Host.NewGame();
			host.OpenMenu();
			host.Click(1);
			host.SetPower(false);
			host.Tick(6);
			Assert.Null(Verse.Find.WindowStack.Top);
			Assert.Equal("Cannot order: the console has no power", Messages.Shown.Last().text);

			host.SetPower(true);
			host.OpenMenu();
			host.Click(3);
			// The Empire turns hostile after the option was chosen, so the check made on arrival
			// rejects the order.
			HostControls.FactionOf("Empire").hostile = true;
			host.Tick(1);
			Assert.Null(Verse.Find.WindowStack.Top);
			Assert.Equal("The Empire cannot trade genepacks now.", Messages.Shown.Last().text);
		}
	}
}
