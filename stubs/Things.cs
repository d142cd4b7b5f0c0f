// A stand-in for the game's Verse and RimWorld libraries: thing defs, things, comps, stats, genes
// and weapon traits, with only the members that the mod calls. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
	public enum ThingCategory { None, Item, Building, Pawn }
	public enum Tradeability { None, Sellable, Buyable, All }
	public enum DestroyMode { Vanish, KillFinalize, Deconstruct }

	public class ThingCategoryDef : Def { }
	public class IngestibleProperties { public float nutrition; }
	public class RecipeMakerProperties { public int workAmount; }
	public class StuffCategoryDef : Def { }

	public class StuffProperties
	{
		public List<StuffCategoryDef> categories = new List<StuffCategoryDef>();
		public List<StatModifier> statFactors = new List<StatModifier>();
	}

	public class CompProperties
	{
		public Type compClass = typeof(ThingComp);
	}

	public class ThingDef : Def
	{
		public Type thingClass = typeof(ThingWithComps);
		public ThingCategory category = ThingCategory.Item;
		public int stackLimit = 1;
		public List<StatModifier> statBases = new List<StatModifier>();
		public List<ThingCategoryDef> thingCategories;
		public List<StuffCategoryDef> stuffCategories;
		public int costStuffCount;
		public StuffProperties stuffProps;
		public IngestibleProperties ingestible;
		public List<CompProperties> comps = new List<CompProperties>();
		public TechLevel techLevel;
		public List<string> weaponTags;
		public List<string> tradeTags;
		public Tradeability tradeability = Tradeability.All;
		public bool destroyOnDrop;
		public RecipeMakerProperties recipeMaker;
		public bool useHitPoints = true;
		public bool minifiable;
		public bool isMedicine;
		public bool isCorpse;
		/// <summary>"Ranged", "Melee" or "Apparel" in the core stand-in's defs.</summary>
		public string equipmentType;

		public float BaseMarketValue => this.GetStatValueAbstract(StatDefOf.MarketValue);
		public bool IsWeapon => equipmentType == "Ranged" || equipmentType == "Melee";
		public bool IsRangedWeapon => equipmentType == "Ranged";
		public bool IsApparel => equipmentType == "Apparel";
		public bool IsCorpse => isCorpse;
		public bool IsMedicine => isMedicine;
		public bool IsStuff => stuffProps != null;
		public bool MadeFromStuff => stuffCategories != null && stuffCategories.Count > 0;
		public bool Minifiable => minifiable;

		public T GetCompProperties<T>() where T : CompProperties
		{
			return comps.OfType<T>().FirstOrDefault();
		}

		/// <summary>
		/// Does nothing here; the game resolves a def's cross-references in this step.
		/// </summary>
		internal void ResolveReferences()
		{
		}
	}

	public class Thing : ILoadReferenceable
	{
		private static int nextId;
		public ThingDef def;
		public ThingDef Stuff;
		public int stackCount = 1;
		public int thingIDNumber = nextId++;
		public IntVec3 Position;
		public int HitPoints;
		private Map map;
		private bool destroyed;

		public Map Map => map;
		public Map MapHeld => map;
		public bool Spawned => map != null;
		public bool Destroyed => destroyed;
		/// <summary>
		/// Always 100 here, unlike the game, where it is the MaxHitPoints stat of the def and its
		/// stuff.
		/// </summary>
		public int MaxHitPoints => 100;
		public string LabelCap => (Stuff != null ? Stuff.LabelCap + " " : "") + def.LabelCap;

		public virtual void PostMake()
		{
		}

		public virtual void SpawnSetup(Map map, IntVec3 cell)
		{
			this.map = map;
			Position = cell;
			map.listerThings.Add(this);
		}

		public void DeSpawn()
		{
			map?.listerThings.Remove(this);
			map = null;
		}

		/// <summary>
		/// With count at or above stackCount, this returns the same thing, still spawned; the game
		/// despawns it before returning it.
		/// </summary>
		public Thing SplitOff(int count)
		{
			if (count >= stackCount)
			{
				return this;
			}
			stackCount -= count;
			Thing piece = ThingMaker.MakeThing(def, Stuff);
			piece.stackCount = count;
			return piece;
		}

		/// <summary>
		/// The mode is ignored here: the thing only leaves the map and is marked destroyed, with
		/// none of the game's mode-dependent leavings.
		/// </summary>
		public void Destroy(DestroyMode mode = DestroyMode.Vanish)
		{
			DeSpawn();
			destroyed = true;
		}

		public virtual T TryGetComp<T>() where T : ThingComp => null;

		public string GetUniqueLoadID() => "Thing_" + thingIDNumber;
	}

	public class ThingWithComps : Thing
	{
		public List<ThingComp> AllComps = new List<ThingComp>();

		public override void PostMake()
		{
			foreach (CompProperties props in def.comps)
			{
				ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
				comp.parent = this;
				comp.props = props;
				AllComps.Add(comp);
			}
		}

		public T GetComp<T>() where T : ThingComp => AllComps.OfType<T>().FirstOrDefault();

		public override T TryGetComp<T>() => GetComp<T>();
	}

	public class ThingComp
	{
		public ThingWithComps parent;
		public CompProperties props;
	}

	public static class ThingMaker
	{
		public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
		{
			Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
			thing.def = def;
			thing.Stuff = stuff;
			thing.HitPoints = thing.MaxHitPoints;
			thing.PostMake();
			return thing;
		}
	}

	public static class GenCollection
	{
		public static void SortBy<T, K>(this List<T> list, Func<T, K> key) where K : IComparable
		{
			List<T> sorted = list.OrderBy(key).ToList();
			list.Clear();
			list.AddRange(sorted);
		}

		public static void SortBy<T, K, K2>(this List<T> list, Func<T, K> key, Func<T, K2> key2) where K : IComparable where K2 : IComparable
		{
			List<T> sorted = list.OrderBy(key).ThenBy(key2).ToList();
			list.Clear();
			list.AddRange(sorted);
		}

		public static T RandomElement<T>(this IList<T> list) => list[Rand.Range(0, list.Count)];
	}

	public static class Rand
	{
		public static Random Random = new Random();
		/// <summary>
		/// An unseeded System.Random, unlike the game's Rand, which draws from a seeded generator.
		/// </summary>
		public static int Range(int min, int maxExclusive) => Random.Next(min, maxExclusive);
	}
}

