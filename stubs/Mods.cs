// A stand-in for the game's Verse library: mod content packs, settings, keyed translations and the
// Scribe that writes and reads plain XML files. Not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using UnityEngine;

namespace Verse
{
	public class ModContentPack
	{
		public string RootDir;
		public string PackageId;
		public string Name;

		public ModContentPack(string rootDir)
		{
			RootDir = rootDir;
			XmlDocument about = new XmlDocument();
			about.Load(Path.Combine(rootDir, "About", "About.xml"));
			PackageId = about.DocumentElement["packageId"]?.InnerText.Trim();
			Name = about.DocumentElement["name"]?.InnerText.Trim() ?? PackageId;
		}
	}

	public abstract class ModSettings : IExposable
	{
		public Mod Mod;

		public virtual void ExposeData()
		{
		}

		public void Write() => LoadedModManager.WriteModSettings(Mod, this);
	}

	public abstract class Mod
	{
		private readonly ModContentPack content;
		private ModSettings settings;

		protected Mod(ModContentPack content)
		{
			this.content = content;
		}

		public ModContentPack Content => content;

		public T GetSettings<T>() where T : ModSettings, new()
		{
			if (settings == null)
			{
				settings = LoadedModManager.ReadModSettings<T>(this);
			}
			return (T)settings;
		}

		public void WriteSettings() => settings?.Write();

		public virtual string SettingsCategory() => "";

		public virtual void DoSettingsWindowContents(Rect inRect)
		{
		}
	}

	public static class LoadedModManager
	{
		/// <summary>Where settings files are kept; the host sets it.</summary>
		public static string ConfigFolder = Path.Combine(Path.GetTempPath(), "GameStandInConfig");

		public static string SettingsFile(Mod mod) => Path.Combine(ConfigFolder, "Mod_" + mod.Content.PackageId + "_" + mod.GetType().Name + ".xml");

		public static T ReadModSettings<T>(Mod mod) where T : ModSettings, new()
		{
			T settings = new T { Mod = mod };
			string file = SettingsFile(mod);
			if (File.Exists(file))
			{
				Scribe.LoadFile(file, settings);
			}
			return settings;
		}

		public static void WriteModSettings(Mod mod, ModSettings settings)
		{
			Directory.CreateDirectory(ConfigFolder);
			Scribe.SaveFile(SettingsFile(mod), "SettingsBlock", settings);
		}
	}

	/// <summary>Keyed strings of Languages/English/Keyed/*.xml of every loaded mod.</summary>
	public static class LanguageDatabase
	{
		public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

		public static void LoadKeyed(ModContentPack mod)
		{
			string folder = Path.Combine(mod.RootDir, "Languages", "English", "Keyed");
			if (!Directory.Exists(folder))
			{
				return;
			}
			foreach (string file in Directory.GetFiles(folder, "*.xml"))
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(file);
				foreach (XmlElement element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
				{
					Keyed[element.Name] = element.InnerText;
				}
			}
		}
	}

	public static class Translator
	{
		public static string Translate(this string key)
		{
			return LanguageDatabase.Keyed.TryGetValue(key, out string text) ? text : key;
		}
	}

	public static class TranslatorFormattedStringExtensions
	{
		public static string Translate(this string key, params object[] args)
		{
			string text = key.Translate();
			for (int i = 0; i < args.Length; i++)
			{
				text = text.Replace("{" + i + "}", Convert.ToString(args[i], CultureInfo.InvariantCulture));
			}
			return text;
		}
	}

	public static class GenText
	{
		public static string CapitalizeFirst(this string text)
		{
			return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
		}

		public static string ToStringMoney(this float value)
		{
			return value.ToString("0.00", CultureInfo.InvariantCulture) + " silver";
		}
	}

	public interface IExposable
	{
		void ExposeData();
	}

	public interface ILoadReferenceable
	{
		string GetUniqueLoadID();
	}

	public enum LoadSaveMode
	{
		Inactive,
		Saving,
		LoadingVars,
		ResolvingCrossRefs,
		PostLoadInit
	}

	public enum LookMode
	{
		Undefined,
		Value,
		Deep,
		Reference
	}

	/// <summary>
	/// Saving writes one XML element per Look; loading walks the same file in three passes
	/// (LoadingVars, ResolvingCrossRefs, PostLoadInit), calling ExposeData in each.
	/// </summary>
	public static class Scribe
	{
		public static LoadSaveMode mode = LoadSaveMode.Inactive;
		internal static XmlDocument doc;
		internal static XmlElement current;
		/// <summary>Objects that a reference may name, by load id; the host fills it before loading.</summary>
		public static Func<string, ILoadReferenceable> ReferenceResolver;

		public static void SaveFile(string file, string rootName, IExposable root)
		{
			doc = new XmlDocument();
			current = doc.CreateElement(rootName);
			doc.AppendChild(current);
			mode = LoadSaveMode.Saving;
			try
			{
				root.ExposeData();
				doc.Save(file);
			}
			finally
			{
				mode = LoadSaveMode.Inactive;
				doc = null;
				current = null;
			}
		}

