// The host's part: loads the core stand-in, the mod and extra mod folders the way the game loads its
// mod list, starts a game with one home map, and draws the top window. Shared with the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;

namespace CustomWholesaleExample
{
	public class Host
	{
		public static readonly List<ModContentPack> LoadedMods = new List<ModContentPack>();
		public static readonly List<Mod> ModInstances = new List<Mod>();

		public Map map;
		public Building_CommsConsole console;
		public Pawn colonist;
		/// <summary>A settings page opened with the settings command; drawn instead of the top window.</summary>
		public Mod settingsPage;

		/// <summary>The project root: the folder that holds stubs/Core and About/.</summary>
		public static string FindRoot()
		{
			DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
			while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "Core")))
			{
				dir = dir.Parent;
			}
			return dir?.FullName ?? Directory.GetCurrentDirectory();
		}

		/// <summary>
		/// Loads the core stand-in, the mod, then each extra folder: defs, keyed strings, assemblies;
		/// resolves the defs, makes each Mod subclass with its content pack and runs the
		/// [StaticConstructorOnStartup] classes. Runs once a process, as the game's start does.
		/// </summary>
		public static void LoadMods(string root, string configFolder, IEnumerable<string> extraMods)
		{
			if (LoadedMods.Count > 0)
			{
				return;
			}
			LoadedModManager.ConfigFolder = configFolder;
			List<string> folders = new List<string> { Path.Combine(root, "stubs", "Core"), root };
			folders.AddRange(extraMods.Select(Path.GetFullPath));
			List<Assembly> assemblies = new List<Assembly>();
			foreach (string folder in folders)
			{
				ModContentPack pack = new ModContentPack(folder);
				LoadedMods.Add(pack);
				string assemblyFolder = Path.Combine(folder, "Assemblies");
				if (Directory.Exists(assemblyFolder))
				{
					foreach (string file in Directory.GetFiles(assemblyFolder, "*.dll"))
					{
						assemblies.Add(LoadAssembly(file));
					}
				}
				DefLoader.LoadDefs(pack);
				LanguageDatabase.LoadKeyed(pack);
			}
			DefLoader.ResolveAll();
			foreach (Assembly assembly in assemblies)
			{
				foreach (Type type in assembly.GetTypes().Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
				{
					ModContentPack pack = LoadedMods.First(m => Directory.Exists(Path.Combine(m.RootDir, "Assemblies")) && File.Exists(Path.Combine(m.RootDir, "Assemblies", assembly.GetName().Name + ".dll")));
					ModInstances.Add((Mod)Activator.CreateInstance(type, pack));
				}
			}
			foreach (Assembly assembly in assemblies)
			{
				foreach (Type type in assembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
				{
					RuntimeHelpers.RunClassConstructor(type.TypeHandle);
				}
			}
		}

		/// <summary>An assembly already in the process (built beside the host) is used as it is.</summary>
		private static Assembly LoadAssembly(string file)
		{
			string name = Path.GetFileNameWithoutExtension(file);
			return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
				?? (File.Exists(Path.Combine(AppContext.BaseDirectory, name + ".dll")) ? Assembly.Load(name) : Assembly.LoadFrom(file));
		}

		/// <summary>
		/// A new game: the factions, one home map with a powered comms console, a colonist six cells
		/// from its interaction cell, and 800 silver in two stacks.
		/// </summary>
		public static Host NewGame()
		{
			Host host = new Host();
			Find.WindowStack.Windows.Clear();
			Find.LetterStack.letters.Clear();
			Messages.Shown.Clear();
			DropPodUtility.Dropped.Clear();
			Game game = new Game();
			Current.Game = game;
			AddFaction("PlayerColony", "Colony", 0, false);
			AddFaction("Empire", "Sun Empire", 40, false);
			AddFaction("OutlanderCivil", "Free Outlanders", 20, false);
			AddFaction("TribeCivil", "Green Tribe", 0, false);
			AddFaction("OutlanderCivil", "Grey Union", -10, false);
			AddFaction("Pirate", "Red Raiders", -80, true);
			host.map = new Map { Tile = 0 };
			game.Maps.Add(host.map);
			host.console = (Building_CommsConsole)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("CommsConsole"));
			host.console.SpawnSetup(host.map, new IntVec3(10, 0, 10));
			host.colonist = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Human"));
			host.colonist.SpawnSetup(host.map, new IntVec3(16, 0, 9));
			host.SetSilver(800);
			return host;
		}

		private static void AddFaction(string defName, string name, int goodwill, bool hostile)
		{
			FactionManager manager = Find.FactionManager;
			manager.Add(new Faction { def = DefDatabase<FactionDef>.GetNamed(defName), name = name, goodwill = goodwill, hostile = hostile, loadID = manager.AllFactionsListForReading.Count });
		}

		/// <summary>Replaces the map's silver with stacks of at most 500.</summary>
		public void SetSilver(int amount)
		{
			foreach (Thing thing in map.listerThings.ThingsOfDef(ThingDefOf.Silver))
			{
				thing.Destroy();
			}
			for (int x = 0; amount > 0; x++)
			{
				Thing silver = ThingMaker.MakeThing(ThingDefOf.Silver);
				silver.stackCount = Math.Min(500, amount);
				amount -= silver.stackCount;
				silver.SpawnSetup(map, new IntVec3(20 + x, 0, 20));
			}
		}

		/// <summary>The console's float menu for the colonist, as the game opens it.</summary>
		public FloatMenu OpenMenu()
		{
			FloatMenu menu = new FloatMenu(console.GetFloatMenuOptions(colonist).ToList());
			Find.WindowStack.Windows.RemoveAll(w => w is FloatMenu);
			Find.WindowStack.Add(menu);
			return menu;
		}

		public void OpenSettings() => settingsPage = ModInstances.First(m => m.GetType().Name == "CustomWholesaleMod");

		/// <summary>Closes the top window; closing the settings page writes its settings, as the game does.</summary>
		public void Close()
		{
			if (settingsPage != null)
			{
				settingsPage.WriteSettings();
				settingsPage = null;
			}
			else if (Find.WindowStack.Top != null)
			{
				Find.WindowStack.Top.Close();
			}
		}

		/// <summary>Draws one frame of the settings page or the top window and returns its controls.</summary>
		public List<DrawnControl> Draw()
		{
			UIRecorder.BeginFrame();
			if (settingsPage != null)
			{
				settingsPage.DoSettingsWindowContents(new Rect(0f, 0f, 860f, 600f));
			}
			else if (Find.WindowStack.Top is Window window)
			{
				Vector2 size = window.InitialSize;
				window.DoWindowContents(new Rect(0f, 0f, size.x - 36f, size.y - 36f));
			}
			return new List<DrawnControl>(UIRecorder.Controls);
		}

		/// <summary>Clicks control N: the next frame returns true for it; then a frame is drawn to show the result.</summary>
		public void Click(int number)
		{
			UIRecorder.PendingClick = number;
			Draw();
			UIRecorder.PendingClick = -1;
		}

		public void Slide(int number, float value)
		{
			UIRecorder.PendingSlide = number;
			UIRecorder.PendingSlideValue = value;
			Draw();
			UIRecorder.PendingSlide = -1;
		}

		public void Tick(int count)
		{
			for (int i = 0; i < count; i++)
			{
				Current.Game.Tick();
			}
		}

		public void SetPower(bool on) => console.GetComp<CompPowerTrader>().PowerOn = on;

		public void Save(string file)
		{
			Scribe.SaveFile(file, "savegame", Current.Game);
		}

		public void Load(string file)
		{
			Scribe.ReferenceResolver = id => Find.FactionManager.AllFactionsListForReading.FirstOrDefault(f => f.GetUniqueLoadID() == id);
			Scribe.LoadFile(file, Current.Game);
		}

		public int Silver => map.listerThings.ThingsOfDef(ThingDefOf.Silver).Sum(t => t.stackCount);
	}
}
