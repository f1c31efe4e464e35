/*
 * Builds the title screen once in Init and leaves it hidden; Show and Hide then toggle it. IsOpen,
 * Show and Hide all use root, which Init creates, so Init must run first. Most buttons just call
 * the actions the caller passes in. The screen handles three things itself: it parses the seed
 * box, opens the patch notes address, and keeps the update button in step with an Updater
 * component through its Changed event. Show enables Continue according to hasSave and replays a
 * staggered pop-in over the screen's elements.
 */
using System;
using LeastCount.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LeastCount.View
{
	/// <summary>
	/// The welcome screen, the first thing the game shows: a few floating cards
	/// over the title, the run buttons, and a note with feedback, patch notes
	/// and update buttons.
	/// </summary>
	public sealed class TitleView : MonoBehaviour
	{
		/// <summary>
		/// Parent of every element on the screen; Show animates its direct children.
		/// </summary>
		private GameObject root;
		private ButtonView continueBtn, updateBtn;
		private Updater updater;
		private InputField seedInput;

		/// <summary>
		/// Reads root's own active flag, so this stays true even while a parent object is inactive.
		/// </summary>
		public bool IsOpen { get { return root.activeSelf; } }

		public void Init(RectTransform parent, TableView table,
			Action onNew, Action onContinue, Action<int> onSeeded,
			Action onCompendium, Action onOptions, Action onExit, Action onTutorial, Action onFeedback)
		{
			root = UI.MakeStretch("Title", parent).gameObject;
			// The 8000-unit square is larger than any screen, so it darkens everything behind the
			// title. Show skips it by its name.
			UI.MakeImage("Dim", root.transform, new Vector2(8000f, 8000f), Vector2.zero, new Color(0f, 0f, 0f, 0.35f), 0, true);

			// Five cards floating at the top, above the title.
			floaters = UI.MakeStretch("Floaters", root.transform);
			var deal = new[]
			{
				Card.WithId(Rank.A, Suit.Spades, "t1"),
				Card.WithId(Rank.K, Suit.Hearts, "t2"),
				Card.NaturalJokerWithId("t3"),
				Card.WithId(Rank.Seven, Suit.Diamonds, "t4"),
				Card.WithId(Rank.Two, Suit.Clubs, "t5"),
			};
			// The cards sit in a loose fan; clicking one makes it pop.
			for (int i = 0; i < deal.Length; i++)
			{
				// Even cards sit 15 up and odd cards 10 down: i=0 gives (-420, 110), i=1 gives
				// (-210, 85), i=2 gives (0, 110), and i=4 gives (420, 110).
				var target = new Vector2(-420f + i * 210f, 95f + (i % 2 == 0 ? 15f : -10f));
				var v = CardView.Create(deal[i], table, floaters, target);
				v.TargetPos = target;
				// Tilts the fan around the middle card: i=0 turns 14, i=2 turns 0 and i=4 turns
				// -14.
				v.TargetRot = (i - 2) * -7f;
				v.TargetScale = 1.1f;
				v.Draggable = false;
				v.Clicked = c => c.Pop(1.2f);
				v.SetInteractive(true);
			}

			var logo = UI.MakeText("Logo", root.transform, "Bizarre Lounge", 150, Palette.Gold,
				new Vector2(1400f, 150f), new Vector2(0f, 330f), TextAnchor.MiddleCenter, FontStyle.Bold);
			UI.AddOutline(logo, new Color(0f, 0f, 0f, 0.7f), 4f);

			// The main buttons in a column. Continue is only enabled while a save exists (see Show).
			ButtonView.Create(root.transform, "New Run", new Vector2(360f, 70f), new Vector2(0f, -60f), Palette.Green, onNew, 30);
			// Kept so Show can enable or disable it.
			continueBtn = ButtonView.Create(root.transform, "Continue", new Vector2(360f, 64f), new Vector2(0f, -140f), Palette.Blue, onContinue, 26);

			// A seeded run starts from the positive number typed into the box.
			var box = UI.MakeImage("SeedBox", root.transform, new Vector2(200f, 56f), new Vector2(-85f, -218f), new Color(0f, 0f, 0f, 0.55f), 12, true);
			seedInput = box.gameObject.AddComponent<InputField>();
			var seedText = UI.MakeText("Text", box.transform, "", 24, Color.white, new Vector2(176f, 50f), Vector2.zero, TextAnchor.MiddleLeft, FontStyle.Normal);
			seedText.supportRichText = false;
			var placeholder = UI.MakeText("Placeholder", box.transform, "Seed…", 24, new Color(1f, 1f, 1f, 0.35f), new Vector2(176f, 50f), Vector2.zero, TextAnchor.MiddleLeft, FontStyle.Italic);
			seedInput.textComponent = seedText;
			seedInput.placeholder = placeholder;
			seedInput.contentType = InputField.ContentType.IntegerNumber;
			// Nine characters always fit in an int, so TryParse fails only when the text is not a
			// number, such as an empty box.
			seedInput.characterLimit = 9;
			ButtonView.Create(root.transform, "Seeded Run", new Vector2(150f, 56f), new Vector2(105f, -218f),
				new Color(0.35f, 0.36f, 0.4f), () => { int s; if (int.TryParse(seedInput.text, out s) && s > 0) onSeeded(s); }, 20);

			var neutral = new Color(0.35f, 0.36f, 0.4f);
			ButtonView.Create(root.transform, "Tutorial", new Vector2(360f, 56f), new Vector2(0f, -292f), new Color(0.6f, 0.5f, 0.25f), onTutorial, 22);
			ButtonView.Create(root.transform, "Compendium", new Vector2(175f, 54f), new Vector2(-92.5f, -364f), neutral, onCompendium, 20);
			ButtonView.Create(root.transform, "Options", new Vector2(175f, 54f), new Vector2(92.5f, -364f), neutral, onOptions, 20);
			ButtonView.Create(root.transform, "Exit", new Vector2(175f, 50f), new Vector2(0f, -432f), new Color(0.45f, 0.2f, 0.22f), onExit, 20);

			// A note on the state of the game, with the feedback, patch notes and
			// update buttons below it.
			var note = UI.MakeImage("Note", root.transform, new Vector2(470f, 10f), new Vector2(470f, -150f),
				new Color(0.07f, 0.065f, 0.08f, 0.75f), 14);
			UI.Dress(note, new Color(Palette.Gold.r, Palette.Gold.g, Palette.Gold.b, 0.4f), false, 14, false);
			var noteText = MixedText.Make("Text", note.transform, 19, new Color(0.97f, 0.93f, 0.84f, 0.85f),
				420f, Vector2.zero, MixedText.Align.Left);
			noteText.Set("Bizarre Lounge is a work in progress. Everything is subject to change.\n\nSome of the art is AI-generated, and the plan is to replace all of it eventually. Any and all help is welcome.\n\nEvery game you play is recorded anonymously and sent to the developer, to help balance it.");
			// The note's height is the text height plus 22 units of padding above and below. The
			// text is then placed 22 units below the note's top edge.
			float noteH = noteText.Height + 44f;
			note.rectTransform.sizeDelta = new Vector2(470f, noteH);
			noteText.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, noteH / 2f - 22f);
			// The note's height follows its text, and the buttons below go with it.
			float buttonY = -150f - noteH / 2f - 46f;
			// buttonY sits 46 units below the note's bottom edge. For example, a text height of
			// 200 gives noteH 244 and buttonY = -150 - 122 - 46 = -318.
			ButtonView.Create(root.transform, "Send Feedback", new Vector2(228f, 54f), new Vector2(352f, buttonY), new Color(0.25f, 0.55f, 0.55f), onFeedback, 21);
			ButtonView.Create(root.transform, "Patch Notes", new Vector2(228f, 54f), new Vector2(588f, buttonY),
				new Color(0.6f, 0.5f, 0.25f), () =>
				{
					// With no server set, Patch Notes does nothing.
					if (GameInfo.Server != null)
						Application.OpenURL(GameInfo.Server + "/patchnotes");
				}, 21);

			// The lambda reads updater when it is clicked, so creating the Updater on the next
			// lines is still in time.
			updateBtn = ButtonView.Create(root.transform, "", new Vector2(464f, 54f), new Vector2(470f, buttonY - 66f), Palette.Green,
				() => updater.Begin(), 21);
			updater = gameObject.AddComponent<Updater>();
			updater.Changed += RefreshUpdate;
			// Called directly so the button matches the updater's state from the start.
			RefreshUpdate();

			// Everything is built hidden; nothing shows until Show.
			root.SetActive(false);
		}

		public void Show(bool hasSave)
		{
			root.SetActive(true);
			// Moves the screen last among its siblings so it draws over them.
			root.transform.SetAsLastSibling();
			continueBtn.Interactable = hasSave;
			// Cascading pop-ins for the welcome screen's elements.
			int i = 0;
			foreach (Transform child in root.transform)
			{
				// Inactive children, such as the update button while it is hidden, are skipped, so
				// the delays stay evenly spaced: 0.15, 0.21, 0.27 and so on.
				if (!child.gameObject.activeSelf || child.name == "Dim" || child.name == "Floaters") continue;
				UiPop.Play(child.gameObject, 0.15f + (i++) * 0.06f, 30f, 0.45f);
			}
		}
		private RectTransform floaters;

		public void Hide() { root.SetActive(false); }

		private void RefreshUpdate()
		{
			var s = updater.Now;
			// In the None state the button is hidden entirely.
			updateBtn.gameObject.SetActive(s != Updater.State.None);
			// Any state not named here, including None, gets the "Update Failed" label. A progress
			// of 0.42 reads "Downloading 42%".
			updateBtn.Label =
				s == Updater.State.Available ? "Update To " + GameInfo.Display(updater.LatestVersion) :
				s == Updater.State.Downloading ? "Downloading " + Mathf.RoundToInt(updater.Progress * 100f) + "%" :
				s == Updater.State.Installing ? "Installing…" : "Update Failed";
			// Clickable only when Available or Failed, so a failed update can be started again
			// through Begin.
			updateBtn.Interactable = s == Updater.State.Available || s == Updater.State.Failed;
			updateBtn.Color = s == Updater.State.Failed ? Palette.Red : Palette.Green;
		}
	}
}
