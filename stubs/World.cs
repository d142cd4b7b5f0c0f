// A stand-in for the game's Verse and RimWorld libraries: the game, its ticks, maps, factions,
// letters, messages and drop pods, with only the members that the mod calls. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
	public struct IntVec3
	{
		public int x, y, z;
		public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
		/// <summary>
		/// The larger of the x and z differences, ignoring y. For (0,0,0) to (8,0,3) that gives 8,
		/// unlike the game's DistanceTo, which is the straight-line distance, about 8.54.
		/// </summary>
		public int DistanceTo(IntVec3 other) => Math.Max(Math.Abs(x - other.x), Math.Abs(z - other.z));
		public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
	}

	public struct TargetInfo
	{
		public IntVec3 Cell;
		public Map Map;
		public TargetInfo(IntVec3 cell, Map map) { Cell = cell; Map = map; }
	}

	public class ListerThings
	{
		public readonly List<Thing> AllThings = new List<Thing>();
		public void Add(Thing thing) => AllThings.Add(thing);
		public void Remove(Thing thing) => AllThings.Remove(thing);
		public List<Thing> ThingsOfDef(ThingDef def) => AllThings.Where(t => t.def == def).ToList();
	}

	public class Map
	{
		public readonly ListerThings listerThings = new ListerThings();
		public PlanetTile Tile;
		public bool IsPlayerHome = true;
		public IntVec3 Center = new IntVec3(50, 0, 50);
	}

	public abstract class GameComponent : IExposable
	{
		public virtual void GameComponentTick() { }
		public virtual void ExposeData() { }
	}

	public class TickManager
	{
		public int TicksGame;
	}

	/// <summary>The running game: its components are every GameComponent subclass, made through (Game).</summary>
	public class Game : IExposable
	{
		public readonly List<GameComponent> components = new List<GameComponent>();
		public readonly TickManager tickManager = new TickManager();
		public readonly List<Map> Maps = new List<Map>();
		public readonly FactionManager World = new FactionManager();

		public Game()
		{
			foreach (Type type in GenTypes.AllTypes.Where(t => typeof(GameComponent).IsAssignableFrom(t) && !t.IsAbstract))
			{
				components.Add((GameComponent)Activator.CreateInstance(type, this));
			}
		}

		public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

		/// <summary>One tick: the tick count advances, then each component and each pawn's job ticks.</summary>
		public void Tick()
		{
			tickManager.TicksGame++;
			foreach (GameComponent component in components)
			{
				component.GameComponentTick();
			}
			foreach (Map map in Maps)
			{
				foreach (Pawn pawn in map.listerThings.AllThings.OfType<Pawn>().ToList())
				{
					pawn.jobs.JobTrackerTick();
				}
			}
		}

		public void ExposeData()
		{
			Scribe_Values.Look(ref tickManager.TicksGame, "ticksGame");
			foreach (GameComponent component in components)
			{
				GameComponent saved = component;
				if (Scribe.mode == LoadSaveMode.Saving)
				{
					Scribe.Enter(Scribe.Write(component.GetType().Name, null), () => saved.ExposeData());
				}
				else
				{
					System.Xml.XmlElement element = Scribe.Child(component.GetType().Name);
					Scribe.Enter(element ?? Scribe.current.OwnerDocument.CreateElement("empty"), () => saved.ExposeData());
				}
			}
		}
	}

	public static class Current
	{
		public static Game Game;
	}

	public static class Find
	{
		public static TickManager TickManager => Current.Game.tickManager;
		public static List<Map> Maps => Current.Game.Maps;
		public static FactionManager FactionManager => Current.Game.World;
		public static WindowStack WindowStack = new WindowStack();
		public static LetterStack LetterStack = new LetterStack();
	}

	public class Letter
	{
		public string label;
		public string text;
		public LetterDef def;
		public TargetInfo lookTargets;
	}

	public class LetterStack
	{
		public readonly List<Letter> letters = new List<Letter>();

		public void ReceiveLetter(string label, string text, LetterDef def, TargetInfo lookTargets)
		{
			letters.Add(new Letter { label = label, text = text, def = def, lookTargets = lookTargets });
		}
	}

	public class Message
	{
		public string text;
		public MessageTypeDef def;
	}

	public static class Messages
	{
		public static readonly List<Message> Shown = new List<Message>();

		/// <summary>
		/// historical is ignored here; the message is only appended to Shown.
		/// </summary>
		public static void Message(string text, MessageTypeDef def, bool historical = true)
		{
			Shown.Add(new Message { text = text, def = def });
		}
	}
}

