/*
 * Draws a three-column ordering window opened from a comms console: a faction list, a
 * category-filtered resource list and an order panel that prices the chosen quantity. The choices
 * live in selectedFaction, selectedCategory, selectedResource and quantity. DoWindowContents reads
 * these fields on every frame, and the click handlers rewrite them. The order panel gets the
 * discounted price from WholesalePricing, counts silver on the console's map and reads the faction
 * cooldown from GameComponent_CustomWholesale. ConfirmOrder spends the silver, queues a
 * WholesaleOrder with that component for later drop-pod delivery, then closes the window.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace CustomWholesale
{
    public class Dialog_WholesaleOrder : Window
    {
        private readonly Building_CommsConsole console;
        private readonly Pawn pawn;
        /// <summary>
        /// Taken from the console when the window is built; silver is counted and spent on this
        /// map, and its tile is stored on the order as the delivery target.
        /// </summary>
        private readonly Map map;

        private Vector2 factionScroll;
        private Vector2 resourceScroll;

        /// <summary>
        /// selectedResource can be null when the current category has no resources, and quantity is
        /// then 0; DrawOrder refuses to order in that state.
        /// </summary>
        private Faction selectedFaction;
        private WholesaleResource selectedResource;
        /// <summary>
        /// Category id passed to WholesaleCatalog and WholesaleCategories.LabelFor; the window
        /// starts on "All".
        /// </summary>
        private string selectedCategory = WholesaleCategories.All;
        private int quantity;

        public override Vector2 InitialSize
        {
            get { return new Vector2(820f, 560f); }
        }

        /// <summary>
        /// Preselects the first available faction and the first resource in "All", with quantity at
        /// that resource's minimum, so the order panel shows a priced order on first draw. If
        /// either list is empty the field stays null and DrawOrder shows a cannot-order message
        /// instead.
        /// </summary>
        public Dialog_WholesaleOrder(Building_CommsConsole console, Pawn pawn)
        {
            this.console = console;
            this.pawn = pawn;
            this.map = console.Map;

            this.doCloseX = true;
            this.absorbInputAroundWindow = true;
            // The game stays paused while this window is open.
            this.forcePause = true;
            this.closeOnClickedOutside = false;

            List<Faction> factions = WholesaleUtility.GetAvailableFactions();
            if (factions.Count > 0)
            {
                this.selectedFaction = factions[0];
            }

            List<WholesaleResource> resources = WholesaleCatalog.AvailableResourcesForCategory(selectedCategory);
            if (resources.Count > 0)
            {
                this.selectedResource = resources[0];
                this.quantity = this.selectedResource.minQuantity;
            }
        }

        /// <summary>
        /// Splits the area below the title into three columns: fixed 240 and 210 widths, and the
        /// remainder minus two 10px gaps for the order panel. For example, a 784-wide inRect gives
        /// the right column 784 - 240 - 210 - 20 = 314.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Rect titleRect = new Rect(0f, 0f, inRect.width, 34f);
            Widgets.Label(titleRect, "CustomWholesale_WindowTitle".Translate());

            Text.Font = GameFont.Small;

            Rect contentRect = new Rect(0f, 44f, inRect.width, inRect.height - 44f);
            float gap = 10f;
            float leftWidth = 240f;
            float middleWidth = 210f;
            float rightWidth = contentRect.width - leftWidth - middleWidth - gap * 2f;

            Rect leftRect = new Rect(contentRect.x, contentRect.y, leftWidth, contentRect.height);
            Rect middleRect = new Rect(leftRect.xMax + gap, contentRect.y, middleWidth, contentRect.height);
            Rect rightRect = new Rect(middleRect.xMax + gap, contentRect.y, rightWidth, contentRect.height);

            // Resources are drawn before the order panel, so the panel prices the selection that
            // EnsureSelectedResourceInCategory has already corrected this frame.
            DrawFactions(leftRect);
            DrawResources(middleRect);
            DrawOrder(rightRect);
        }

        private void DrawFactions(Rect rect)
        {
            Widgets.DrawMenuSection(rect);
            Rect innerRect = rect.ContractedBy(8f);

            Rect labelRect = new Rect(innerRect.x, innerRect.y, innerRect.width, 24f);
            Widgets.Label(labelRect, "CustomWholesale_Factions".Translate());

            // The faction list is fetched again on every frame rather than cached.
            List<Faction> factions = WholesaleUtility.GetAvailableFactions();
            Rect scrollRect = new Rect(innerRect.x, innerRect.y + 30f, innerRect.width, innerRect.height - 30f);

            if (factions.Count == 0)
            {
                Widgets.Label(scrollRect, "CustomWholesale_NoFaction".Translate());
                return;
            }

            float rowHeight = 46f;
            // Made 16px narrower than the scroll area to leave room for the vertical scrollbar;
            // its height of count times row height sets the scroll range.
            Rect viewRect = new Rect(0f, 0f, scrollRect.width - 16f, factions.Count * rowHeight);

            Widgets.BeginScrollView(scrollRect, ref factionScroll, viewRect);

            for (int i = 0; i < factions.Count; i++)
            {
                Faction faction = factions[i];
                // Rows are 4px shorter than their 46px slot, leaving a gap between highlights.
                Rect rowRect = new Rect(0f, i * rowHeight, viewRect.width, rowHeight - 4f);

                if (faction == selectedFaction)
                {
                    Widgets.DrawHighlightSelected(rowRect);
                }
                else if (Mouse.IsOver(rowRect))
                {
                    Widgets.DrawHighlight(rowRect);
                }

                int relation = WholesaleUtility.GetRelation(faction);
                string label = faction.Name + "\n" + "CustomWholesale_Relation".Translate(relation.ToString());
                Widgets.Label(rowRect.ContractedBy(4f), label);

                // An invisible button over the whole row makes any click on it select the faction;
                // the label is drawn underneath first.
                if (Widgets.ButtonInvisible(rowRect))
                {
                    selectedFaction = faction;
                }
            }

            Widgets.EndScrollView();
        }

        private void DrawResources(Rect rect)
        {
            Widgets.DrawMenuSection(rect);
            Rect innerRect = rect.ContractedBy(8f);

            Rect labelRect = new Rect(innerRect.x, innerRect.y, innerRect.width, 24f);
            Widgets.Label(labelRect, "CustomWholesale_Resources".Translate());

            Rect categoryButtonRect = new Rect(innerRect.x, innerRect.y + 28f, innerRect.width, 30f);
            if (Widgets.ButtonText(
                categoryButtonRect,
                "CustomWholesale_Category".Translate() + ": " + WholesaleCategories.LabelFor(selectedCategory)))
            {
                ShowCategoryMenu();
            }

            List<WholesaleResource> resources =
                WholesaleCatalog.AvailableResourcesForCategory(selectedCategory);

            // Runs every frame before the list is drawn, so selectedResource is either an item of
            // the shown list or null with quantity 0.
            EnsureSelectedResourceInCategory(resources);

            Rect scrollRect = new Rect(
                innerRect.x,
                innerRect.y + 66f,
                innerRect.width,
                innerRect.height - 66f
            );

            if (resources.Count == 0)
            {
                Widgets.Label(scrollRect, "CustomWholesale_NoResource".Translate());
                return;
            }

            float rowHeight = 58f;
            // Same scroll setup as the faction list, with 58px rows.
            Rect viewRect = new Rect(0f, 0f, scrollRect.width - 16f, resources.Count * rowHeight);

            Widgets.BeginScrollView(scrollRect, ref resourceScroll, viewRect);

            for (int i = 0; i < resources.Count; i++)
            {
                WholesaleResource resource = resources[i];
                Rect rowRect = new Rect(0f, i * rowHeight, viewRect.width, rowHeight - 6f);

                if (resource == selectedResource)
                {
                    Widgets.DrawHighlightSelected(rowRect);
                }
                else if (Mouse.IsOver(rowRect))
                {
                    Widgets.DrawHighlight(rowRect);
                }

                Rect inner = rowRect.ContractedBy(6f);
                Rect titleRect = new Rect(inner.x, inner.y, inner.width, 22f);
                Rect statsRect = new Rect(inner.x, inner.y + 24f, inner.width, 22f);

                Widgets.Label(titleRect, resource.Label);
                Widgets.Label(statsRect, "CustomWholesale_MinQuantity".Translate(resource.minQuantity.ToString()));

                if (Widgets.ButtonInvisible(rowRect))
                {
                    selectedResource = resource;
                    // Switching resource only raises quantity when it falls below the new minimum.
                    // For example, 300 stays 300 when the new minimum is 100, but becomes 500 if
                    // the minimum is 500. The upper bound is applied in DrawQuantityControls.
                    if (quantity < selectedResource.minQuantity)
                    {
                        quantity = selectedResource.minQuantity;
                    }
                }
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Builds one float-menu entry per category. Choosing an entry switches the category,
        /// scrolls the list back to the top, and selects the category's first resource at its
        /// minimum quantity, or clears the selection when the category is empty.
        /// </summary>
        private void ShowCategoryMenu()
        {
            List<FloatMenuOption> options = new List<FloatMenuOption>();

            for (int i = 0; i < WholesaleCategories.Options.Count; i++)
            {
                WholesaleCategoryOption option = WholesaleCategories.Options[i];
                // Copied into locals declared inside the loop body, so each lambda captures its
                // own category id and label.
                string categoryId = option.id;
                string label = option.Label;

                options.Add(new FloatMenuOption(label, () =>
                {
                    selectedCategory = categoryId;
                    resourceScroll = Vector2.zero;

                    List<WholesaleResource> resources =
                        WholesaleCatalog.AvailableResourcesForCategory(selectedCategory);

                    if (resources.Count > 0)
                    {
                        selectedResource = resources[0];
                        quantity = selectedResource.minQuantity;
                    }
                    else
                    {
                        selectedResource = null;
                        quantity = 0;
                    }
                }));
            }

            Find.WindowStack.Add(new FloatMenu(options));
        }

        /// <summary>
        /// Keeps the selection consistent with the list drawn this frame. An empty list clears it.
        /// A selection that is missing or absent from the list is replaced by the first resource,
        /// and quantity is reset to that resource's minimum.
        /// </summary>
        private void EnsureSelectedResourceInCategory(List<WholesaleResource> resources)
        {
            if (resources.Count == 0)
            {
                selectedResource = null;
                quantity = 0;
                return;
            }

            if (selectedResource == null || !resources.Contains(selectedResource))
            {
                selectedResource = resources[0];
                quantity = selectedResource.minQuantity;
            }
        }

        /// <summary>
        /// Shows the order summary, quantity buttons and confirm button. It needs a faction and a
        /// resource with a resolved ThingDef. Price, discount, silver and cooldown are recomputed
        /// on every frame.
        /// </summary>
        private void DrawOrder(Rect rect)
        {
            Widgets.DrawMenuSection(rect);
            Rect innerRect = rect.ContractedBy(8f);

            Rect labelRect = new Rect(innerRect.x, innerRect.y, innerRect.width, 24f);
            Widgets.Label(labelRect, "CustomWholesale_Order".Translate());

            Rect contentRect = new Rect(innerRect.x, innerRect.y + 30f, innerRect.width, innerRect.height - 30f);

            Listing_Standard listing = new Listing_Standard();
            listing.Begin(contentRect);

            // Each early exit calls listing.End so it stays paired with Begin.
            if (selectedFaction == null)
            {
                listing.Label("CustomWholesale_CannotOrderNoFaction".Translate());
                listing.End();
                return;
            }

            // A resource whose ThingDef is missing also blocks ordering, because both the price
            // and the base-price line read it.
            if (selectedResource == null || selectedResource.ThingDef == null)
            {
                listing.Label("CustomWholesale_CannotOrderNoResource".Translate());
                listing.End();
                return;
            }

            // Lifts quantity to the resource minimum before it is used for pricing.
            quantity = Mathf.Max(quantity, selectedResource.minQuantity);

            int relation = WholesaleUtility.GetRelation(selectedFaction);
            // The discount multiplier depends on goodwill and the resource's MinDiscount. The
            // price combines the def, quantity, that multiplier and the resource's own
            // priceMultiplier.
            float discount = WholesalePricing.GetDiscountMultiplier(relation, selectedResource.MinDiscount);
            int finalPrice = WholesalePricing.CalculatePrice(selectedResource.ThingDef, quantity, discount, selectedResource.priceMultiplier);
            int silver = SilverUtility.CountSilver(map);
            GameComponent_CustomWholesale component = GameComponent_CustomWholesale.Get();
            int cooldownTicks = component.GetCooldownTicks(selectedFaction);

            listing.Label(selectedFaction.Name);
            listing.Label(selectedResource.Label);
            listing.GapLine();

            listing.Label("CustomWholesale_BasePrice".Translate(selectedResource.ThingDef.BaseMarketValue.ToStringMoney()));
            // The multiplier line is shown only when the resource is marked up above 1.
            if (selectedResource.priceMultiplier > 1f)
            {
                listing.Label("CustomWholesale_PriceMultiplier".Translate(selectedResource.priceMultiplier.ToString("0.##")));
            }
            listing.Label("CustomWholesale_MinQuantity".Translate(selectedResource.minQuantity.ToString()));
            listing.Label("CustomWholesale_Relation".Translate(relation.ToString()));
            listing.Label("CustomWholesale_Discount".Translate(discount.ToString("0%")));
            listing.Label("CustomWholesale_DeliveryTime".Translate(
                Mathf.RoundToInt(CustomWholesaleMod.Settings.deliveryHours).ToString()));

            if (cooldownTicks > 0)
            {
                // The remaining cooldown is shown in rounded hours rather than ticks.
                listing.Label("CustomWholesale_CooldownRemaining".Translate(
                    WholesaleUtility.TicksToHoursRounded(cooldownTicks).ToString()
                ));
            }
            else
            {
                listing.Label("CustomWholesale_CooldownReady".Translate());
            }

            listing.GapLine();

            // The 32px row from the listing holds the four step buttons.
            Rect quantityRect = listing.GetRect(32f);
            DrawQuantityControls(quantityRect);

            listing.Label("CustomWholesale_Quantity".Translate(quantity.ToString()));
            listing.Label("CustomWholesale_FinalPrice".Translate(finalPrice.ToString()));
            listing.Label("CustomWholesale_AvailableSilver".Translate(silver.ToString()));

            listing.Gap();

            // Ordering needs enough silver on this map and no remaining cooldown for the selected
            // faction.
            bool canOrder = silver >= finalPrice && cooldownTicks <= 0;

            string reason = null;

            // Silver is tested first, so its message wins when both conditions fail.
            if (silver < finalPrice)
            {
                reason = "CustomWholesale_CannotOrderSilver".Translate();
            }
            else if (cooldownTicks > 0)
            {
                reason = "CustomWholesale_CannotOrderCooldown".Translate();
            }

            // A false GUI.enabled draws the button greyed out. It is set back to true straight
            // away so that later widgets stay interactive.
            GUI.enabled = canOrder;
            bool clicked = listing.ButtonText("CustomWholesale_ConfirmOrder".Translate());
            GUI.enabled = true;

            // canOrder is checked again alongside the click before ConfirmOrder runs.
            if (clicked && canOrder)
            {
                ConfirmOrder(finalPrice, discount);
            }

            if (!canOrder && reason != null)
            {
                listing.Label(reason);
            }

            listing.End();
        }

        /// <summary>
        /// Four buttons step quantity by step and by five times step, and the result is clamped to
        /// the resource's range. With step 10, min 50 and max 500: at 50, pressing -50 gives 0,
        /// which clamps to 50; at 480, pressing +50 gives 530, which clamps to 500.
        /// </summary>
        private void DrawQuantityControls(Rect rect)
        {
            int smallStep = selectedResource.step;
            int largeStep = smallStep * 5;

            // Four equal buttons share the width after three 6px gaps, which total 18.
            float buttonWidth = (rect.width - 18f) / 4f;

            Rect decreaseLarge = new Rect(rect.x, rect.y, buttonWidth, rect.height);
            Rect decreaseSmall = new Rect(decreaseLarge.xMax + 6f, rect.y, buttonWidth, rect.height);
            Rect increaseSmall = new Rect(decreaseSmall.xMax + 6f, rect.y, buttonWidth, rect.height);
            Rect increaseLarge = new Rect(increaseSmall.xMax + 6f, rect.y, buttonWidth, rect.height);

            if (Widgets.ButtonText(decreaseLarge, "CustomWholesale_DecreaseLarge".Translate(largeStep.ToString())))
            {
                quantity -= largeStep;
            }

            if (Widgets.ButtonText(decreaseSmall, "CustomWholesale_DecreaseSmall".Translate(smallStep.ToString())))
            {
                quantity -= smallStep;
            }

            if (Widgets.ButtonText(increaseSmall, "CustomWholesale_IncreaseSmall".Translate(smallStep.ToString())))
            {
                quantity += smallStep;
            }

            if (Widgets.ButtonText(increaseLarge, "CustomWholesale_IncreaseLarge".Translate(largeStep.ToString())))
            {
                quantity += largeStep;
            }

            // The clamp runs every frame, not just after a press, so quantity is always inside the
            // resource's minimum and maximum once these controls are drawn.
            quantity = Mathf.Clamp(quantity, selectedResource.minQuantity, selectedResource.maxQuantity);
        }

        /// <summary>
        /// Spends the silver, then queues an order due after the configured delivery hours at this
        /// map's tile, reports it and closes the window.
        /// </summary>
        private void ConfirmOrder(int price, float discount)
        {
            // Silver is spent before the order is built. If spending fails, a rejection message is
            // shown, nothing is queued and the window stays open.
            if (!SilverUtility.TrySpendSilver(map, price))
            {
                Messages.Message(
                    "CustomWholesale_CannotOrderSilver".Translate(),
                    MessageTypeDefOf.RejectInput,
                    false
                );
                return;
            }

            // Converts hours to ticks; for example, 6 hours at RimWorld's 2500 ticks per hour is
            // 15000 ticks after the current game tick.
            int deliveryDelayTicks = Mathf.RoundToInt(CustomWholesaleMod.Settings.deliveryHours * GenDate.TicksPerHour);

            int deliveryTick =
                Find.TickManager.TicksGame
                + deliveryDelayTicks;

            // orderKind is left unset, so delivery takes the plain-resource path and AddOrder
            // stamps the regular faction cooldown.
            WholesaleOrder order = new WholesaleOrder
            {
                faction = selectedFaction,
                thingDefName = selectedResource.thingDefName,
                quantity = quantity,
                pricePaid = price,
                discountMultiplier = discount,
                deliveryTick = deliveryTick,
                mapTile = map.Tile
            };

            GameComponent_CustomWholesale component = GameComponent_CustomWholesale.Get();

            // AddOrder also records the current tick for this faction, which starts the cooldown
            // DrawOrder checks.
            component.AddOrder(order);

            Messages.Message(
                "CustomWholesale_OrderPlaced".Translate(
                    selectedFaction.Name,
                    selectedResource.Label,
                    quantity.ToString()
                ),
                MessageTypeDefOf.PositiveEvent,
                false
            );

            Close();
        }
    }
}
