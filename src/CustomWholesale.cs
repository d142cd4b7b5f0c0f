/*
 * Hooks the add-on into the game. At startup it resolves catalog defs, loads and clamps the saved
 * settings, and applies the Harmony patches. A postfix on the comms console's context menu adds
 * order options. Picking an option gives the colonist a job that walks to the console's
 * interaction cell and then opens the matching order dialog. The menu and each job driver both
 * check the map and power, because the console's state can change while the colonist is walking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace CustomWholesale
{
    /// <summary>
    /// The attribute runs the static constructor once the game has loaded its defs, so ResolveDefs
    /// can find them.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class CustomWholesaleStartup
    {
        static CustomWholesaleStartup()
        {
            WholesaleCatalog.ResolveDefs();
        }
    }

    public class CustomWholesaleMod : Mod
    {
        /// <summary>
        /// Assigned only in the mod constructor and null before it runs. The settings page reads
        /// and changes this same instance.
        /// </summary>
        public static CustomWholesaleSettings Settings;

        public CustomWholesaleMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<CustomWholesaleSettings>();
            // Clamps values that came from a saved config file into the slider ranges before
            // anything reads them.
            Settings.Normalize();
            Harmony harmony = new Harmony("codex.customwholesale");
            // Applies every HarmonyPatch class in this assembly, including the console menu
            // postfix below.
            harmony.PatchAll();
        }

        public override string SettingsCategory()
        {
            return Translator.Translate("CustomWholesale_ModName");
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);
            // Clamping before drawing means the labels and sliders start from values inside their
            // ranges.
            Settings.Normalize();
            listing.Label(Translator.Translate("CustomWholesale_SettingsHint"));
            listing.Gap(12f);
            // The "0%" format shows the fraction as a percentage, so 0.5 is displayed as "50%".
            listing.Label("CustomWholesale_SettingsMinDiscount".Translate(Settings.minDiscount.ToString("0%")));
            Settings.minDiscount = listing.Slider(Settings.minDiscount, 0.1f, 1f);
            listing.Label("CustomWholesale_SettingsDeliveryHours".Translate(Mathf.RoundToInt(Settings.deliveryHours).ToString()));
            // Rounding snaps the slider to whole hours, so 23.6 becomes 24, which matches the
            // rounded label above.
            Settings.deliveryHours = Mathf.Round(listing.Slider(Settings.deliveryHours, 1f, 120f));
            listing.CheckboxLabeled(Translator.Translate("CustomWholesale_SettingsCooldown"), ref Settings.enableFactionCooldown);
            listing.CheckboxLabeled(Translator.Translate("CustomWholesale_SettingsCustomItemCooldown"), ref Settings.enableCustomItemCooldown);
            Settings.Normalize();
            listing.End();
        }
    }

    public class CustomWholesaleSettings : ModSettings
    {
        public float minDiscount = 0.5f;
        public float deliveryHours = 24f;
        public bool enableFactionCooldown = true;
        public bool enableCustomItemCooldown = true;

        public override void ExposeData()
        {
            // ExposeData both saves and loads. The third argument is the value used when the key
            // is missing from the file.
            Scribe_Values.Look(ref minDiscount, "minDiscount", 0.5f);
            Scribe_Values.Look(ref deliveryHours, "deliveryHours", 24f);
            Scribe_Values.Look(ref enableFactionCooldown, "enableFactionCooldown", true);
            Scribe_Values.Look(ref enableCustomItemCooldown, "enableCustomItemCooldown", true);
            // Runs after loading so that out-of-range stored values are clamped, for example a
            // minDiscount of 0.05 becomes 0.1.
            Normalize();
        }

        public void Normalize()
        {
            minDiscount = Mathf.Clamp(minDiscount, 0.1f, 1f);
            deliveryHours = Mathf.Clamp(deliveryHours, 1f, 120f);
        }
    }

    [HarmonyPatch(typeof(Building_CommsConsole), "GetFloatMenuOptions")]
    public static class Building_CommsConsole_GetFloatMenuOptions_Patch
    {
        public static void Postfix(Building_CommsConsole __instance, Pawn myPawn, ref IEnumerable<FloatMenuOption> __result)
        {
            // Concat is lazy, so ExtraOptions runs only when the menu enumerates the result, after
            // the original options.
            __result = __result.Concat(ExtraOptions(__instance, myPawn));
        }

        /// <summary>
        /// The checks run in order. With no map, or with no power, it yields a single option with a
        /// null action, which the game shows as disabled. A console without a CompPowerTrader
        /// counts as powered. If the pawn cannot reach the interaction cell, no options are
        /// yielded.
        /// </summary>
        private static IEnumerable<FloatMenuOption> ExtraOptions(Building_CommsConsole console, Pawn pawn)
        {
            if (console == null || pawn == null)
            {
                yield break;
            }

            if (console.Map == null)
            {
                yield return new FloatMenuOption(Translator.Translate("CustomWholesale_MenuNoMap"), null);
                yield break;
            }

            CompPowerTrader power = console.GetComp<CompPowerTrader>();
            if (power != null && !power.PowerOn)
            {
                yield return new FloatMenuOption(Translator.Translate("CustomWholesale_MenuNoPower"), null);
                yield break;
            }

            if (pawn.CanReach(console, PathEndMode.InteractionCell, Danger.Some))
            {
                yield return new FloatMenuOption(Translator.Translate("CustomWholesale_MenuLabel"), delegate
                {
                    // The delegate captures this console and pawn. The job reaches the console
                    // itself, not the menu.
                    Job job = JobMaker.MakeJob(CustomWholesaleJobDefOf.CustomWholesale_OpenWholesaleDialog, console);
                    pawn.jobs.TryTakeOrderedJob(job, JobTag.Misc);
                });

                // The custom item option appears only when the catalog lists at least one item.
                if (EquipmentCustomizationCatalog.AvailableItems.Count > 0)
                {
                    yield return new FloatMenuOption(Translator.Translate("CustomWholesale_CustomMenuLabel"), delegate
                    {
                        Job job = JobMaker.MakeJob(CustomWholesaleJobDefOf.CustomWholesale_OpenCustomItemDialog, console);
                        pawn.jobs.TryTakeOrderedJob(job, JobTag.Misc);
                    });
                }

                // This gate decides only whether the option appears. The job driver checks the
                // faction again when the dialog is about to open.
                Faction empireFaction = EmpireGeneUtility.GetEmpireFaction();
                if (EmpireGeneUtility.CanUseEmpireGenePurchase(empireFaction))
                {
                    yield return new FloatMenuOption(Translator.Translate("CustomWholesale_GeneMenuLabel"), delegate
                    {
                        Job job = JobMaker.MakeJob(CustomWholesaleJobDefOf.CustomWholesale_OpenEmpireGeneDialog, console);
                        pawn.jobs.TryTakeOrderedJob(job, JobTag.Misc);
                    });
                }
            }
        }
    }

    /// <summary>
    /// The game fills these fields by matching each field name to a JobDef's defName. The
    /// constructor call lets the game warn if the class is touched before that binding happens.
    /// </summary>
    [DefOf]
    public static class CustomWholesaleJobDefOf
    {
        public static JobDef CustomWholesale_OpenWholesaleDialog;
        public static JobDef CustomWholesale_OpenEmpireGeneDialog;
        public static JobDef CustomWholesale_OpenCustomItemDialog;

        static CustomWholesaleJobDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(CustomWholesaleJobDefOf));
        }
    }

    /// <summary>
    /// Walks the pawn to the console's interaction cell and opens the bulk order dialog from there.
    /// </summary>
    public class JobDriver_OpenWholesaleDialog : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // Reserves the console for this job with one claimant. If the reservation fails, the
            // job does not start.
            return pawn.Reserve(job.targetA, job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            // Ends the job if the console is despawned, null, forbidden, or burning before the
            // pawn arrives.
            this.FailOnDespawnedNullOrForbidden(TargetIndex.A);
            this.FailOnBurningImmobile(TargetIndex.A);
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.InteractionCell);
            Toil toil = ToilMaker.MakeToil("OpenWholesaleDialog");
            // The console may have lost power during the walk. In that case a rejection message is
            // shown instead of the dialog.
            toil.initAction = delegate
            {
                Building_CommsConsole console = job.targetA.Thing as Building_CommsConsole;
                if (console == null || console.Map == null)
                {
                    return;
                }

                CompPowerTrader power = console.GetComp<CompPowerTrader>();
                if (power != null && !power.PowerOn)
                {
                    Messages.Message(Translator.Translate("CustomWholesale_MenuNoPower"), MessageTypeDefOf.RejectInput, false);
                    return;
                }

                Find.WindowStack.Add(new Dialog_WholesaleOrder(console, pawn));
            };
            // Instant completion ends the toil and the job right after initAction, while the
            // dialog it opened stays on screen.
            toil.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return toil;
        }
    }

    /// <summary>
    /// Same walk-then-open flow, but it also needs the faction check to pass at arrival time.
    /// </summary>
    public class JobDriver_OpenEmpireGeneDialog : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return pawn.Reserve(job.targetA, job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedNullOrForbidden(TargetIndex.A);
            this.FailOnBurningImmobile(TargetIndex.A);
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.InteractionCell);
            Toil toil = ToilMaker.MakeToil("OpenEmpireGeneDialog");
            toil.initAction = delegate
            {
                Building_CommsConsole console = job.targetA.Thing as Building_CommsConsole;
                if (console == null || console.Map == null)
                {
                    return;
                }

                CompPowerTrader power = console.GetComp<CompPowerTrader>();
                if (power != null && !power.PowerOn)
                {
                    Messages.Message(Translator.Translate("CustomWholesale_MenuNoPower"), MessageTypeDefOf.RejectInput, false);
                    return;
                }

                Faction empireFaction = EmpireGeneUtility.GetEmpireFaction();
                // The faction's status may have changed since the menu was built. If the check
                // fails, a message is shown and no dialog opens.
                if (!EmpireGeneUtility.CanUseEmpireGenePurchase(empireFaction))
                {
                    Messages.Message(Translator.Translate("CustomWholesale_GeneNoEmpire"), MessageTypeDefOf.RejectInput, false);
                    return;
                }

                // The faction resolved at arrival time is passed to the dialog.
                Find.WindowStack.Add(new Dialog_EmpireGeneOrder(console, pawn, empireFaction));
            };
            toil.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return toil;
        }
    }

    /// <summary>
    /// Same walk-then-open flow for the custom item dialog. It does not recheck whether the catalog
    /// is empty.
    /// </summary>
    public class JobDriver_OpenCustomItemDialog : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return pawn.Reserve(job.targetA, job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedNullOrForbidden(TargetIndex.A);
            this.FailOnBurningImmobile(TargetIndex.A);
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.InteractionCell);
            Toil toil = ToilMaker.MakeToil("OpenCustomItemDialog");
            toil.initAction = delegate
            {
                Building_CommsConsole console = job.targetA.Thing as Building_CommsConsole;
                if (console == null || console.Map == null)
                {
                    return;
                }

                CompPowerTrader power = console.GetComp<CompPowerTrader>();
                if (power != null && !power.PowerOn)
                {
                    Messages.Message(Translator.Translate("CustomWholesale_MenuNoPower"), MessageTypeDefOf.RejectInput, false);
                    return;
                }

                Find.WindowStack.Add(new Dialog_CustomItemOrder(console, pawn));
            };
            toil.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return toil;
        }
    }
}