namespace RimWorld
{
	using Verse;

	public enum TechLevel { Undefined, Animal, Neolithic, Medieval, Industrial, Spacer, Ultra, Archotech }
	public enum QualityCategory { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }
	public enum ArtGenerationContext { Outsider, Colony }

	public class StatDef : Def
	{
		public float defaultBaseValue;
	}

	public class StatModifier
	{
		public StatDef stat;
		public float value;
	}

	[DefOf]
	public static class StatDefOf
	{
		public static StatDef MarketValue;
		public static StatDef ArmorRating_Sharp;
	}

	[DefOf]
	public static class ThingDefOf
	{
		public static ThingDef Silver;
	}

	public static class StatExtension
	{
		/// <summary>
		/// The def's own statBases value (or the stat's default); with a stuff, the market value
		/// adds costStuffCount times the stuff's value and other stats take the stuff's factor.
		/// </summary>
		public static float GetStatValueAbstract(this ThingDef def, StatDef stat, ThingDef stuff = null)
		{
			StatModifier own = def.statBases?.FirstOrDefault(s => s.stat == stat);
			float value = own != null ? own.value : stat.defaultBaseValue;
			if (stuff != null && stuff.stuffProps != null)
			{
				if (stat == StatDefOf.MarketValue)
				{
					value += def.costStuffCount * stuff.BaseMarketValue;
				}
				else
				{
					StatModifier factor = stuff.stuffProps.statFactors.FirstOrDefault(s => s.stat == stat);
					if (factor != null) value *= factor.value;
				}
			}
			return value;
		}
	}

