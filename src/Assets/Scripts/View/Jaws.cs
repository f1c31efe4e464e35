using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View
{
    /// <summary>
    /// An ornamental pair of wooden jaws that gape and snap on a slow loop.
    /// Purely decorative: both jaws are moved from a single script so they
    /// always swing about the same hinge.
    /// </summary>
    public sealed class Jaws : MonoBehaviour
    {
        // The UPPER jaw has its teeth pointing DOWN, the LOWER jaw its teeth UP.
        private RectTransform upper;
        private RectTransform lower;

        /// <summary>
        /// Length is the jaw length. Open and Shut are each jaw's angle in degrees, so the jaws sit
        /// twice that far apart: 52 when open, 12 when shut. Period is the seconds per loop.
        /// </summary>
        private const float Length = 230f;
        private const float Open = 26f;
        private const float Shut = 6f;
        private const float Period = 2.2f;

        /// <summary>Creates the jaws as a child of <paramref name="parent"/>.
        /// Placed at <paramref name="pos"/> and sized 300x240 at scale 1.</summary>
        public static void Build(Transform parent, Vector2 pos)
        {
            RectTransform root = UI.MakeRect("Jaws", parent, new Vector2(300f, 240f), pos);

            // A warm glow behind the jaws.
            Image glow = UI.MakeImage("Glow", root, new Vector2(360f, 260f), new Vector2(10f, 0f),
                new Color(1f, 0.72f, 0.25f, 0.22f), 0, false);
            // The radial sprite gives the glow a soft edge instead of a flat rectangle.
            glow.sprite = UI.Radial();

            Jaws j = root.gameObject.AddComponent<Jaws>();
            // This is the left end of a 230-wide jaw centred in the root: -115.
            float hinge = -Length / 2f;
            j.upper = Jaw(root, hinge, true);   // teeth down
            j.lower = Jaw(root, hinge, false);  // teeth up

            // The hinge sits on top of the jaws' shared pivot.
            Image brace = UI.MakeImage("Hinge", root, new Vector2(34f, 34f), new Vector2(hinge, 0f),
                new Color(0.55f, 0.36f, 0.12f), 17, false);
            UI.AddOutline(brace, new Color(1f, 0.85f, 0.45f, 0.9f), 2f);
            UI.MakeImage("Stud", brace.transform, new Vector2(12f, 12f), Vector2.zero,
                new Color(1f, 0.9f, 0.6f), 6, false);

            // Pose the jaws once now, so the first frame already shows them open instead of flat.
            j.Step();
        }

        /// <summary>
        /// One jaw, pivoted at its hinged end so it can swing about that end.
        /// For the upper jaw the teeth point DOWN, otherwise UP.
        /// </summary>
        private static RectTransform Jaw(RectTransform parent, float hinge, bool top)
        {
            RectTransform jaw = UI.MakeRect(top ? "Upper" : "Lower", parent,
                new Vector2(Length, 40f), new Vector2(hinge, 0f));
            // A pivot on the left edge makes the rotation in Step swing the jaw about its hinged
            // end.
            jaw.pivot = new Vector2(0f, 0.5f);
            // With the new pivot, this puts the jaw's left edge, not its centre, on the hinge.
            jaw.anchoredPosition = new Vector2(hinge, 0f);

            // This flips the teeth and the offsets below to the other side of the centre line: -1
            // for the upper jaw, +1 for the lower.
            float side = top ? -1f : 1f;
            Color wood = new Color(0.95f, 0.72f, 0.24f);
            Color edge = new Color(0.35f, 0.2f, 0.05f, 0.95f);

            UI.AddOutline(UI.MakeImage("Base", jaw, new Vector2(Length * 0.62f, 26f),
                new Vector2(-Length / 2f + Length * 0.31f, 0f), wood, 13, false), edge, 2f);

            UI.AddOutline(UI.MakeImage("Tip", jaw, new Vector2(Length * 0.5f, 16f),
                new Vector2(Length / 2f - Length * 0.28f, -side * 2f), wood * new Color(1.05f, 1.02f, 0.95f, 1f),
                8, false), edge, 2f);
            UI.MakeImage("Shine", jaw, new Vector2(Length * 0.8f, 3f),
                new Vector2(-Length * 0.05f, -side * 7f),
                new Color(1f, 0.95f, 0.75f, 0.7f), 2, false).raycastTarget = false;

            const float toothSize = 11f;
            const int teeth = 7;
            for (int i = 0; i < teeth; i++)
            {
                // The four teeth nearest the hinge sit further out than the rest.
                float tx = 46f + i * 25f - Length / 2f;
                Image tooth = UI.MakeImage("Tooth", jaw, new Vector2(toothSize, toothSize),
                    new Vector2(tx, side * (i < 4 ? 14f : 9f)),
                    new Color(0.98f, 0.95f, 0.86f), 0, false);
                tooth.rectTransform.localEulerAngles = new Vector3(0f, 0f, 45f); // diamond points
                UI.AddOutline(tooth, new Color(0.3f, 0.25f, 0.2f, 0.8f), 1f);
            }
            return jaw;
        }

        private void Update()
        {
            Step();
        }

        /// <summary>
        /// Places both jaws from one clock, so they rotate equal and opposite
        /// about the shared hinge.
        /// </summary>
        private void Step()
        {
            // This is the fraction of the current loop, in [0, 1). Repeat wraps it as time keeps
            // growing.
            float cycle = Mathf.Repeat(Time.time / Period, 1f);
            // Open for most of the loop, then a quick snap shut and back, with a small wobble.
            float shut = cycle < 0.8f ? 0f : Mathf.Sin((cycle - 0.8f) / 0.2f * Mathf.PI);
            // The snap covers the last 20% of the loop, 0.44 s. At cycle 0.9 the sine peaks at 1
            // and the angle reaches Shut (6), plus or minus the 1.5 degree wobble, which runs on
            // its own clock.
            float open = Mathf.Lerp(Open, Shut, shut) + Mathf.Sin(Time.time * 2.3f) * 1.5f;
            upper.localEulerAngles = new Vector3(0f, 0f, +open);
            lower.localEulerAngles = new Vector3(0f, 0f, -open);
        }
    }
}
