// A stand-in for the game's Verse UI: an IMGUI stand-in that records each control drawn in a
// numbered list, and answers true for the one control that a pending click names. Not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Verse
{
	public enum GameFont { Tiny, Small, Medium }

	public class DrawnControl
	{
		public int number;
		public string kind;
		public string label;
		public string value;
		public bool enabled;
		public Rect rect;
		public int group;
	}

	/// <summary>One frame's drawn controls, and the click or slide waiting for the next frame.</summary>
	public static class UIRecorder
	{
		public static readonly List<DrawnControl> Controls = new List<DrawnControl>();
		public static int PendingClick = -1;
		public static int PendingSlide = -1;
		public static float PendingSlideValue;

		internal static int group;
		internal static Rect? highlighted;

		public static void BeginFrame()
		{
			Controls.Clear();
			group = 0;
			highlighted = null;
		}

		internal static bool Record(string kind, string label, string value, bool clickable, Rect rect = default)
		{
			DrawnControl control = new DrawnControl { number = Controls.Count + 1, kind = kind, label = label, value = value, enabled = GUI.enabled, rect = rect, group = group };
			Controls.Add(control);
			if (clickable && control.enabled && PendingClick == control.number)
			{
				PendingClick = -1;
				return true;
			}
			return false;
		}
	}

	public static class Text
	{
		public static GameFont Font = GameFont.Small;
	}

	public static class Mouse
	{
		/// <summary>
		/// Always false here, unlike the game, where it reports whether the mouse is over the rect.
		/// </summary>
		public static bool IsOver(Rect rect) => false;
	}

	public static class GenUI
	{
		public static Rect ContractedBy(this Rect rect, float margin) => new Rect(rect.x + margin, rect.y + margin, rect.width - margin * 2f, rect.height - margin * 2f);
	}

	public static class Widgets
	{
		public static void Label(Rect rect, string label) => UIRecorder.Record("label", label, null, false, rect);
		public static bool ButtonText(Rect rect, string label) => UIRecorder.Record("button", label, null, true, rect);
		/// <summary>
		/// An invisible button is labelled with the labels drawn inside its rect, so a reader knows
		/// what it selects; a row highlighted as selected shows as such.
		/// </summary>
		public static bool ButtonInvisible(Rect rect)
		{
			string label = string.Join(" / ", UIRecorder.Controls.Where(c => c.kind == "label" && c.group == UIRecorder.group && Inside(c.rect, rect)).Select(c => c.label));
			bool selected = UIRecorder.highlighted.HasValue && UIRecorder.highlighted.Value.Equals(rect);
			return UIRecorder.Record("select", label.Replace("\n", " / "), selected ? "selected" : null, true, rect);
		}
		private static bool Inside(Rect inner, Rect outer) => inner.x >= outer.x && inner.y >= outer.y && inner.xMax <= outer.xMax && inner.yMax <= outer.yMax;
		/// <summary>
		/// These draw nothing here; DrawHighlightSelected only records the rect, so ButtonInvisible
		/// can mark it selected.
		/// </summary>
		public static void DrawMenuSection(Rect rect) { }
		public static void DrawHighlight(Rect rect) { }
		public static void DrawHighlightSelected(Rect rect) => UIRecorder.highlighted = rect;
		public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect) => UIRecorder.group++;
		public static void EndScrollView() => UIRecorder.group++;
	}

	public class Listing_Standard
	{
		private Rect rect;
		private float curY;

		public void Begin(Rect rect)
		{
			this.rect = rect;
			curY = 0f;
		}

		public void End() { }

		public void Label(string label)
		{
			Widgets.Label(GetRect(22f), label);
		}

		public void Gap(float gap = 12f) => curY += gap;

		/// <summary>
		/// Only advances the cursor here; the game also draws a line in the gap.
		/// </summary>
		public void GapLine(float gap = 12f) => curY += gap;

		public Rect GetRect(float height)
		{
			Rect result = new Rect(rect.x, rect.y + curY, rect.width, height);
			curY += height;
			return result;
		}

		public bool ButtonText(string label) => Widgets.ButtonText(GetRect(30f), label);

		public float Slider(float value, float min, float max)
		{
			bool slid = UIRecorder.PendingSlide == UIRecorder.Controls.Count + 1 && GUI.enabled;
			UIRecorder.Record("slider", min.ToString(CultureInfo.InvariantCulture) + ".." + max.ToString(CultureInfo.InvariantCulture), value.ToString(CultureInfo.InvariantCulture), false);
			if (!slid) return value;
			UIRecorder.PendingSlide = -1;
			return Mathf.Clamp(UIRecorder.PendingSlideValue, min, max);
		}

		public void CheckboxLabeled(string label, ref bool checkOn)
		{
			if (UIRecorder.Record("checkbox", label, checkOn ? "on" : "off", true))
			{
				checkOn = !checkOn;
			}
		}
	}

	public abstract class Window
	{
		public bool doCloseX;
		public bool absorbInputAroundWindow;
		public bool forcePause;
		public bool closeOnClickedOutside;

		public virtual Vector2 InitialSize => new Vector2(500f, 500f);

		public abstract void DoWindowContents(Rect inRect);

		public virtual void PreClose() { }

		/// <summary>
		/// The sound flag is ignored, and no sound plays here.
		/// </summary>
		public void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this);
	}

	public class WindowStack
	{
		public readonly List<Window> Windows = new List<Window>();

		public Window Top => Windows.LastOrDefault();

		/// <summary>
		/// Only appends here; the game's stack also runs the window's opening hooks.
		/// </summary>
		public void Add(Window window) => Windows.Add(window);

		public bool TryRemove(Window window)
		{
			if (!Windows.Remove(window)) return false;
			window.PreClose();
			return true;
		}
	}

	public class FloatMenuOption
	{
		public string Label;
		public Action action;
		public bool Disabled => action == null;

		public FloatMenuOption(string label, Action action)
		{
			Label = label;
			this.action = action;
		}
	}

	/// <summary>Shows its options as buttons; choosing one closes the menu and runs its action.</summary>
	public class FloatMenu : Window
	{
		public readonly List<FloatMenuOption> options;

		public FloatMenu(List<FloatMenuOption> options)
		{
			this.options = options;
		}

		public override void DoWindowContents(Rect inRect)
		{
			foreach (FloatMenuOption option in options)
			{
				GUI.enabled = !option.Disabled;
				bool chosen = Widgets.ButtonText(inRect, option.Label);
				GUI.enabled = true;
				if (chosen)
				{
					Close();
					option.action();
					return;
				}
			}
		}
	}
}
