using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View
{
	/// <summary>
	/// The fade a screen change goes through.
	///
	/// One overlay, on the top canvas. Run() fades to black, lets the screens
	/// swap while it's opaque, and fades back out; screens don't know it exists.
	/// Busy covers the whole sequence, so a second request made meanwhile is
	/// dropped rather than queued.
	/// </summary>
	public sealed class ScreenFade : MonoBehaviour
	{
		private const float OutTime = 0.22f, InTime = 0.34f;

		private static ScreenFade inst;
		private Image img;
		private bool busy;

		public static bool Busy { get { return inst != null && inst.busy; } }

		public static void Init(Transform canvas)
		{
			var go = new GameObject("ScreenFade", typeof(RectTransform));
			go.transform.SetParent(canvas, false);
			var rt = (RectTransform)go.transform;
			rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
			rt.offsetMin = rt.offsetMax = Vector2.zero;
			inst = go.AddComponent<ScreenFade>();
			inst.img = go.AddComponent<Image>();
			// Near-black at zero alpha, so the overlay sits invisible until a fade runs.
			inst.img.color = new Color(0.010f, 0.010f, 0.015f, 0f);
			// While invisible it must not catch clicks meant for the screens underneath.
			inst.img.raycastTarget = false;   // only while the swap is covered
		}

		public static void Run(Action swap)
		{
			// Before Init there is no overlay, so the swap happens at once with no fade.
			if (inst == null) { swap(); return; }
			if (inst.busy) return;
			inst.StartCoroutine(inst.Play(swap, true));
		}

		/// <summary>
		/// For the open side: the screen is already up, so fade it in from black
		/// instead of faking one with a cut. Not preempting: if Run's close is in
		/// flight it owns the overlay, and that swap's open comes from inside it.
		/// </summary>
		public static void FromBlack(Action swap)
		{
			// While busy, the running sequence's opaque cover already hides this swap, so it runs
			// straight away.
			if (inst == null || inst.busy) { swap(); return; }
			inst.StartCoroutine(inst.Play(swap, false));
		}

		private IEnumerator Play(Action swap, bool fadeOut)
		{
			busy = true;
			transform.SetAsLastSibling();
			// Blocks input for the whole sequence, so nothing is clicked mid-swap.
			img.raycastTarget = true;
			// Unscaled time keeps the fade running even when timeScale is zero. At 60 fps the 0.22
			// s close is about 14 frames.
			if (fadeOut)
				for (float t = 0; t < 1f; t += Time.unscaledDeltaTime / OutTime)
				{
					SetAlpha(Ease.InOut(t));
					yield return null;
				}
			SetAlpha(1f);           // covered no matter how long the swap takes
			swap();
			yield return null;      // one frame so the new screen settles behind the curtain
			for (float t = 0; t < 1f; t += Time.unscaledDeltaTime / InTime)
			{
				SetAlpha(1f - Ease.InOut(t));
				yield return null;
			}
			SetAlpha(0f);
			img.raycastTarget = false;
			busy = false;
		}

		private void SetAlpha(float a) { var c = img.color; c.a = a; img.color = c; }
	}
}
