// Starts the host once for the whole test run, as the game starts once: the mod is loaded with a
// settings file that holds out-of-range values.
using System;
using System.IO;
using CustomWholesaleExample;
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
			Host.LoadMods(Host.FindRoot(), ConfigFolder, new string[0]);
		}
	}

	[CollectionDefinition("Host")]
	public class HostCollection : ICollectionFixture<HostFixture>
	{
	}
}
