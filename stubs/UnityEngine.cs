// A stand-in for the game's UnityEngine library: plain math types and a recorded IMGUI state.
using System;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static Vector2 zero => new Vector2(0f, 0f);
	}

	public struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
		public float xMax => x + width;
		public float yMax => y + height;
	}

	public static class Mathf
	{
		public static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);
		public static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);
		public static float Max(float a, float b) => Math.Max(a, b);
		public static int Max(int a, int b) => Math.Max(a, b);
		public static int Min(int a, int b) => Math.Min(a, b);
		public static float Round(float v) => (float)Math.Round(v, MidpointRounding.ToEven);
		public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
		public static int CeilToInt(float v) => (int)Math.Ceiling(v);
	}

	public static class GUI
	{
		/// <summary>Controls drawn while this is false are recorded as disabled and never clicked.</summary>
		public static bool enabled = true;
	}
}
