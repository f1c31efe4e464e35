using UnityEngine;

namespace LeastCount.View
{
	/// <summary>Easing curves for the UI animations, each taking a 0-1 progress value.</summary>
	internal static class Ease
	{
		/// <summary>
		/// Eases out: fast at first, slowing to rest at 1.
		/// </summary>
		public static float OutCubic(float t)
		{
			return 1f - Mathf.Pow(1f - Mathf.Clamp01(t), 3f);
		}

		/// <summary>
		/// Starts at 0 and ends at 1 but overshoots above 1 on the way, then settles back.
		/// </summary>
		public static float OutBack(float t)
		{
			t = Mathf.Clamp01(t);
			return 1f + 2.70158f * Mathf.Pow(t - 1f, 3f) + 1.70158f * Mathf.Pow(t - 1f, 2f);
		}

		public static float InOut(float t)
		{
			return Mathf.SmoothStep(0f, 1f, t);
		}
	}
}