	public static class GenStuff
	{
		/// <summary>
		/// maxTech and the flag are ignored here, so every stuff that shares a category is
		/// returned; the game filters by tech level when one is given.
		/// </summary>
		public static IEnumerable<ThingDef> AllowedStuffsFor(ThingDef def, TechLevel maxTech = TechLevel.Undefined, bool allowAnyMediocre = false)
		{
			if (!def.MadeFromStuff) return Enumerable.Empty<ThingDef>();
			return DefDatabase<ThingDef>.AllDefsListForReading.Where(stuff => stuff.IsStuff && stuff.stuffProps.categories.Any(c => def.stuffCategories.Contains(c)));
		}

		public static ThingDef DefaultStuffFor(ThingDef def) => AllowedStuffsFor(def).FirstOrDefault();
	}

	public class CompQuality : ThingComp
	{
		public QualityCategory Quality = QualityCategory.Normal;

		/// <summary>
		/// The context is ignored here; in the game it decides what art is generated for things
		/// that carry art.
		/// </summary>
		public void SetQuality(QualityCategory quality, ArtGenerationContext context)
		{
			Quality = quality;
		}
	}

	public static class QualityUtility
	{
		public static string GetLabel(this QualityCategory quality) => quality.ToString().ToLowerInvariant();
	}

	public class WeaponCategoryDef : Def { }

	public class WeaponTraitDef : Def
	{
		public float commonality = 1f;
		public bool canGenerateAlone = true;
		public List<StatModifier> statOffsets;
		public float marketValueOffset;
		public WeaponCategoryDef weaponCategory;
		public List<string> exclusionTags;
	}

	public class CompProperties_UniqueWeapon : CompProperties
	{
		public List<WeaponCategoryDef> weaponCategories = new List<WeaponCategoryDef>();
		public CompProperties_UniqueWeapon() { compClass = typeof(CompUniqueWeapon); }
	}

	public class CompProperties_BladelinkWeapon : CompProperties
	{
		public CompProperties_BladelinkWeapon() { compClass = typeof(CompBladelinkWeapon); }
	}

	public class CompUniqueWeapon : ThingComp
	{
		private List<WeaponTraitDef> traits = new List<WeaponTraitDef>();

		public List<WeaponTraitDef> TraitsListForReading => traits;

		/// <summary>A trait fits when the weapon's categories hold it and no chosen trait excludes it.</summary>
		public bool CanAddTrait(WeaponTraitDef trait)
		{
			CompProperties_UniqueWeapon uniqueProps = (CompProperties_UniqueWeapon)props;
			if (trait == null || traits.Contains(trait) || !uniqueProps.weaponCategories.Contains(trait.weaponCategory)) return false;
			return !traits.Any(t => t.exclusionTags != null && trait.exclusionTags != null && t.exclusionTags.Intersect(trait.exclusionTags).Any());
		}

		public void AddTrait(WeaponTraitDef trait) => traits.Add(trait);
	}

	public class CompBladelinkWeapon : ThingComp
	{
		private List<WeaponTraitDef> traits = new List<WeaponTraitDef>();

		public List<WeaponTraitDef> TraitsListForReading => traits;
	}

	public class GeneCategoryDef : Def { }

	public class GeneDef : Def
	{
		public GeneCategoryDef displayCategory;
	}

	public class GeneSet
	{
		private readonly List<GeneDef> genes = new List<GeneDef>();
		public List<GeneDef> GenesListForReading => genes;
		public void AddGene(GeneDef gene) => genes.Add(gene);
	}

	public class Genepack : ThingWithComps
	{
		private GeneSet geneSet;

		public GeneSet GeneSet => geneSet;

		public void Initialize(List<GeneDef> genes)
		{
			geneSet = new GeneSet();
			foreach (GeneDef gene in genes)
			{
				geneSet.AddGene(gene);
			}
		}
	}

	public class Xenogerm : ThingWithComps { }
}
