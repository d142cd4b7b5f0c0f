/*
 * Draws a paused, modal ordering window with five columns: faction, category and item, material,
 * weapon traits, and order. From these it builds a paid, delayed delivery order. Each frame,
 * DoWindowContents draws the columns from left to right. Every column reads the shared selection
 * fields and corrects them, so the columns drawn later see a consistent choice. Item changes go
 * through SetSelectedItem or the Ensure helpers, which reset the material, the traits and the
 * scroll positions. The order column recomputes quality, traits, quantity, price, silver and
 * cooldown each frame, and calls ConfirmCustomItemOrder only when its canOrder check holds.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace CustomWholesale
{
    /// <summary>
    /// Holds the whole selection as mutable fields that persist across frames, while the
    /// immediate-mode draw methods read them, correct them and write user clicks back into them.
    /// </summary>
    public class Dialog_CustomItemOrder : Window
    {
        private readonly Building_CommsConsole console;
        private readonly Pawn pawn;
        /// <summary>
        /// Map of the console passed in; silver is counted and spent on it and its tile is written
        /// into the order.
        /// </summary>
        private readonly Map map;

        /// <summary>
        /// One scroll position per list; the item, material and trait scrolls are set back to the
        /// top whenever the selection feeding that list changes, so a new list starts at its first
        /// row.
        /// </summary>
        private Vector2 factionScroll;
        private Vector2 itemScroll;
        private Vector2 stuffScroll;
        private Vector2 traitScroll;

        private Faction selectedFaction;
        /// <summary>
        /// Category id handed to EquipmentCustomizationCatalog and
        /// EquipmentCustomizationCategories; after construction it is set only from the ids in
        /// EquipmentCustomizationCategories.Options.
        /// </summary>
        private string selectedCategory = EquipmentCustomizationCategories.RangedWeapon;
        private CustomItemOption selectedItem;
        private ThingDef selectedStuff;
        /// <summary>
        /// Starts at Normal, but DrawCustomOrder replaces it each frame if the selected faction
        /// does not offer it or if the item's danger level calls for Masterwork and the faction
        /// offers it.
        /// </summary>
        private QualityCategory selectedQuality = QualityCategory.Normal;
        /// <summary>
        /// Edited in place rather than reassigned, so helpers given this list change the same
        /// instance; cleared whenever the item, category or weapon eligibility changes.
        /// </summary>
        private readonly List<WeaponTraitDef> selectedWeaponTraits = new List<WeaponTraitDef>();
        /// <summary>
        /// Kept within 1 to 10 by clamps in DrawCustomOrder and the quantity controls, and forced
        /// to 1 while traits are chosen or the item is restricted.
        /// </summary>
        private int quantity = 1;

        public override Vector2 InitialSize => new Vector2(1200f, 640f);

        /// <summary>
        /// Selects the first available faction and the first item of the default category, so the
        /// window opens with a selection; if no faction is available, selectedFaction stays null
        /// and the catalog is queried with null.
        /// </summary>
        public Dialog_CustomItemOrder(Building_CommsConsole console, Pawn pawn)
        {
            this.console = console;
            this.pawn = pawn;
            map = console.Map;

            doCloseX = true;
            absorbInputAroundWindow = true;
            forcePause = true;
            closeOnClickedOutside = false;

            // Only the first entry seeds the selection here; the faction column asks for the list
            // again every frame.
            var factions = WholesaleUtility.GetAvailableFactions();
            if (factions.Count > 0)
            {
                selectedFaction = factions[0];
            }

            var items = EquipmentCustomizationCatalog.AvailableItemsForCategory(selectedCategory, selectedFaction);
            if (items.Count > 0)
            {
                SetSelectedItem(items[0]);
            }
        }

        /// <summary>
        /// Puts a 34-pixel title above five columns of fixed width, and the order column gets the
        /// remaining width. For example, an inRect 1164 wide leaves 1164 - 200 - 250 - 165 - 240 -
        /// 4 * 10 = 269 for the order column.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0f, 0f, inRect.width, 34f), "CustomWholesale_CustomWindowTitle".Translate());
            Text.Font = GameFont.Small;

            Rect contentRect = new Rect(0f, 44f, inRect.width, inRect.height - 44f);
            float gap = 10f;
            float factionWidth = 200f;
            float itemWidth = 250f;
            float stuffWidth = 165f;
            float traitWidth = 240f;
            float orderWidth = contentRect.width - factionWidth - itemWidth - stuffWidth - traitWidth - gap * 4f;

            Rect factionsRect = new Rect(contentRect.x, contentRect.y, factionWidth, contentRect.height);
            Rect itemsRect = new Rect(factionsRect.xMax + gap, contentRect.y, itemWidth, contentRect.height);
            Rect stuffsRect = new Rect(itemsRect.xMax + gap, contentRect.y, stuffWidth, contentRect.height);
            Rect traitsRect = new Rect(stuffsRect.xMax + gap, contentRect.y, traitWidth, contentRect.height);
            Rect orderRect = new Rect(traitsRect.xMax + gap, contentRect.y, orderWidth, contentRect.height);

            // The order of these calls matters: DrawCustomItems corrects selectedItem for the
            // current category and faction before the material, trait and order columns read it in
            // the same frame.
            DrawCustomFactions(factionsRect);
            DrawCustomItems(itemsRect);
            DrawCustomStuff(stuffsRect);
            DrawCustomWeaponTraits(traitsRect);
            DrawCustomOrder(orderRect);
        }

        /// <summary>
        /// Lists the factions as two-line rows showing name and relation. A click changes
        /// selectedFaction and rewinds the other lists, and DrawCustomItems then rechecks the
        /// selected item against the new faction later in the same frame.
        /// </summary>
        private void DrawCustomFactions(Rect rect)
        {
            Widgets.DrawMenuSection(rect);
            Rect inner = rect.ContractedBy(8f);

            Widgets.Label(new Rect(inner.x, inner.y, inner.width, 24f), "CustomWholesale_Factions".Translate());

            var factions = WholesaleUtility.GetAvailableFactions();
            Rect listRect = new Rect(inner.x, inner.y + 30f, inner.width, inner.height - 30f);

            if (factions.Count == 0)
            {
                Widgets.Label(listRect, "CustomWholesale_NoFaction".Translate());
                return;
            }

            float rowHeight = 46f;
            // The view is 16 pixels narrower than the visible rect to leave room for the
            // scrollbar, and its height is one 46-pixel row per faction, so 5 factions give 230.
            Rect view = new Rect(0f, 0f, listRect.width - 16f, factions.Count * rowHeight);

            Widgets.BeginScrollView(listRect, ref factionScroll, view);

            for (int i = 0; i < factions.Count; i++)
            {
                var faction = factions[i];
                // Each row is 4 pixels shorter than its slot, which leaves a gap between
                // highlighted rows.
                Rect row = new Rect(0f, i * rowHeight, view.width, rowHeight - 4f);

                if (faction == selectedFaction)
                {
                    Widgets.DrawHighlightSelected(row);
                }
                else if (Mouse.IsOver(row))
                {
                    Widgets.DrawHighlight(row);
                }

                int relation = WholesaleUtility.GetRelation(faction);
                Widgets.Label(row.ContractedBy(4f), faction.Name + "\n" + "CustomWholesale_Relation".Translate(relation.ToString()));

                // The invisible button spans the whole row, so a click anywhere on the name or
                // relation text selects the faction.
                if (Widgets.ButtonInvisible(row))
                {
                    selectedFaction = faction;
                    itemScroll = Vector2.zero;
                    stuffScroll = Vector2.zero;
                    traitScroll = Vector2.zero;
                }
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Draws the category button and the item list for the current category and faction, and is
        /// the first place each frame where selectedItem is made to match that list.
        /// </summary>
        private void DrawCustomItems(Rect rect)
        {
            Widgets.DrawMenuSection(rect);
            Rect inner = rect.ContractedBy(8f);

            Widgets.Label(new Rect(inner.x, inner.y, inner.width, 24f), "CustomWholesale_CustomItems".Translate());

            Rect categoryRect = new Rect(inner.x, inner.y + 28f, inner.width, 30f);
            if (Widgets.ButtonText(categoryRect, "CustomWholesale_Category".Translate() + ": " + EquipmentCustomizationCategories.LabelFor(selectedCategory)))
            {
                ShowCustomItemCategoryMenu();
            }

            var items = EquipmentCustomizationCatalog.AvailableItemsForCategory(selectedCategory, selectedFaction);
            // Runs before the empty check, so an empty list also clears selectedItem and
            // selectedStuff, which the later columns test for null.
            EnsureSelectedItemInCategory(items);

            Rect listRect = new Rect(inner.x, inner.y + 66f, inner.width, inner.height - 66f);
            if (items.Count == 0)
            {
                Widgets.Label(listRect, "CustomWholesale_CustomNoItem".Translate());
                return;
            }

            float rowHeight = 58f;
            Rect view = new Rect(0f, 0f, listRect.width - 16f, items.Count * rowHeight);

            Widgets.BeginScrollView(listRect, ref itemScroll, view);

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                Rect row = new Rect(0f, i * rowHeight, view.width, rowHeight - 6f);

                if (item == selectedItem)
                {
                    Widgets.DrawHighlightSelected(row);
                }
                else if (Mouse.IsOver(row))
                {
                    Widgets.DrawHighlight(row);
                }

                Rect labelRect = row.ContractedBy(6f);
                Widgets.Label(new Rect(labelRect.x, labelRect.y, labelRect.width, 22f), item.Label);
                // Shows the def's base market value, not the material and quality price that the
                // order column computes.
                Widgets.Label(new Rect(labelRect.x, labelRect.y + 24f, labelRect.width, 22f), "CustomWholesale_BasePrice".Translate(item.ThingDef.BaseMarketValue.ToStringMoney()));

                if (Widgets.ButtonInvisible(row))
                {
                    SetSelectedItem(item);
                }
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Lists the materials for items made from stuff; for other items it clears selectedStuff,
        /// so the order and its price carry no material.
        /// </summary>
        private void DrawCustomStuff(Rect rect)
        {
            Widgets.DrawMenuSection(rect);
            Rect inner = rect.ContractedBy(8f);

            Widgets.Label(new Rect(inner.x, inner.y, inner.width, 24f), "CustomWholesale_CustomStuff".Translate());

            Rect listRect = new Rect(inner.x, inner.y + 30f, inner.width, inner.height - 30f);

            if (selectedItem == null)
            {
                Widgets.Label(listRect, "CustomWholesale_CustomCannotOrderNoItem".Translate());
                return;
            }

            if (!selectedItem.MadeFromStuff)
            {
                selectedStuff = null;
                Widgets.Label(listRect, "CustomWholesale_CustomNoStuffNeeded".Translate());
                return;
            }

            var stuffs = selectedItem.AvailableStuff;
            // Called before the empty check, so an item with no listed materials leaves
            // selectedStuff null, which makes stuffValid false in the order column.
            EnsureSelectedStuff(stuffs);

            if (stuffs.Count == 0)
            {
                Widgets.Label(listRect, "CustomWholesale_CustomNoStuff".Translate());
                return;
            }

            float rowHeight = 44f;
            Rect view = new Rect(0f, 0f, listRect.width - 16f, stuffs.Count * rowHeight);

            Widgets.BeginScrollView(listRect, ref stuffScroll, view);

            for (int i = 0; i < stuffs.Count; i++)
            {
                var stuff = stuffs[i];
                Rect row = new Rect(0f, i * rowHeight, view.width, rowHeight - 4f);

                if (stuff == selectedStuff)
                {
                    Widgets.DrawHighlightSelected(row);
                }
                else if (Mouse.IsOver(row))
                {
                    Widgets.DrawHighlight(row);
                }

                Widgets.Label(row.ContractedBy(4f), stuff.LabelCap);

                if (Widgets.ButtonInvisible(row))
                {
                    selectedStuff = stuff;
                }
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Lists weapon traits with their surcharge and toggles them up to the cap for the current
        /// quality. Each early return clears the selection, so the price and the delivery never
        /// carry leftover traits.
        /// </summary>
        private void DrawCustomWeaponTraits(Rect rect)
        {
            Widgets.DrawMenuSection(rect);
            Rect inner = rect.ContractedBy(8f);

            Widgets.Label(new Rect(inner.x, inner.y, inner.width, 24f), "CustomWholesale_CustomTraits".Translate());

            Rect listRect = new Rect(inner.x, inner.y + 30f, inner.width, inner.height - 30f);

            // Only weapon defs take traits; switching to any other item drops the traits chosen
            // before.
            if (selectedItem == null || selectedItem.ThingDef == null || !selectedItem.ThingDef.IsWeapon)
            {
                selectedWeaponTraits.Clear();
                Widgets.Label(listRect, "CustomWholesale_CustomTraitsWeaponOnly".Translate());
                return;
            }

            // The cap comes from the selected quality; zero or less means that quality offers no
            // traits.
            int maxTraits = WeaponTraitCustomizationUtility.MaxTraitsForQuality(selectedQuality);
            if (maxTraits <= 0)
            {
                selectedWeaponTraits.Clear();
                Widgets.Label(listRect, "CustomWholesale_CustomTraitsNeedQuality".Translate());
                return;
            }

            var traits = WeaponTraitCustomizationUtility.AvailableTraitsFor(selectedItem.ThingDef);
            // Receives the selection, the traits this weapon offers and the cap, before the count
            // label and the row states are computed, so both reflect the current item and quality.
            WeaponTraitCustomizationUtility.RemoveInvalidSelectedTraits(selectedWeaponTraits, traits, maxTraits);

            if (traits.Count == 0)
            {
                selectedWeaponTraits.Clear();
                Widgets.Label(listRect, "CustomWholesale_CustomNoTraits".Translate());
                return;
            }

            Rect countRect = new Rect(listRect.x, listRect.y, listRect.width, 24f);
            Widgets.Label(countRect, "CustomWholesale_CustomTraitsSelected".Translate(selectedWeaponTraits.Count.ToString(), maxTraits.ToString()));

            Rect traitsListRect = new Rect(listRect.x, listRect.y + 28f, listRect.width, listRect.height - 28f);
            float rowHeight = 54f;
            Rect view = new Rect(0f, 0f, traitsListRect.width - 16f, traits.Count * rowHeight);

            Widgets.BeginScrollView(traitsListRect, ref traitScroll, view);

            for (int i = 0; i < traits.Count; i++)
            {
                var trait = traits[i];
                // conflicts and overLimit are computed only for unselected traits, so a selected
                // trait can always be clicked off, even at the cap.
                bool isSelected = selectedWeaponTraits.Contains(trait);
                bool conflicts = !isSelected && WeaponTraitCustomizationUtility.ConflictsWithSelected(trait, selectedWeaponTraits);
                bool overLimit = !isSelected && selectedWeaponTraits.Count >= maxTraits;
                Rect row = new Rect(0f, i * rowHeight, view.width, rowHeight - 6f);

                if (isSelected)
                {
                    Widgets.DrawHighlightSelected(row);
                }
                else if (Mouse.IsOver(row))
                {
                    Widgets.DrawHighlight(row);
                }

                Rect labelRect = row.ContractedBy(6f);
                Widgets.Label(new Rect(labelRect.x, labelRect.y, labelRect.width, 22f), trait.LabelCap);
                Widgets.Label(new Rect(labelRect.x, labelRect.y + 24f, labelRect.width, 22f), "CustomWholesale_CustomTraitSurcharge".Translate(WeaponTraitCustomizationPricing.TraitSurcharge(trait).ToString()));

                if (Widgets.ButtonInvisible(row))
                {
                    // The checks run in a set order: deselect, then the count limit, then
                    // conflicts. A trait that is both over the limit and in conflict reports only
                    // the limit.
                    if (isSelected)
                    {
                        selectedWeaponTraits.Remove(trait);
                    }
                    else if (overLimit)
                    {
                        Messages.Message("CustomWholesale_CustomTraitLimit".Translate(maxTraits.ToString()), MessageTypeDefOf.RejectInput, false);
                    }
                    else if (conflicts)
                    {
                        Messages.Message("CustomWholesale_CustomTraitConflict".Translate(), MessageTypeDefOf.RejectInput, false);
                    }
                    else
                    {
                        selectedWeaponTraits.Add(trait);
                    }
                }
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Checks and corrects the selection, prices it, and draws the details, summary and confirm
        /// button. The rects are laid out from the bottom up: the button sits 40 above the bottom,
        /// the message row 24 above it, then a 72-high summary and a 32-high quantity bar. The info
        /// listing fills the space from 30 below the top to 8 above the quantity bar.
        /// </summary>
        private void DrawCustomOrder(Rect rect)
        {
            Widgets.DrawMenuSection(rect);
            Rect inner = rect.ContractedBy(8f);

            Widgets.Label(new Rect(inner.x, inner.y, inner.width, 24f), "CustomWholesale_Order".Translate());

            Rect buttonRect = new Rect(inner.x, inner.yMax - 40f, inner.width, 34f);
            Rect messageRect = new Rect(inner.x, buttonRect.y - 24f, inner.width, 22f);
            Rect summaryRect = new Rect(inner.x, messageRect.y - 76f, inner.width, 72f);
            Rect quantityRect = new Rect(inner.x, summaryRect.y - 38f, inner.width, 32f);
            Rect infoRect = new Rect(inner.x, inner.y + 30f, inner.width, quantityRect.y - inner.y - 38f);

            Listing_Standard listing = new Listing_Standard();
            listing.Begin(infoRect);

            // Each early return calls listing.End, so the Listing_Standard begun above is always
            // closed.
            if (selectedFaction == null)
            {
                listing.Label("CustomWholesale_CannotOrderNoFaction".Translate());
                listing.End();
                return;
            }

            if (selectedItem == null)
            {
                listing.Label("CustomWholesale_CustomCannotOrderNoItem".Translate());
                listing.End();
                return;
            }

            WeaponDangerLevel danger = WeaponDangerUtility.DangerLevelFor(selectedItem.ThingDef);
            var qualities = EquipmentCustomizationUtility.AvailableQualitiesForFaction(selectedFaction);
            // If the faction does not offer the current quality, the last entry of the faction's
            // list is used instead.
            if (!qualities.Contains(selectedQuality))
            {
                selectedQuality = qualities[qualities.Count - 1];
            }

            // Danger levels that need Masterwork raise a lower quality to Masterwork, but only
            // when the faction offers it; otherwise qualityValid below can stay false and block
            // the order.
            if (WeaponDangerUtility.RequiresMasterworkOrBetter(danger)
                && selectedQuality < QualityCategory.Masterwork
                && qualities.Contains(QualityCategory.Masterwork))
            {
                selectedQuality = QualityCategory.Masterwork;
            }

            // Runs again here because the quality may have just changed above, and the quality
            // sets the trait cap that the trait column used earlier in this frame.
            WeaponTraitCustomizationUtility.RemoveInvalidSelectedTraits(
                selectedWeaponTraits,
                WeaponTraitCustomizationUtility.AvailableTraitsFor(selectedItem.ThingDef),
                WeaponTraitCustomizationUtility.MaxTraitsForQuality(selectedQuality));

            bool needsStuff = selectedItem.MadeFromStuff;
            bool stuffValid = !needsStuff || selectedStuff != null;
            bool isRestricted = WeaponDangerUtility.IsRestricted(danger);
            bool qualityValid = WeaponDangerUtility.QualityAllowed(danger, selectedQuality);

            // Trait orders and restricted items are single pieces; any other quantity is then
            // clamped to 1 through 10.
            if (selectedWeaponTraits.Count > 0 || isRestricted)
            {
                quantity = 1;
            }

            quantity = Mathf.Clamp(quantity, 1, EquipmentCustomizationPricing.MaxQuantity);

            int relation = WholesaleUtility.GetRelation(selectedFaction);
            // These multipliers and the base price feed only the displayed breakdown; the amount
            // charged is finalPrice, which CalculatePrice derives from the item, material,
            // quality, quantity, discount, faction and traits together.
            float discount = EquipmentCustomizationPricing.GetDiscountMultiplier(relation, danger);
            float baseItemPrice = EquipmentCustomizationPricing.BaseItemPrice(selectedItem.ThingDef, selectedStuff);
            float qualityMultiplier = EquipmentCustomizationPricing.QualityMultiplier(selectedQuality);
            float empireMultiplier = EquipmentCustomizationPricing.EmpireHighEndMultiplier(selectedFaction, selectedQuality);
            int finalPrice = EquipmentCustomizationPricing.CalculatePrice(
                selectedItem.ThingDef,
                selectedStuff,
                selectedQuality,
                quantity,
                discount,
                selectedFaction,
                selectedWeaponTraits);
            int silver = SilverUtility.CountSilver(map);
            var comp = GameComponent_CustomWholesale.Get();
            // A positive tick count means this faction is still cooling down; it blocks the order
            // and is shown below in rounded hours.
            int cooldownTicks = comp.GetCustomItemCooldownTicks(selectedFaction);
            // Without traits the plain item counts as supported; with traits, DeliveryThingDef
            // must return a def, and ConfirmCustomItemOrder makes the same call to name what is
            // delivered.
            bool traitsSupported = selectedWeaponTraits.Count == 0
                || WeaponTraitCustomizationUtility.DeliveryThingDef(selectedItem.ThingDef, selectedWeaponTraits) != null;

            listing.Label(selectedFaction.Name);
            listing.Label(selectedItem.Label);
            if (needsStuff)
            {
                listing.Label("CustomWholesale_CustomStuff".Translate() + ": " + (selectedStuff != null ? selectedStuff.LabelCap.ToString() : "CustomWholesale_CustomNoStuff".Translate().ToString()));
            }
            if (selectedWeaponTraits.Count > 0)
            {
                listing.Label("CustomWholesale_CustomTraits".Translate() + ": " + WeaponTraitCustomizationUtility.TraitLabels(selectedWeaponTraits));
                listing.Label("CustomWholesale_CustomTraitMultiplier".Translate(WeaponTraitCustomizationPricing.TraitCountMultiplier(selectedWeaponTraits.Count).ToString("0.##")));
            }
            if (isRestricted)
            {
                listing.Label(WeaponDangerUtility.LabelFor(danger));
            }

            if (listing.ButtonText("CustomWholesale_CustomQuality".Translate() + ": " + EquipmentCustomizationUtility.QualityLabel(selectedQuality)))
            {
                ShowQualityMenu(qualities);
            }

            listing.GapLine();
            listing.Label("CustomWholesale_CustomBaseItemPrice".Translate(baseItemPrice.ToStringMoney()));
            listing.Label("CustomWholesale_CustomServiceMultiplier".Translate(qualityMultiplier.ToString("0.##")));
            // The empire fee line appears only when its multiplier raises the price.
            if (empireMultiplier > 1f)
            {
                listing.Label("CustomWholesale_CustomEmpireFee".Translate(empireMultiplier.ToString("0.##")));
            }
            if (isRestricted)
            {
                listing.Label("CustomWholesale_CustomDangerMultiplier".Translate(WeaponDangerUtility.PriceMultiplier(danger).ToString("0.##")));
                listing.Label("CustomWholesale_CustomDangerMinPrice".Translate(WeaponDangerUtility.MinimumPrice(danger).ToString()));
            }
            listing.Label("CustomWholesale_Relation".Translate(relation.ToString()));
            // The "0%" format multiplies by 100, so a multiplier of 0.9 shows as 90%.
            listing.Label("CustomWholesale_Discount".Translate(discount.ToString("0%")));
            listing.Label("CustomWholesale_DeliveryTime".Translate(Mathf.RoundToInt(CustomWholesaleMod.Settings.deliveryHours).ToString()));
            if (cooldownTicks > 0)
            {
                listing.Label("CustomWholesale_CustomCooldownRemaining".Translate(WholesaleUtility.TicksToHoursRounded(cooldownTicks).ToString()));
            }
            else
            {
                listing.Label("CustomWholesale_CustomCooldownReady".Translate());
            }

            // All five conditions must hold. invalidMessage reports only the first failing one, in
            // the order material, traits, quality, silver, cooldown, so a player short on silver
            // during a cooldown sees only the silver message.
            bool canOrder = stuffValid
                && traitsSupported
                && qualityValid
                && silver >= finalPrice
                && cooldownTicks <= 0;

            string invalidMessage = null;
            if (!stuffValid)
            {
                invalidMessage = "CustomWholesale_CustomNoStuff".Translate();
            }
            else if (!traitsSupported)
            {
                invalidMessage = "CustomWholesale_CustomTraitUnsupported".Translate();
            }
            else if (!qualityValid)
            {
                invalidMessage = "CustomWholesale_CustomDangerQualityRequired".Translate();
            }
            else if (silver < finalPrice)
            {
                invalidMessage = "CustomWholesale_CannotOrderSilver".Translate();
            }
            else if (cooldownTicks > 0)
            {
                invalidMessage = "CustomWholesale_CannotOrderCooldown".Translate();
            }

            // Closes the listing before the quantity controls, summary and button, which are drawn
            // in their own fixed rects outside it.
            listing.End();

            DrawCustomQuantityControls(quantityRect);
            DrawCustomOrderSummary(summaryRect, finalPrice, silver);

            bool clicked = Widgets.ButtonText(buttonRect, "CustomWholesale_ConfirmOrder".Translate());
            // A click on a valid order places it; a click on a blocked order shows only the
            // reason, as a rejection message.
            if (clicked && canOrder)
            {
                ConfirmCustomItemOrder(finalPrice, discount);
            }
            else if (clicked && invalidMessage != null)
            {
                Messages.Message(invalidMessage, MessageTypeDefOf.RejectInput, false);
            }

            // Whenever the order is blocked, the reason also stays visible above the button
            // without a click.
            if (!canOrder && invalidMessage != null)
            {
                Widgets.Label(messageRect, invalidMessage);
            }
        }

        /// <summary>
        /// Replaces the buttons with a lock label for restricted items and for orders with traits,
        /// forcing quantity to 1. Otherwise, four buttons step the quantity by 5 or 1 and the
        /// result is clamped, so 8 + 5 gives 10 and 3 - 5 gives 1.
        /// </summary>
        private void DrawCustomQuantityControls(Rect rect)
        {
            if (selectedItem != null && WeaponDangerUtility.IsRestricted(WeaponDangerUtility.DangerLevelFor(selectedItem.ThingDef)))
            {
                quantity = 1;
                Widgets.Label(rect, "CustomWholesale_CustomDangerQuantityLocked".Translate());
                return;
            }

            if (selectedWeaponTraits.Count > 0)
            {
                quantity = 1;
                Widgets.Label(rect, "CustomWholesale_CustomTraitQuantityLocked".Translate());
                return;
            }

            const int largeStep = 5;
            // The four buttons share the width less three 6-pixel gaps; a width of 250 gives (250
            // - 18) / 4 = 58 each.
            float buttonWidth = (rect.width - 18f) / 4f;

            Rect decreaseLarge = new Rect(rect.x, rect.y, buttonWidth, rect.height);
            Rect decreaseSmall = new Rect(decreaseLarge.xMax + 6f, rect.y, buttonWidth, rect.height);
            Rect increaseSmall = new Rect(decreaseSmall.xMax + 6f, rect.y, buttonWidth, rect.height);
            Rect increaseLarge = new Rect(increaseSmall.xMax + 6f, rect.y, buttonWidth, rect.height);

            if (Widgets.ButtonText(decreaseLarge, "CustomWholesale_DecreaseLarge".Translate(largeStep.ToString())))
            {
                quantity -= largeStep;
            }

            if (Widgets.ButtonText(decreaseSmall, "CustomWholesale_DecreaseSmall".Translate("1")))
            {
                quantity--;
            }

            if (Widgets.ButtonText(increaseSmall, "CustomWholesale_IncreaseSmall".Translate("1")))
            {
                quantity++;
            }

            if (Widgets.ButtonText(increaseLarge, "CustomWholesale_IncreaseLarge".Translate(largeStep.ToString())))
            {
                quantity += largeStep;
            }

            quantity = Mathf.Clamp(quantity, 1, EquipmentCustomizationPricing.MaxQuantity);
        }

        /// <summary>
        /// Draws quantity, final price and map silver as three 22-pixel lines spaced 24 pixels
        /// apart.
        /// </summary>
        private void DrawCustomOrderSummary(Rect rect, int price, int silver)
        {
            Widgets.Label(new Rect(rect.x, rect.y, rect.width, 22f), "CustomWholesale_Quantity".Translate(quantity.ToString()));
            Widgets.Label(new Rect(rect.x, rect.y + 24f, rect.width, 22f), "CustomWholesale_FinalPrice".Translate(price.ToString()));
            Widgets.Label(new Rect(rect.x, rect.y + 48f, rect.width, 22f), "CustomWholesale_AvailableSilver".Translate(silver.ToString()));
        }

        /// <summary>
        /// Builds one menu entry per category. Choosing one resets the scrolls and traits and
        /// selects the first item the faction offers in it, or clears the item and material when
        /// there is none.
        /// </summary>
        private void ShowCustomItemCategoryMenu()
        {
            List<FloatMenuOption> options = new List<FloatMenuOption>();
            for (int i = 0; i < EquipmentCustomizationCategories.Options.Count; i++)
            {
                EquipmentCustomizationCategoryOption category = EquipmentCustomizationCategories.Options[i];
                // Copied into locals inside the loop body, so each delegate captures its own
                // category id and label.
                string categoryId = category.id;
                string label = category.Label;
                options.Add(new FloatMenuOption(label, delegate
                {
                    selectedCategory = categoryId;
                    itemScroll = Vector2.zero;
                    stuffScroll = Vector2.zero;
                    traitScroll = Vector2.zero;
                    selectedWeaponTraits.Clear();

                    var items = EquipmentCustomizationCatalog.AvailableItemsForCategory(selectedCategory, selectedFaction);
                    if (items.Count > 0)
                    {
                        SetSelectedItem(items[0]);
                    }
                    else
                    {
                        selectedItem = null;
                        selectedStuff = null;
                    }
                }));
            }

            Find.WindowStack.Add(new FloatMenu(options));
        }

        /// <summary>
        /// Offers only the qualities passed in, which DrawCustomOrder takes from the selected
        /// faction; each delegate captures its own per-iteration quality.
        /// </summary>
        private void ShowQualityMenu(List<QualityCategory> qualities)
        {
            List<FloatMenuOption> options = new List<FloatMenuOption>();
            for (int i = 0; i < qualities.Count; i++)
            {
                QualityCategory quality = qualities[i];
                options.Add(new FloatMenuOption(EquipmentCustomizationUtility.QualityLabel(quality), delegate
                {
                    selectedQuality = quality;
                }));
            }

            Find.WindowStack.Add(new FloatMenu(options));
        }

        /// <summary>
        /// Keeps selectedItem inside the list. An empty list clears both the item and the material,
        /// and a null or missing item is replaced by the first entry through SetSelectedItem, which
        /// also resets material and traits.
        /// </summary>
        private void EnsureSelectedItemInCategory(List<CustomItemOption> items)
        {
            if (items.Count == 0)
            {
                selectedItem = null;
                selectedStuff = null;
                return;
            }

            if (selectedItem == null || !items.Contains(selectedItem))
            {
                SetSelectedItem(items[0]);
            }
        }

        /// <summary>
        /// Keeps selectedStuff among the listed materials, defaulting to the first. Items not made
        /// from stuff, and empty lists, leave it null.
        /// </summary>
        private void EnsureSelectedStuff(List<ThingDef> stuffs)
        {
            if (!selectedItem.MadeFromStuff)
            {
                selectedStuff = null;
                return;
            }

            if (stuffs.Count == 0)
            {
                selectedStuff = null;
                return;
            }

            if (selectedStuff == null || !stuffs.Contains(selectedStuff))
            {
                selectedStuff = stuffs[0];
            }
        }

        /// <summary>
        /// Every item change passes through here: it clears the material and traits and rewinds
        /// their lists, then defaults the material to the first one available for items made from
        /// stuff. Clearing the traits keeps traits chosen for one weapon from carrying over to
        /// another.
        /// </summary>
        private void SetSelectedItem(CustomItemOption item)
        {
            selectedItem = item;
            stuffScroll = Vector2.zero;
            traitScroll = Vector2.zero;
            selectedStuff = null;
            selectedWeaponTraits.Clear();

            if (selectedItem != null && selectedItem.MadeFromStuff)
            {
                var stuffs = selectedItem.AvailableStuff;
                if (stuffs.Count > 0)
                {
                    selectedStuff = stuffs[0];
                }
            }
        }

        /// <summary>
        /// Checks quality again, takes the silver with TrySpendSilver, builds a WholesaleOrder from
        /// the current selection and queues it on the game component, then reports the order and
        /// closes the window. A failed quality check or silver spend stops before anything is
        /// queued.
        /// </summary>
        private void ConfirmCustomItemOrder(int price, float discount)
        {
            WeaponDangerLevel danger = WeaponDangerUtility.DangerLevelFor(selectedItem != null ? selectedItem.ThingDef : null);
            if (!WeaponDangerUtility.QualityAllowed(danger, selectedQuality))
            {
                Messages.Message("CustomWholesale_CustomDangerQualityRequired".Translate(), MessageTypeDefOf.RejectInput, false);
                return;
            }

            if (!SilverUtility.TrySpendSilver(map, price))
            {
                Messages.Message("CustomWholesale_CannotOrderSilver".Translate(), MessageTypeDefOf.RejectInput, false);
                return;
            }

            // Delivery is the current game tick plus the configured hours; at 2500 ticks per
            // in-game hour, 24 hours adds 60000 ticks.
            int deliveryTick = Find.TickManager.TicksGame + Mathf.RoundToInt(CustomWholesaleMod.Settings.deliveryHours * GenDate.TicksPerHour);
            ThingDef deliveryThingDef = WeaponTraitCustomizationUtility.DeliveryThingDef(selectedItem.ThingDef, selectedWeaponTraits);
            if (deliveryThingDef == null)
            {
                Messages.Message("CustomWholesale_CustomTraitUnsupported".Translate(), MessageTypeDefOf.RejectInput, false);
                return;
            }
            WholesaleOrder order = new WholesaleOrder();
            order.orderKind = WholesaleOrderKind.CustomItem;
            order.faction = selectedFaction;
            // Defs are stored by defName, and the delivered def comes from DeliveryThingDef, so it
            // may differ from the def of the selected item when traits are chosen.
            order.thingDefName = deliveryThingDef.defName;
            order.stuffDefName = selectedStuff != null ? selectedStuff.defName : null;
            order.qualityCategory = selectedQuality.ToString();
            order.weaponTraitDefNames = selectedWeaponTraits.Select(trait => trait.defName).ToList();
            // Applies the same rule as the quantity lock, so trait orders and restricted items
            // always deliver 1.
            order.quantity = selectedWeaponTraits.Count > 0 || WeaponDangerUtility.IsRestricted(danger) ? 1 : quantity;
            order.pricePaid = price;
            order.discountMultiplier = discount;
            order.deliveryTick = deliveryTick;
            order.mapTile = map.Tile;

            // The order goes to the shared game component; the window keeps no reference to it
            // after closing.
            var comp = GameComponent_CustomWholesale.Get();
            comp.AddOrder(order);

            Messages.Message(
                "CustomWholesale_CustomOrderPlaced".Translate(
                    selectedFaction.Name,
                    EquipmentCustomizationUtility.OrderLabel(selectedItem.ThingDef, selectedStuff, selectedQuality, selectedWeaponTraits),
                    order.quantity.ToString()),
                MessageTypeDefOf.PositiveEvent,
                false);

            Close(true);
        }
    }
}
