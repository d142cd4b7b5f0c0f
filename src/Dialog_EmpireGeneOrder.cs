/*
 * A modal window lets the player choose a gene category from the shared catalog, adjust a quantity
 * and buy a delayed genepack delivery from the given faction. Each frame DoWindowContents splits
 * the area into a scrolling category list on the left and an order panel on the right. Both panels
 * read and write selectedCategory and quantity, which persist between frames. The order panel
 * recomputes relation, discount, price, map silver and cooldown on every draw and gates the
 * confirm button on them. ConfirmGeneOrder then spends the silver, queues a WholesaleOrder with
 * the game component and closes the window.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace CustomWholesale
{
    public class Dialog_EmpireGeneOrder : Window
    {
        private readonly Building_CommsConsole console;
        private readonly Pawn pawn;
        /// <summary>
        /// Taken from the console at construction; silver is counted and spent on this map, and its
        /// tile is stored on the order.
        /// </summary>
        private readonly Map map;
        private readonly Faction empire;

        /// <summary>
        /// Scroll offset kept as a field so the category list keeps its position across frames.
        /// </summary>
        private Vector2 categoryScroll;
        /// <summary>
        /// Stays null when the catalog is empty; DrawGeneOrder then shows a message and returns
        /// before the quantity controls are drawn.
        /// </summary>
        private EmpireGeneCategory selectedCategory;
        /// <summary>
        /// Reset to the category's minimum on every selection and clamped into the category's
        /// min..max range before pricing and after button presses.
        /// </summary>
        private int quantity;

        public override Vector2 InitialSize => new Vector2(720f, 500f);

        public Dialog_EmpireGeneOrder(Building_CommsConsole console, Pawn pawn, Faction empire)
        {
            this.console = console;
            this.pawn = pawn;
            this.empire = empire;
            map = console.Map;
            // The game is paused and input outside the window is blocked; clicking outside does
            // not close it, so it closes by the X or after a successful order.
            doCloseX = true;
            absorbInputAroundWindow = true;
            forcePause = true;
            closeOnClickedOutside = false;

            // The first category is preselected so the order panel starts filled; with an empty
            // catalog selectedCategory stays null and quantity stays 0.
            var categories = EmpireGeneCatalog.AvailableCategories;
            if (categories.Count > 0)
            {
                selectedCategory = categories[0];
                quantity = selectedCategory.minQuantity;
            }
        }

        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0f, 0f, inRect.width, 34f), "CustomWholesale_GeneWindowTitle".Translate());

            Text.Font = GameFont.Small;

            // Content begins below the 34px title plus a 10px gap; the left column is fixed at
            // 300px and the right one gets the rest minus the gap, e.g. a 684px inner width leaves
            // 374px.
            var content = new Rect(0f, 44f, inRect.width, inRect.height - 44f);
            var gap = 10f;
            var leftWidth = 300f;

            var leftRect = new Rect(content.x, content.y, leftWidth, content.height);
            var rightRect = new Rect(
                leftRect.xMax + gap,
                content.y,
                content.width - leftWidth - gap,
                content.height);

            DrawGeneCategories(leftRect);
            DrawGeneOrder(rightRect);
        }

        private void DrawGeneCategories(Rect rect)
        {
            Widgets.DrawMenuSection(rect);
            var inner = rect.ContractedBy(8f);

            Widgets.Label(new Rect(inner.x, inner.y, inner.width, 24f), "CustomWholesale_GeneCategories".Translate());

            var categories = EmpireGeneCatalog.AvailableCategories;
            var listRect = new Rect(
                inner.x,
                inner.y + 30f,
                inner.width,
                inner.height - 30f);

            if (categories.Count == 0)
            {
                Widgets.Label(listRect, "CustomWholesale_GeneNoCategory".Translate());
                return;
            }

            var rowHeight = 62f;
            // Width leaves 16px for the scrollbar; height is one 62px row per category, e.g. 5
            // categories give a 310px view.
            var viewRect = new Rect(0f, 0f, listRect.width - 16f, categories.Count * rowHeight);

            Widgets.BeginScrollView(listRect, ref categoryScroll, viewRect);

            for (var i = 0; i < categories.Count; i++)
            {
                var category = categories[i];
                // Each row is drawn 56px tall, leaving a 6px gap before the next.
                var row = new Rect(0f, i * rowHeight, viewRect.width, rowHeight - 6f);

                if (category == selectedCategory)
                {
                    Widgets.DrawHighlightSelected(row);
                }
                else if (Mouse.IsOver(row))
                {
                    Widgets.DrawHighlight(row);
                }

                var rowInner = row.ContractedBy(6f);
                Widgets.Label(new Rect(rowInner.x, rowInner.y, rowInner.width, 22f), category.Label);
                Widgets.Label(
                    new Rect(rowInner.x, rowInner.y + 24f, rowInner.width, 22f),
                    "CustomWholesale_GenePoolCount".Translate(category.AvailableGenes.Count.ToString()));

                // Clicking any row, including the current one, selects it and resets the quantity
                // to that category's minimum.
                if (Widgets.ButtonInvisible(row))
                {
                    selectedCategory = category;
                    quantity = selectedCategory.minQuantity;
                }
            }

            Widgets.EndScrollView();
        }

        private void DrawGeneOrder(Rect rect)
        {
            Widgets.DrawMenuSection(rect);
            var inner = rect.ContractedBy(8f);

            Widgets.Label(new Rect(inner.x, inner.y, inner.width, 24f), "CustomWholesale_Order".Translate());

            // The layout is stacked upward from the bottom: the button, then the cooldown or
            // blocked-reason line, a 72px summary, the 32px quantity buttons, and the listing gets
            // whatever height remains below the header.
            var buttonRect = new Rect(inner.x, inner.yMax - 40f, inner.width, 34f);
            var cooldownRect = new Rect(inner.x, buttonRect.y - 24f, inner.width, 22f);
            var summaryRect = new Rect(inner.x, cooldownRect.y - 76f, inner.width, 72f);
            var controlsRect = new Rect(inner.x, summaryRect.y - 38f, inner.width, 32f);
            var contentRect = new Rect(
                inner.x,
                inner.y + 30f,
                inner.width,
                controlsRect.y - inner.y - 38f);

            var listing = new Listing_Standard();
            listing.Begin(contentRect);

            if (selectedCategory == null)
            {
                listing.Label("CustomWholesale_GeneNoCategory".Translate());
                listing.End();
                return;
            }

            // Clamping before pricing keeps the price within the current category's bounds.
            quantity = Mathf.Clamp(quantity, selectedCategory.minQuantity, selectedCategory.maxQuantity);

            var relation = WholesaleUtility.GetRelation(empire);
            // The multiplier depends on the relation and the category's minDiscount; it is shown
            // with the "0%" format, which multiplies by 100, so 0.85 displays as 85%.
            var discount = WholesalePricing.GetDiscountMultiplier(relation, selectedCategory.minDiscount);
            var price = selectedCategory.CalculatePrice(quantity, discount);
            var silver = SilverUtility.CountSilver(map);
            var component = GameComponent_CustomWholesale.Get();
            // Remaining cooldown ticks for this faction; any positive value blocks ordering.
            var cooldown = component.GetCooldownTicks(empire);

            listing.Label(empire.Name);
            listing.Label(selectedCategory.Label);
            listing.GapLine();
            listing.Label("CustomWholesale_GenePackDescription".Translate());
            listing.Label("CustomWholesale_GeneBasePrice".Translate(selectedCategory.basePrice.ToString()));

            listing.Label("CustomWholesale_GenePoolCount".Translate(selectedCategory.AvailableGenes.Count.ToString()));
            listing.Label("CustomWholesale_Relation".Translate(relation.ToString()));
            listing.Label("CustomWholesale_Discount".Translate(discount.ToString("0%")));
            listing.Label(
                "CustomWholesale_DeliveryTime".Translate(
                    Mathf.RoundToInt(CustomWholesaleMod.Settings.deliveryHours).ToString()));

            if (cooldown > 0)
            {
                listing.Label(
                    "CustomWholesale_CooldownRemaining".Translate(
                        WholesaleUtility.TicksToHoursRounded(cooldown).ToString()));
            }
            else
            {
                listing.Label("CustomWholesale_CooldownReady".Translate());
            }

            // Ordering needs enough silver, a non-empty gene pool and no cooldown.
            var hasRequiredSilver = silver >= price;
            var canOrder = hasRequiredSilver
                && selectedCategory.AvailableGenes.Count > 0
                && cooldown <= 0;

            // The silver reason takes precedence over cooldown; when only the gene pool is empty
            // no reason is set, so a click produces no message.
            string blockedReason = null;

            if (!hasRequiredSilver)
            {
                blockedReason = "CustomWholesale_CannotOrderSilver".Translate();
            }
            else if (cooldown > 0)
            {
                blockedReason = "CustomWholesale_CannotOrderCooldown".Translate();
            }

            // The listing is ended before the controls and summary are drawn in their own rects
            // outside it.
            listing.End();

            DrawGeneQuantityControls(controlsRect);
            DrawGeneOrderSummary(summaryRect, price, silver);

            var confirmed = Widgets.ButtonText(
                buttonRect,
                "CustomWholesale_ConfirmOrder".Translate());

            // ConfirmGeneOrder receives the price and discount computed earlier in this frame.
            if (confirmed && canOrder)
            {
                ConfirmGeneOrder(price, discount);
            }
            else if (confirmed && blockedReason != null)
            {
                Messages.Message(blockedReason, MessageTypeDefOf.RejectInput, false);
            }

            // The reason is shown in the cooldown slot above the button.
            if (!canOrder && blockedReason != null)
            {
                Widgets.Label(cooldownRect, blockedReason);
            }
        }

        private void DrawGeneOrderSummary(Rect rect, int price, int silver)
        {
            var line1 = new Rect(rect.x, rect.y, rect.width, 22f);
            var line2 = new Rect(rect.x, rect.y + 24f, rect.width, 22f);
            var line3 = new Rect(rect.x, rect.y + 48f, rect.width, 22f);

            Widgets.Label(line1, "CustomWholesale_Quantity".Translate(quantity.ToString()));
            Widgets.Label(line2, "CustomWholesale_FinalPrice".Translate(price.ToString()));
            Widgets.Label(line3, "CustomWholesale_AvailableSilver".Translate(silver.ToString()));
        }

        private void DrawGeneQuantityControls(Rect rect)
        {
            var step = selectedCategory.step;
            // The large step is five small steps, e.g. a step of 2 gives buttons for 10.
            var largeStep = step * 5;

            // Four equal buttons share the width after three 6px gaps (18px in total).
            var buttonWidth = (rect.width - 18f) / 4f;

            var decreaseLarge = new Rect(
                rect.x,
                rect.y,
                buttonWidth,
                rect.height);

            var decreaseSmall = new Rect(
                decreaseLarge.xMax + 6f,
                rect.y,
                buttonWidth,
                rect.height);

            var increaseSmall = new Rect(
                decreaseSmall.xMax + 6f,
                rect.y,
                buttonWidth,
                rect.height);

            var increaseLarge = new Rect(
                increaseSmall.xMax + 6f,
                rect.y,
                buttonWidth,
                rect.height);

            if (Widgets.ButtonText(
                decreaseLarge,
                "CustomWholesale_DecreaseLarge".Translate(largeStep.ToString())))
            {
                quantity -= largeStep;
            }

            if (Widgets.ButtonText(
                decreaseSmall,
                "CustomWholesale_DecreaseSmall".Translate(step.ToString())))
            {
                quantity -= step;
            }

            if (Widgets.ButtonText(
                increaseSmall,
                "CustomWholesale_IncreaseSmall".Translate(step.ToString())))
            {
                quantity += step;
            }

            if (Widgets.ButtonText(
                increaseLarge,
                "CustomWholesale_IncreaseLarge".Translate(largeStep.ToString())))
            {
                quantity += largeStep;
            }

            // A single clamp after all buttons keeps the quantity in range, e.g. min 1, max 20 and
            // quantity 18 plus a large step of 10 gives 20.
            quantity = Mathf.Clamp(quantity, selectedCategory.minQuantity, selectedCategory.maxQuantity);
        }

        private void ConfirmGeneOrder(int price, float discount)
        {
            // Spending is the final silver check; on failure a message is shown, no order is
            // queued and the window stays open.
            if (!SilverUtility.TrySpendSilver(map, price))
            {
                Messages.Message(
                    "CustomWholesale_CannotOrderSilver".Translate(),
                    MessageTypeDefOf.RejectInput,
                    false);
                return;
            }

            // The due tick is the current game tick plus the configured hours in ticks, e.g. 24
            // hours × 2500 ticks per hour gives 60000 ticks ahead.
            var deliveryTick =
                Find.TickManager.TicksGame +
                Mathf.RoundToInt(CustomWholesaleMod.Settings.deliveryHours * GenDate.TicksPerHour);

            // The category is stored by its id and the map by its tile, together with the paid
            // price and discount.
            var order = new WholesaleOrder
            {
                orderKind = WholesaleOrderKind.Gene,
                faction = empire,
                thingDefName = "Genepack",

                geneCategoryId = selectedCategory.id,
                quantity = quantity,
                pricePaid = price,
                discountMultiplier = discount,
                deliveryTick = deliveryTick,
                mapTile = map.Tile
            };

            GameComponent_CustomWholesale.Get().AddOrder(order);

            Messages.Message(
                "CustomWholesale_GeneOrderPlaced".Translate(
                    empire.Name,
                    selectedCategory.Label,
                    quantity.ToString()),
                MessageTypeDefOf.PositiveEvent,
                false);

            // The window closes only after the silver is spent and the order is added.
            Close();
        }
    }
}
