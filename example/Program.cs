// The example host: plays the game's part and takes typed commands, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

namespace CustomWholesaleExample
{
	public static class Program
	{
		private const string Help = "Commands: help, settings, menu, show, click N, slide N V, close, tick N, power on|off, silver N, save FILE, load FILE, quit";

		public static int Main(string[] args)
		{
			string root = Host.FindRoot();
			Host.LoadMods(root, Path.Combine(root, "example", "config"), args);
			Console.WriteLine("Loaded mods: " + string.Join(", ", Host.LoadedMods.Select(m => m.Name + " [" + m.PackageId + "]")));
			// Only the log lines written while the mods load are echoed. Lines logged later during
			// play are never printed.
			foreach (string line in Log.Lines)
			{
				Console.WriteLine("log: " + line);
			}
			Host host = Host.NewGame();
			Console.WriteLine("A colonist stands 6 cells from a powered comms console; the map holds " + host.Silver + " silver.");
			Console.WriteLine(Help);
			string input;
			// Reads until standard input ends, when ReadLine gives null, or until quit makes Run
			// return false.
			while ((input = Console.ReadLine()) != null)
			{
				// Runs of spaces collapse and outer spaces go, so "click   3 " gives [click, 3]. A
				// blank line gives no words and is skipped.
				string[] words = input.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0) continue;
				// A missing argument surfaces as IndexOutOfRangeException from words[1], and an
				// unreadable number as FormatException. Both print the help and the loop goes on,
				// while any other exception leaves Main.
				try
				{
					if (!Run(host, words)) break;
				}
				catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
				{
					Console.WriteLine("Could not read that command. " + Help);
				}
			}
			return 0;
		}

		private static bool Run(Host host, string[] words)
		{
			// Commands that break redraw the current window and print new messages through Print.
			// Quit, help, power, save and unknown words return early without drawing.
			switch (words[0])
			{
				case "quit":
					return false;
				case "help":
					Console.WriteLine(Help);
					return true;
				case "settings":
					host.OpenSettings();
					break;
				case "menu":
					host.OpenMenu();
					break;
				case "show":
					break;
				case "click":
					// N is the number shown beside a control in the last printed frame.
					host.Click(int.Parse(words[1]));
					break;
				case "slide":
					// The value is parsed with the invariant culture, so "slide 2 0.5" means one
					// half on any system locale.
					host.Slide(int.Parse(words[1]), float.Parse(words[2], CultureInfo.InvariantCulture));
					break;
				case "close":
					host.Close();
					break;
				case "tick":
					host.Tick(int.Parse(words[1]));
					Console.WriteLine("Tick " + Find.TickManager.TicksGame + "; colonist at " + host.colonist.Position + (host.colonist.jobs.curJob != null ? ", doing " + host.colonist.jobs.curJob.def.label : ""));
					break;
				case "power":
					// Any word other than "on" turns the power off, so "power yes" also switches
					// it off.
					host.SetPower(words[1] == "on");
					Console.WriteLine("Console power " + (words[1] == "on" ? "on" : "off"));
					return true;
				case "silver":
					// The map's silver is replaced, not added to: "silver 1200" leaves stacks of
					// 500, 500 and 200.
					host.SetSilver(int.Parse(words[1]));
					Console.WriteLine("The map holds " + host.Silver + " silver.");
					break;
				case "save":
					host.Save(words[1]);
					Console.WriteLine("Saved to " + words[1]);
					return true;
				case "load":
					host.Load(words[1]);
					Console.WriteLine("Loaded " + words[1] + " at tick " + Find.TickManager.TicksGame);
					break;
				default:
					Console.WriteLine("Unknown command. " + Help);
					return true;
			}
			Print(host);
			return true;
		}

		/// <summary>
		/// These count the messages, letters and drop-pod batches already printed. Print skips that
		/// many, so each entry shows once.
		/// </summary>
		private static int shownMessages;
		private static int shownLetters;
		private static int shownPods;

		/// <summary>The top window's numbered controls, then the messages, letters and drop pods since the last print.</summary>
		private static void Print(Host host)
		{
			List<DrawnControl> controls = host.Draw();
			// The settings page wins over the window stack because Draw renders it in place of the
			// top window.
			string title = host.settingsPage != null ? "Settings: " + host.settingsPage.SettingsCategory() : Find.WindowStack.Top?.GetType().Name;
			Console.WriteLine(title == null ? "(no window open)" : "== " + title + " ==");
			foreach (DrawnControl c in controls)
			{
				string state = c.enabled ? "" : " (disabled)";
				// The number is right-aligned in three columns, so control 4 prints as "  4.".
				// Line breaks in a label print as " / ".
				Console.WriteLine(string.Format("{0,3}. {1}: {2}{3}{4}", c.number, c.kind, c.label?.Replace("\n", " / "), c.value != null ? " = " + c.value : "", state));
			}
			foreach (Message message in Messages.Shown.Skip(shownMessages))
			{
				Console.WriteLine("message: " + message.text);
			}
			shownMessages = Messages.Shown.Count;
			foreach (Letter letter in Find.LetterStack.letters.Skip(shownLetters))
			{
				Console.WriteLine("letter: " + letter.label + ": " + letter.text);
			}
			shownLetters = Find.LetterStack.letters.Count;
			foreach (List<Thing> pod in DropPodUtility.Dropped.Skip(shownPods))
			{
				Console.WriteLine("drop pods: " + string.Join(", ", pod.Select(Describe)));
			}
			shownPods = DropPodUtility.Dropped.Count;
		}

		/// <summary>A dropped thing with its count, quality, weapon traits and genes.</summary>
		private static string Describe(Thing thing)
		{
			List<string> parts = new List<string>();
			// Parts follow in a fixed order: quality, then unique weapon trait labels, then gene
			// labels. With none, only "count x label" remains.
			if (thing.TryGetComp<CompQuality>() is CompQuality quality) parts.Add(quality.Quality.ToString());
			if (thing.TryGetComp<CompUniqueWeapon>() is CompUniqueWeapon unique) parts.AddRange(unique.TraitsListForReading.Select(t => t.label));
			if (thing is Genepack genepack) parts.AddRange(genepack.GeneSet.GenesListForReading.Select(g => g.label));
			return thing.stackCount + " x " + thing.LabelCap + (parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "");
		}
	}
}
