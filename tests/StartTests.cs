/*
 * Starts a game with the fixture's settings file and checks the mod's startup: out-of-range
 * settings are clamped, job defs are bound to their drivers, and the console offers a wholesale
 * order.
 */
using System.Linq;
using CustomWholesaleExample;
using Verse;
using Xunit;

namespace CustomWholesale.Tests
{
	[Collection("Host")]
	public class StartTests
	{
		[Fact]
		public void StartedModPatchesTheConsoleBindsJobDefsAndClampsSettings()
		{
			Host host = Host.NewGame();

			// The 0.05 and 500 in the settings file come back as 0.1 and 120.
			Assert.Equal(0.1f, CustomWholesaleMod.Settings.minDiscount);
			Assert.Equal(120f, CustomWholesaleMod.Settings.deliveryHours);
			Assert.NotNull(CustomWholesaleJobDefOf.CustomWholesale_OpenWholesaleDialog);
			Assert.Equal(typeof(JobDriver_OpenCustomItemDialog), CustomWholesaleJobDefOf.CustomWholesale_OpenCustomItemDialog.driverClass);
			Assert.Equal(typeof(JobDriver_OpenEmpireGeneDialog), CustomWholesaleJobDefOf.CustomWholesale_OpenEmpireGeneDialog.driverClass);
			var labels = host.console.GetFloatMenuOptions(host.colonist).Select(o => o.Label).ToList();
			Assert.Contains("Place a wholesale order", labels);
			// No error lines may be logged during startup.
			Assert.DoesNotContain(Log.Lines, line => line.StartsWith("Error"));
		}
	}
}
