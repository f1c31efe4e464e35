using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View
{
	/// <summary>
	/// Open and close animation for a window: a fade through a CanvasGroup and a
	/// scale on its panel. Closing fades out, then deactivates the object.
	/// </summary>
	public sealed class WindowFx : MonoBehaviour
	{
		private const float OpenTime = 0.24f;
		private const float CloseTime = 0.14f;

		/// <summary>True while the window is animating closed.</summary>
		public bool Closing { get { return closing; } }

		private CanvasGroup group;
		private RectTransform panel;
		private float fromScale;
		private float t;
		private bool closing;
		private System.Action onClosed;

		/// <summary>
		/// Wires the window's root object as the animated window, adding a
		/// CanvasGroup if it has none. The panel scales up from fromScale as it opens.
		/// </summary>
		public static WindowFx Attach(GameObject root, RectTransform panel, float fromScale = 0.9f)
		{
			var fx = root.GetComponent<WindowFx>();
			if (fx == null) fx = root.AddComponent<WindowFx>();
			fx.group = root.GetComponent<CanvasGroup>();
			if (fx.group == null) fx.group = root.AddComponent<CanvasGroup>();
			fx.panel = panel;
			fx.fromScale = fromScale;
			return fx;
		}

		/// <summary>Every enable starts the open animation from the beginning.</summary>
		private void OnEnable()
		{
			// AddComponent on an active object calls OnEnable before Attach has set group, so the
			// first enable is skipped.
			if (group == null) return;   // Attach hasn't run yet
			closing = false;
			t = 0f;
			Apply();
		}

		public void Open()
		{
			onClosed = null;
			if (!gameObject.activeSelf) gameObject.SetActive(true);   // OnEnable takes it from there
			else closing = false;                                     // already up: close aborts
			Apply();
		}

		/// <summary>
		/// Plays the close animation, then hides the object and calls done. A closed
		/// or inactive window completes immediately (nothing to animate).
		/// </summary>
		public void Close(System.Action done = null)
		{
			// An inactive object gets no Update, so an animated close would never finish.
			if (!gameObject.activeInHierarchy)
			{
				gameObject.SetActive(false);
				if (done != null) done();
				return;
			}
			closing = true;
			onClosed = done;
			Apply();
		}

		/// <summary>Instant close.</summary>
		public void HideNow()
		{
			closing = false;
			gameObject.SetActive(false);
			// Cleared before the call, so a done that starts another close keeps its own callback.
			var done = onClosed;
			onClosed = null;
			if (done != null) done();
		}

		private void Update()
		{
			float dt = Time.unscaledDeltaTime;
			if (closing)
			{
				t -= dt / CloseTime;
				// Returns straight away because HideNow has deactivated the object.
				if (t <= 0f) { t = 0f; HideNow(); return; }   // closed is closed, no further frame work
			}
			else t = Mathf.Min(1f, t + dt / OpenTime);
			Apply();
		}

		private void Apply()
		{
			if (group == null) return;
			group.alpha = closing ? Ease.InOut(t) : Ease.OutCubic(t);
			// A closing window neither takes clicks nor blocks them.
			group.interactable = !closing;
			group.blocksRaycasts = !closing;
			if (panel != null)
			{
				// Closing shrinks from 1 to 0.96 as t falls. Opening grows from fromScale and
				// briefly overshoots 1.
				float s = closing ? Mathf.Lerp(0.96f, 1f, t)
					: Mathf.LerpUnclamped(fromScale, 1f, Ease.OutBack(t));
				panel.localScale = new Vector3(s, s, 1f);
			}
		}
	}

	/// <summary>
	/// Pop-in for UI elements: after an optional delay the element fades in and
	/// rises into its place. Opacity goes through a CanvasGroup, added when
	/// missing. The element's base position is restored when the animation is
	/// restarted or disabled, so it is never left offset.
	/// </summary>
	public sealed class UiPop : MonoBehaviour
	{
		private CanvasGroup group;
		private RectTransform rt;
		private Vector2 basePos, offset;
		private float delay, duration, t;

		public static void Play(GameObject go, float delay = 0f, float rise = 26f, float duration = 0.32f)
		{
			var pop = go.GetComponent<UiPop>();
			if (pop == null) pop = go.AddComponent<UiPop>();
			else if (pop.enabled) pop.rt.anchoredPosition = pop.basePos;     // stop the running offset
			pop.group = go.GetComponent<CanvasGroup>();
			if (pop.group == null) pop.group = go.AddComponent<CanvasGroup>();
			pop.rt = (RectTransform)go.transform;
			pop.basePos = pop.rt.anchoredPosition;
			pop.offset = new Vector2(0f, -rise);
			pop.delay = delay;
			pop.duration = duration;
			pop.t = 0f;
			pop.enabled = true;
			pop.Apply();
		}

		private void Update()
		{
			float dt = Time.unscaledDeltaTime;
			// While waiting, the element stays fully transparent and fully lowered.
			if (delay > 0f) { delay -= dt; Apply(); return; }
			t += dt / duration;
			Apply();
			// Disabling runs OnDisable, which pins the final position and alpha 1.
			if (t >= 1f) enabled = false;
		}

		private void Apply()
		{
			group.alpha = delay > 0f ? 0f : Ease.OutCubic(t);
			// Starts rise units below base, overshoots slightly above it, then settles.
			rt.anchoredPosition = basePos + offset * (1f - Ease.OutBack(delay > 0f ? 0f : t));
		}

		private void OnDisable()
		{
			// The component can be disabled before Play has set it up.
			if (rt == null) return;
			rt.anchoredPosition = basePos;
			if (group != null) group.alpha = 1f;
		}
	}

	/// <summary>Fade-only reveal for popups that shouldn't move. Turns off raycasts on their CanvasGroup.</summary>
	public sealed class UiFade : MonoBehaviour
	{
		private CanvasGroup group;
		private float t, duration;

		public static void Play(GameObject go, float duration = 0.12f)
		{
			var f = go.GetComponent<UiFade>();
			if (f == null) f = go.AddComponent<UiFade>();
			f.group = go.GetComponent<CanvasGroup>();
			if (f.group == null) f.group = go.AddComponent<CanvasGroup>();
			// Raycasts stay off after the fade too. Nothing here turns them back on.
			f.group.blocksRaycasts = false;
			f.duration = duration;
			f.t = 0f;
			f.group.alpha = 0f;
			f.enabled = true;
		}

		private void Update()
		{
			t += Time.unscaledDeltaTime / duration;
			// OutCubic clamps its input, so the last frame lands at exactly 1.
			group.alpha = Ease.OutCubic(t);
			if (t >= 1f) enabled = false;
		}
	}

	/// <summary>
	/// Slamming reveal for stinger banners. Scales in from large to normal with a
	/// fade, so it lands like a stamp instead of popping.
	/// </summary>
	public sealed class UiSlam : MonoBehaviour
	{
		private CanvasGroup group;
		private float t;
		private Vector3 baseScale;

		public static void Play(GameObject go)
		{
			var s = go.GetComponent<UiSlam>();   // played again: the same slam starts over from its own scale
			// The base scale is taken only on first add, so a replay mid-slam doesn't keep an
			// enlarged scale as its base.
			if (s == null) { s = go.AddComponent<UiSlam>(); s.baseScale = go.transform.localScale; }
			s.t = 0f;
			s.enabled = true;
			s.group = go.GetComponent<CanvasGroup>();
			if (s.group == null) s.group = go.AddComponent<CanvasGroup>();
			s.Apply();
		}

		private void Update()
		{
			// The slam lasts 0.28 s.
			t += Time.unscaledDeltaTime / 0.28f;
			Apply();
			if (t >= 1f) enabled = false;
		}

		private void Apply()
		{
			float p = Mathf.Clamp01(t);
			// Fully opaque at p = 0.625, about 0.175 s in, before the scale has landed.
			group.alpha = Ease.OutCubic(p * 1.6f);
			// Drops from 1.9 times the base scale. OutBack takes it slightly below 1 before it
			// settles at the base.
			float scale = Mathf.LerpUnclamped(1.9f, 1f, Ease.OutBack(p));
			transform.localScale = baseScale * scale;
		}
	}
}
