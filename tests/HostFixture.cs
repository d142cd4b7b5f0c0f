// Starts the host once for the whole test run, as the game starts once: the mod and the example's
// other mod are loaded with a settings file that holds out-of-range values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CustomWholesaleExample;
using HarmonyLib;
using Xunit;

namespace CustomWholesale.Tests
{
	public class HostFixture
	{
		public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "CustomWholesaleTests_" + Guid.NewGuid().ToString("N"));

		public HostFixture()
		{
			Directory.CreateDirectory(ConfigFolder);
			File.WriteAllText(Path.Combine(ConfigFolder, "Mod_codex.customwholesale_CustomWholesaleMod.xml"),
				"<SettingsBlock><minDiscount>0.05</minDiscount><deliveryHours>500</deliveryHours></SettingsBlock>");
			Host.LoadMods(Host.FindRoot(), ConfigFolder, new[] { Path.Combine(Host.FindRoot(), "example", "OtherMod") });
		}
	}

	[CollectionDefinition("Host")]
	public class HostCollection : ICollectionFixture<HostFixture>
	{
	}

	// Works the top window as a player does: finds a control by its kind and the start of its label.
	public static class HostControls
	{
		public static int Control(this Host host, string kind, string label) => host.Draw().First(c => c.kind == kind && c.label.StartsWith(label)).number;

		public static void Press(this Host host, string kind, string label) => host.Click(host.Control(kind, label));

		public static bool Shows(this Host host, string label) => host.Draw().Any(c => c.label.StartsWith(label));

		/// <summary>Chooses the console's menu option and walks the colonist there; returns the dialog that opens.</summary>
		public static Verse.Window OpenDialog(this Host host, int option)
		{
			host.OpenMenu();
			host.Click(option);
			host.Tick(6);
			return Verse.Find.WindowStack.Top;
		}

		public static RimWorld.Faction FactionOf(string defName) => Verse.Find.FactionManager.AllFactionsListForReading.First(f => f.def.defName == defName);

		public static List<WholesaleOrder> PendingOrders() => Traverse.Create(GameComponent_CustomWholesale.Get()).Field<List<WholesaleOrder>>("pendingOrders").Value;
	}
}