namespace RimWorld.Planet
{
	public struct PlanetTile : IEquatable<PlanetTile>
	{
		public int tileId;
		public PlanetTile(int tileId) { this.tileId = tileId; }
		public static implicit operator int(PlanetTile tile) => tile.tileId;
		public static implicit operator PlanetTile(int tileId) => new PlanetTile(tileId);
		public static bool operator ==(PlanetTile a, PlanetTile b) => a.tileId == b.tileId;
		public static bool operator !=(PlanetTile a, PlanetTile b) => a.tileId != b.tileId;
		public bool Equals(PlanetTile other) => tileId == other.tileId;
		public override bool Equals(object obj) => obj is PlanetTile other && Equals(other);
		public override int GetHashCode() => tileId;
	}
}

namespace RimWorld
{
	using Verse;

	public class MessageTypeDef : Def { }
	public class LetterDef : Def { }

	[DefOf]
	public static class MessageTypeDefOf
	{
		public static MessageTypeDef RejectInput;
		public static MessageTypeDef PositiveEvent;
	}

	[DefOf]
	public static class LetterDefOf
	{
		public static LetterDef PositiveEvent;
	}

	public static class GenDate
	{
		public const int TicksPerHour = 2500;
		public const int TicksPerDay = 60000;
	}

	public class FactionDef : Def
	{
		public TechLevel techLevel;
		public bool isPlayer;
	}

	public class Faction : ILoadReferenceable
	{
		public FactionDef def;
		public string name;
		public int loadID;
		public bool defeated;
		public int goodwill;
		public bool hostile;

		public string Name => name;
		public bool IsPlayer => def != null && def.isPlayer;
		public int PlayerGoodwill => goodwill;
		public static Faction OfPlayer => Find.FactionManager.AllFactionsListForReading.First(f => f.IsPlayer);

		/// <summary>
		/// Hostility here comes only from the hostile flag and only between the player and another
		/// faction, unlike the game, which reads each pair's faction relation.
		/// </summary>
		public bool HostileTo(Faction other)
		{
			if (other == null || other == this) return false;
			return IsPlayer ? other.hostile : hostile && other.IsPlayer;
		}

		public string GetUniqueLoadID() => "Faction_" + loadID;
	}

	public static class FactionUtility
	{
		public static bool HostileTo(Faction a, Faction b) => a != null && a.HostileTo(b);
	}

	public class FactionManager
	{
		private readonly List<Faction> factions = new List<Faction>();
		public List<Faction> AllFactionsListForReading => factions;
		public void Add(Faction faction) => factions.Add(faction);
	}

	public static class DropCellFinder
	{
		/// <summary>
		/// Always the map center here, unlike the game, which searches the map for a drop spot.
		/// </summary>
		public static IntVec3 TradeDropSpot(Map map) => map.Center;
	}

	public static class DropPodUtility
	{
		/// <summary>Each drop's things, kept for the host to print.</summary>
		public static readonly List<List<Thing>> Dropped = new List<List<Thing>>();

		/// <summary>The host has no physics: each thing lands at once on the drop spot.</summary>
		public static void DropThingsNear(IntVec3 dropCenter, Map map, IEnumerable<Thing> things, int openDelay = 110, bool canInstaDropDuringInit = false, bool leaveSlag = false, bool canRoofPunch = true, bool forbid = true, bool allowFogged = true)
		{
			List<Thing> dropped = things.ToList();
			Dropped.Add(dropped);
			foreach (Thing thing in dropped)
			{
				thing.SpawnSetup(map, dropCenter);
			}
		}
	}
}
