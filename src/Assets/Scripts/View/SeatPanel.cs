using LeastCount.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View
{
	/// <summary>
	/// One table seat: the player's name, their HP bar, their card count or
	/// revealed hand total, and a ring that lights while it is their turn.
	/// </summary>
	public sealed class SeatPanel
	{
		private const float BarWidth = 176f;

		public RectTransform Rect { get { return bg.rectTransform; } }

		private readonly Image bg, frame, ring, hpFill;
		private readonly Text name, info, hp, boss;
		private string styled;

		public SeatPanel(Transform parent, Vector2 pos)
		{
			// Made before the seat so it draws behind it. Being 10 wider and taller, it shows as a
			// 5-unit border when lit.
			ring = UI.MakeImage("Ring", parent, new Vector2(226f, 92f), pos, new Color(1f, 0.8f, 0.3f, 0f), 18);
			bg = UI.MakeImage("Seat", parent, new Vector2(216f, 82f), pos, Palette.Panel, 14);
			frame = UI.Dress(bg, new Color(1f, 1f, 1f, 0.2f));
			name = UI.MakeText("Name", bg.transform, "", 22, Color.white, new Vector2(200f, 26f), new Vector2(0f, 22f), TextAnchor.MiddleCenter, FontStyle.Bold);
			hpFill = UI.MakeBar("Hp", bg.transform, new Vector2(BarWidth, 20f), new Vector2(0f, -3f), Palette.HpGood);
			hp = UI.MakeText("HpText", bg.transform, "", 16, Color.white, new Vector2(BarWidth, 20f), new Vector2(0f, -3f), TextAnchor.MiddleCenter, FontStyle.Bold);
			UI.AddOutline(hp, new Color(0f, 0f, 0f, 0.85f), 1.5f);
			info = UI.MakeText("Info", bg.transform, "", 16, new Color(1f, 1f, 1f, 0.75f), new Vector2(200f, 22f), new Vector2(0f, -27f), TextAnchor.MiddleCenter, FontStyle.Normal);
			boss = UI.MakeText("Boss", bg.transform, "", 15, new Color(1f, 0.55f, 0.5f), new Vector2(260f, 22f), new Vector2(0f, -54f), TextAnchor.MiddleCenter, FontStyle.Bold);
		}

		/// <param name="revealedTotal">
		/// When a show is on the table, this player's hand total is shown in
		/// place of their card count.
		/// </param>
		public void Set(Player p, int index, int cards, bool dealer, bool active, int? revealedTotal)
		{
			var tint = BotStyle.Color(p.Name);
			// The frame tint and hover tip change only when a different player takes the seat, not
			// on every Set.
			if (styled != p.Name)
			{
				styled = p.Name;
				frame.color = new Color(tint.r, tint.g, tint.b, 0.55f);
				HoverTip.Attach(bg, "<b><color=" + BotStyle.Hex(p.Name) + ">" + p.Name + "</color></b>  <i>" + BotStyle.Epithet(p.Name) + "</i>");
			}
			name.text = "<color=" + BotStyle.Hex(p.Name) + ">" + p.Name + "</color>" + (dealer ? "  <size=17><color=#ffd27f>Dealer</color></size>" : "");

			// While an HP change is being held back for animation, the held
			// values are shown instead of the live ones.
			int shownHp = p.Hp, shownMax = p.MaxHp;
			{
				int h, m, c;
				// Index is the seat's position, matching the key the HP hold is stored under.
				if (HpHold.TryGet(index, out h, out m, out c)) { shownHp = h; shownMax = m; }
			}
			// For example, 30 of 40 HP fills 0.75 of BarWidth. This assumes shownMax is above
			// zero.
			UI.SetBar(hpFill, (float)shownHp / shownMax, BarWidth);
			hp.text = string.Format("{0} / {1}", shownHp, shownMax);
			info.text = revealedTotal != null
				? string.Format("<color=#ffd27f>Total {0}</color>", revealedTotal.Value)
				: string.Format("{0} Card{1}", cards, cards == 1 ? "" : "s");
			// Cleared on every Set, so boss text lasts only until the next refresh.
			boss.text = "";
			// The ring always exists. Only its alpha shows whose turn it is.
			ring.color = new Color(1f, 0.8f, 0.3f, active ? 0.9f : 0f);
			bg.color = Palette.Panel;
		}
	}
}