		public static void LoadFile(string file, IExposable root)
		{
			doc = new XmlDocument();
			doc.Load(file);
			try
			{
				foreach (LoadSaveMode pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
				{
					mode = pass;
					current = doc.DocumentElement;
					root.ExposeData();
				}
			}
			finally
			{
				mode = LoadSaveMode.Inactive;
				doc = null;
				current = null;
			}
		}

		internal static XmlElement Child(string label) => current[label];

		internal static XmlElement Write(string label, string text)
		{
			XmlElement element = doc.CreateElement(label);
			if (text != null)
			{
				element.InnerText = text;
			}
			current.AppendChild(element);
			return element;
		}

		internal static void Enter(XmlElement element, Action action)
		{
			XmlElement parent = current;
			current = element;
			try
			{
				action();
			}
			finally
			{
				current = parent;
			}
		}

		internal static string ToText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

		internal static object FromText(Type type, string text)
		{
			if (type == typeof(string)) return text;
			if (type.IsEnum) return Enum.Parse(type, text);
			return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		}
	}

	public static class Scribe_Values
	{
		/// <summary>
		/// While saving, a value equal to defaultValue is still written here, whereas RimWorld
		/// omits it unless forced.
		/// </summary>
		public static void Look<T>(ref T value, string label, T defaultValue = default)
		{
			if (Scribe.mode == LoadSaveMode.Saving)
			{
				if (value != null)
				{
					Scribe.Write(label, Scribe.ToText(value));
				}
			}
			else if (Scribe.mode == LoadSaveMode.LoadingVars)
			{
				XmlElement element = Scribe.Child(label);
				value = element == null ? defaultValue : (T)Scribe.FromText(typeof(T), element.InnerText);
			}
		}
	}

	public static class Scribe_References
	{
		/// <summary>
		/// Loading resolves the id through the host-set ReferenceResolver, giving null when none is
		/// set. RimWorld instead looks it up among objects registered during loading.
		/// </summary>
		public static void Look<T>(ref T value, string label) where T : class, ILoadReferenceable
		{
			if (Scribe.mode == LoadSaveMode.Saving)
			{
				if (value != null)
				{
					Scribe.Write(label, value.GetUniqueLoadID());
				}
			}
			else if (Scribe.mode == LoadSaveMode.LoadingVars)
			{
				value = null;
			}
			else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
			{
				XmlElement element = Scribe.Child(label);
				value = element == null ? null : Scribe.ReferenceResolver?.Invoke(element.InnerText) as T;
			}
		}
	}

	public static class Scribe_Deep
	{
		public static void Look<T>(ref T value, string label) where T : IExposable, new()
		{
			if (Scribe.mode == LoadSaveMode.Saving)
			{
				T saved = value;
				if (saved != null)
				{
					Scribe.Enter(Scribe.Write(label, null), () => saved.ExposeData());
				}
				return;
			}
			XmlElement element = Scribe.Child(label);
			if (Scribe.mode == LoadSaveMode.LoadingVars)
			{
				value = element == null ? default : new T();
			}
			T loaded = value;
			if (element != null && loaded != null)
			{
				Scribe.Enter(element, () => loaded.ExposeData());
			}
		}
	}

	public static class Scribe_Collections
	{
		/// <summary>
		/// Any lookMode other than Deep writes and reads items as plain text, so LookMode.Reference
		/// items are not resolved as RimWorld would resolve them.
		/// </summary>
		public static void Look<T>(ref List<T> list, string label, LookMode lookMode)
		{
			if (Scribe.mode == LoadSaveMode.Saving)
			{
				if (list == null)
				{
					return;
				}
				List<T> saved = list;
				Scribe.Enter(Scribe.Write(label, null), () =>
				{
					foreach (T item in saved)
					{
						if (lookMode == LookMode.Deep)
						{
							Scribe.Enter(Scribe.Write("li", null), () => ((IExposable)item).ExposeData());
						}
						else
						{
							Scribe.Write("li", Scribe.ToText(item));
						}
					}
				});
				return;
			}
			XmlElement element = Scribe.Child(label);
			if (Scribe.mode == LoadSaveMode.LoadingVars)
			{
				list = element == null ? null : new List<T>();
				if (element == null)
				{
					return;
				}
				foreach (XmlElement li in element.ChildNodes.OfType<XmlElement>())
				{
					list.Add(lookMode == LookMode.Deep ? Activator.CreateInstance<T>() : (T)Scribe.FromText(typeof(T), li.InnerText));
				}
			}
			if (lookMode == LookMode.Deep && element != null && list != null)
			{
				List<XmlElement> items = element.ChildNodes.OfType<XmlElement>().ToList();
				for (int i = 0; i < items.Count && i < list.Count; i++)
				{
					IExposable item = (IExposable)list[i];
					Scribe.Enter(items[i], () => item.ExposeData());
				}
			}
		}

		/// <summary>
		/// Keys and values are always saved and read as text whatever the look modes, with no
		/// cross-reference pass, unlike RimWorld.
		/// </summary>
		public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
		{
			if (Scribe.mode == LoadSaveMode.Saving)
			{
				if (dict == null)
				{
					return;
				}
				Dictionary<K, V> saved = dict;
				Scribe.Enter(Scribe.Write(label, null), () =>
				{
					foreach (KeyValuePair<K, V> pair in saved)
					{
						Scribe.Enter(Scribe.Write("li", null), () =>
						{
							Scribe.Write("key", Scribe.ToText(pair.Key));
							Scribe.Write("value", Scribe.ToText(pair.Value));
						});
					}
				});
			}
			else if (Scribe.mode == LoadSaveMode.LoadingVars)
			{
				XmlElement element = Scribe.Child(label);
				dict = element == null ? null : new Dictionary<K, V>();
				if (element == null)
				{
					return;
				}
				foreach (XmlElement li in element.ChildNodes.OfType<XmlElement>())
				{
					dict[(K)Scribe.FromText(typeof(K), li["key"].InnerText)] = (V)Scribe.FromText(typeof(V), li["value"].InnerText);
				}
			}
		}
	}
}
