// A stand-in for the game's Verse library: defs, the def database, the generic XML def loader and
// [DefOf] binding. Not the game: plain code written from what the mod calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Verse
{
	public class Def
	{
		public string defName;
		public string label;
		public string description;
		public ModContentPack modContentPack;

		public string LabelCap => string.IsNullOrEmpty(label) ? defName : label.CapitalizeFirst();

		public override string ToString() => defName;
	}

	public static class DefDatabase<T> where T : Def
	{
		private static readonly List<T> defs = new List<T>();
		private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();

		public static List<T> AllDefsListForReading => defs;

		public static void Add(T def)
		{
			if (byName.TryGetValue(def.defName, out T old))
			{
				defs.Remove(old);
			}
			defs.Add(def);
			byName[def.defName] = def;
		}

		public static T GetNamedSilentFail(string defName)
		{
			return defName != null && byName.TryGetValue(defName, out T def) ? def : null;
		}

		public static T GetNamed(string defName)
		{
			T def = GetNamedSilentFail(defName);
			if (def == null)
			{
				Log.Error("Could not find " + typeof(T).Name + " named " + defName);
			}
			return def;
		}

		public static void Clear()
		{
			defs.Clear();
			byName.Clear();
		}
	}

	/// <summary>
	/// Reads Defs/**/*.xml of a mod folder: each element under &lt;Defs&gt; names a Def type, its child
	/// elements name fields; lists are &lt;li&gt; items; a field of a Def type holds a defName and is
	/// resolved once every mod is loaded.
	/// </summary>
	public static class DefLoader
	{
		private static readonly List<Action> crossRefs = new List<Action>();
		private static readonly List<Type> loadedDefTypes = new List<Type>();

		public static void LoadDefs(ModContentPack mod)
		{
			string folder = Path.Combine(mod.RootDir, "Defs");
			if (!Directory.Exists(folder))
			{
				return;
			}
			foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(file);
				foreach (XmlElement element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
				{
					Type type = GenTypes.GetTypeInAnyAssembly(element.Name);
					if (type == null || !typeof(Def).IsAssignableFrom(type))
					{
						Log.Error("Unknown def type " + element.Name + " in " + file);
						continue;
					}
					Def def = (Def)Fill(Activator.CreateInstance(type), element);
					def.modContentPack = mod;
					typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
					if (!loadedDefTypes.Contains(type))
					{
						loadedDefTypes.Add(type);
					}
				}
			}
		}

		/// <summary>Resolves every def reference read so far, then binds the [DefOf] classes.</summary>
		public static void ResolveAll()
		{
			foreach (Action action in crossRefs)
			{
				action();
			}
			crossRefs.Clear();
			foreach (Type defType in loadedDefTypes)
			{
				foreach (Def def in (IEnumerable)typeof(DefDatabase<>).MakeGenericType(defType).GetProperty("AllDefsListForReading").GetValue(null))
				{
					// Only ThingDefs get ResolveReferences called in this stub, while RimWorld
					// calls it on every loaded def.
					if (def is ThingDef thingDef)
					{
						thingDef.ResolveReferences();
					}
				}
			}
			RimWorld.DefOfHelper.RebindAllDefOfs();
		}

		public static Def FindDef(Type type, string defName)
		{
			return (Def)typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName });
		}

		/// <summary>
		/// Only child elements are read, and attributes such as Name, ParentName and Abstract are
		/// ignored. So XML def inheritance never happens in this stub, unlike RimWorld, and no XML
		/// patches are applied.
		/// </summary>
		private static object Fill(object obj, XmlElement element)
		{
			foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
			{
				FieldInfo field = obj.GetType().GetField(child.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
				if (field == null)
				{
					Log.Warning("No field " + child.Name + " in " + obj.GetType().Name);
					continue;
				}
				object target = obj;
				if (typeof(Def).IsAssignableFrom(field.FieldType))
				{
					string name = child.InnerText.Trim();
					Type refType = field.FieldType;
					crossRefs.Add(() => field.SetValue(target, FindDef(refType, name)));
				}
				else
				{
					field.SetValue(obj, Read(field.FieldType, child));
				}
			}
			return obj;
		}

		private static object Read(Type type, XmlElement element)
		{
			string text = element.InnerText.Trim();
			if (type == typeof(string)) return text;
			if (type == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(text);
			if (type.IsEnum) return Enum.Parse(type, text);
			if (type.IsPrimitive) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				Type itemType = type.GetGenericArguments()[0];
				IList list = (IList)Activator.CreateInstance(type);
				if (itemType == typeof(RimWorld.StatModifier))
				{
					// A stat list is written as <StatDefName>value</StatDefName>.
					foreach (XmlElement statElement in element.ChildNodes.OfType<XmlElement>())
					{
						RimWorld.StatModifier modifier = new RimWorld.StatModifier { value = float.Parse(statElement.InnerText, CultureInfo.InvariantCulture) };
						string statName = statElement.Name;
						crossRefs.Add(() => modifier.stat = DefDatabase<RimWorld.StatDef>.GetNamed(statName));
						list.Add(modifier);
					}
					return list;
				}
				foreach (XmlElement li in element.ChildNodes.OfType<XmlElement>())
				{
					if (typeof(Def).IsAssignableFrom(itemType))
					{
						string name = li.InnerText.Trim();
						int index = list.Add(null);
						crossRefs.Add(() => list[index] = FindDef(itemType, name));
					}
					else
					{
						Type liType = li.HasAttribute("Class") ? GenTypes.GetTypeInAnyAssembly(li.GetAttribute("Class")) : itemType;
						list.Add(Read(liType, li));
					}
				}
				return list;
			}
			return Fill(Activator.CreateInstance(type), element);
		}
	}

	public static class GenTypes
	{
		private static readonly string[] namespaces = { "", "Verse.", "Verse.AI.", "RimWorld.", "RimWorld.Planet.", "CustomWholesale." };

		public static IEnumerable<Assembly> AllAssemblies => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic);

		public static Type GetTypeInAnyAssembly(string name)
		{
			foreach (Assembly assembly in AllAssemblies)
			{
				foreach (string ns in namespaces)
				{
					Type type = assembly.GetType(ns + name, false);
					if (type != null) return type;
				}
			}
			return null;
		}

		public static IEnumerable<Type> AllTypes => AllAssemblies.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } });
	}

	public static class Log
	{
		public static readonly List<string> Lines = new List<string>();
		public static void Message(string text) => Lines.Add(text);
		public static void Warning(string text) => Lines.Add("Warning: " + text);
		/// <summary>
		/// Entries are only kept in Lines in this stub, unlike RimWorld's Log, which also writes
		/// them to its log output.
		/// </summary>
		public static void Error(string text) => Lines.Add("Error: " + text);
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class StaticConstructorOnStartup : Attribute
	{
	}
}

namespace RimWorld
{
	using Verse;

	[AttributeUsage(AttributeTargets.Class)]
	public class DefOf : Attribute
	{
	}

	public static class DefOfHelper
	{
		private static bool bindingNow;
		private static bool earlyTryMode = true;

		/// <summary>Binds each static field of every [DefOf] class to the def of the field's name.</summary>
		public static void RebindAllDefOfs()
		{
			bindingNow = true;
			earlyTryMode = false;
			foreach (Type type in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(DefOf), false)))
			{
				foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
				{
					if (typeof(Def).IsAssignableFrom(field.FieldType))
					{
						field.SetValue(null, DefLoader.FindDef(field.FieldType, field.Name));
					}
				}
			}
			bindingNow = false;
		}

		public static void EnsureInitializedInCtor(Type defOf)
		{
			if (!bindingNow && earlyTryMode)
			{
				Log.Warning("Tried to use an uninitialized DefOf of type " + defOf.Name + ". Its fields are not bound yet.");
			}
		}
	}
}
