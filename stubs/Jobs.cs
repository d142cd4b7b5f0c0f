// A stand-in for the game's Verse.AI and RimWorld libraries: pawns, jobs and their toils run tick
// by tick, reservations, the comms console and power. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI;

namespace Verse
{
	/// <summary>
	/// InteractionCell is always the cell just south of Position (z − 1) in this stub. RimWorld
	/// derives it from the def's interaction offset and the building's rotation.
	/// </summary>
	public class Building : ThingWithComps
	{
		/// <summary>The cell in front of the building where a pawn uses it.</summary>
		public IntVec3 InteractionCell => new IntVec3(Position.x, Position.y, Position.z - 1);
	}

	public class Pawn : ThingWithComps
	{
		public string name = "Colonist";
		public Pawn_JobTracker jobs;

		public Pawn()
		{
			jobs = new Pawn_JobTracker(this);
		}

		/// <summary>
		/// This does no pathfinding and ignores peMode and maxDanger: reachable only means both are
		/// spawned on the same map, unlike RimWorld's path check.
		/// </summary>
		public bool CanReach(LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger)
		{
			return Spawned && dest.Thing != null && dest.Thing.Spawned && dest.Thing.Map == Map;
		}

		/// <summary>
		/// maxPawns, stackCount, layer and errorOnFailed are ignored here, and a thing held by
		/// another job always fails. RimWorld lets up to maxPawns claimants share a target.
		/// </summary>
		public bool Reserve(LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, object layer = null, bool errorOnFailed = true)
		{
			return ReservationManager.Reserve(this, job, target.Thing);
		}
	}

	public struct LocalTargetInfo
	{
		public Thing Thing;
		public LocalTargetInfo(Thing thing) { Thing = thing; }
		public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo(thing);
	}
}

namespace Verse.AI
{
	public enum PathEndMode { None, OnCell, Touch, InteractionCell, ClosestTouch }
	public enum Danger { None, Some, Deadly }
	public enum TargetIndex { None, A, B, C }
	public enum JobTag { Misc, Idle }
	public enum ToilCompleteMode { Undefined, Instant, PatherArrival, Delay, Never }

	public class JobDef : Def
	{
		public Type driverClass;
	}

	public class Job
	{
		public JobDef def;
		public LocalTargetInfo targetA;
	}

	public static class JobMaker
	{
		public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
	}

	/// <summary>Reservations are kept per thing: one job may hold a thing at a time.</summary>
	public static class ReservationManager
	{
		private static readonly Dictionary<Thing, Job> reserved = new Dictionary<Thing, Job>();

		public static bool Reserve(Pawn pawn, Job job, Thing thing)
		{
			if (thing == null || (reserved.TryGetValue(thing, out Job holder) && holder != job)) return false;
			reserved[thing] = job;
			return true;
		}

		public static void ReleaseAll(Job job)
		{
			foreach (Thing thing in reserved.Where(pair => pair.Value == job).Select(pair => pair.Key).ToList())
			{
				reserved.Remove(thing);
			}
		}

		public static bool IsReserved(Thing thing) => reserved.ContainsKey(thing);
	}

	public class Toil
	{
		public string debugName;
		public Action initAction;
		public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
		/// <summary>Checked each tick while the toil runs; true means the toil is done.</summary>
		public Func<Pawn, bool> tickDone;
	}

	public static class ToilMaker
	{
		public static Toil MakeToil(string debugName) => new Toil { debugName = debugName };
	}

	public static class Toils_Goto
	{
		/// <summary>The pawn moves one cell a tick toward the target's interaction cell.</summary>
		public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
		{
			Toil toil = ToilMaker.MakeToil("GotoThing");
			toil.defaultCompleteMode = ToilCompleteMode.PatherArrival;
			toil.tickDone = pawn =>
			{
				Thing thing = pawn.jobs.curJob.targetA.Thing;
				IntVec3 dest = thing is Building building && peMode == PathEndMode.InteractionCell ? building.InteractionCell : thing.Position;
				IntVec3 pos = pawn.Position;
				if (pos.x == dest.x && pos.z == dest.z) return true;
				pawn.Position = new IntVec3(pos.x + Math.Sign(dest.x - pos.x), pos.y, pos.z + Math.Sign(dest.z - pos.z));
				return pawn.Position.x == dest.x && pawn.Position.z == dest.z;
			};
			return toil;
		}
	}

	public abstract class JobDriver
	{
		public Pawn pawn;
		public Job job;
		internal readonly List<Func<bool>> failConditions = new List<Func<bool>>();

		public abstract bool TryMakePreToilReservations(bool errorOnFailed);

		protected abstract IEnumerable<Toil> MakeNewToils();

		internal IEnumerable<Toil> Toils() => MakeNewToils();

		public void AddFailCondition(Func<bool> condition) => failConditions.Add(condition);
	}

	public static class ToilFailConditions
	{
		public static void FailOnDespawnedNullOrForbidden(this JobDriver driver, TargetIndex ind)
		{
			// The forbidden part is not checked in this stub, unlike RimWorld's, which also fails
			// when the target is forbidden to the pawn.
			driver.AddFailCondition(() => driver.job.targetA.Thing == null || !driver.job.targetA.Thing.Spawned);
		}

		/// <summary>
		/// This adds no fail condition in this stub, unlike RimWorld's, which ends the job when the
		/// target is burning.
		/// </summary>
		public static void FailOnBurningImmobile(this JobDriver driver, TargetIndex ind)
		{
		}
	}

	public class Pawn_JobTracker
	{
		private readonly Pawn pawn;
		public Job curJob;
		public JobDriver curDriver;
		private IEnumerator<Toil> toils;
		private Toil curToil;

		public Pawn_JobTracker(Pawn pawn)
		{
			this.pawn = pawn;
		}

		/// <summary>Makes the def's driver, takes its reservations, then starts its first toil.</summary>
		public bool TryTakeOrderedJob(Job job, JobTag tag = JobTag.Misc)
		{
			EndCurrentJob();
			JobDriver driver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
			driver.pawn = pawn;
			driver.job = job;
			curJob = job;
			curDriver = driver;
			if (!driver.TryMakePreToilReservations(true))
			{
				EndCurrentJob();
				return false;
			}
			toils = driver.Toils().GetEnumerator();
			NextToil();
			return true;
		}

		public void JobTrackerTick()
		{
			if (curJob == null) return;
			if (curDriver.failConditions.Any(fail => fail()))
			{
				EndCurrentJob();
				return;
			}
			if (curToil?.tickDone != null && curToil.tickDone(pawn))
			{
				NextToil();
			}
		}

		private void NextToil()
		{
			while (curJob != null)
			{
				if (!toils.MoveNext())
				{
					EndCurrentJob();
					return;
				}
				curToil = toils.Current;
				curToil.initAction?.Invoke();
				if (curToil.defaultCompleteMode != ToilCompleteMode.Instant) return;
			}
		}

		public void EndCurrentJob()
		{
			if (curJob != null) ReservationManager.ReleaseAll(curJob);
			curJob = null;
			curDriver = null;
			curToil = null;
			toils = null;
		}
	}
}

namespace RimWorld
{
	using Verse;

	public class CompPowerTrader : ThingComp
	{
		public bool PowerOn = true;
	}

	public class Building_CommsConsole : Building
	{
		/// <summary>The console's own options; the mod's patch adds its own after them.</summary>
		public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn myPawn)
		{
			yield break;
		}
	}
}
