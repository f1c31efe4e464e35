/*
 * Builds and rebuilds the between-rounds shop screen from the current Game. Init must run first:
 * it makes a hidden root with a Content child, and every panel Rebuild makes lives under Content,
 * so Clear can wipe it without touching the root. Show stores the game, empties the set of shown
 * sold stamps and calls Rebuild with the entering flag raised, so panels pop in and existing
 * stamps register without slamming. Rebuild then recreates the title, each Bot's table, the House,
 * the curses and the deck pile. Buy, reroll, cleanse and leave buttons hand their work to the
 * GameController, mostly wrapped in ShopAction.
 */
using System.Collections.Generic;
using System.Linq;
using LeastCount.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View {
    /// <summary>
    /// The shop between rounds: each Bot's table of wares around the room, the House's offers
    /// in the middle, the player's curses and the deck pile.
    /// </summary>
    public sealed class ShopView : MonoBehaviour {
        /// <summary>
        /// Top seats (bots 2 and 3) use the wide size; side seats (bots 1 and 4) use the tall one.
        /// </summary>
        static readonly Vector2 TopSize = new Vector2(470, 318);
        static readonly Vector2 SideSize = new Vector2(240, 560);
        /// <summary>
        /// Bot 1 sits far left, bots 2 and 3 share the top row, and any other id falls to the far
        /// right.
        /// </summary>
        static Vector2 SeatPos(int botId) => botId switch { 1 => new Vector2(-820, -15), 2 => new Vector2(-285, 372), 3 => new Vector2(285, 372), _ => new Vector2(820, -15) };
        static bool IsSide(int botId) => botId == 1 || botId == 4;

        GameController controller;
        TableView table;
        GameObject root;
        RectTransform content;
        Game game;
        /// <summary>
        /// Keys of sold stamps already shown. Rebuilds keep it; only Show empties it.
        /// </summary>
        readonly HashSet<string> soldShown = new();
        /// <summary>
        /// True only while the Rebuild started by Show runs.
        /// </summary>
        bool entering;
        /// <summary>
        /// Shared x offset for the title, the round line and the House panel.
        /// </summary>
        const float HouseX = 15f;

        /// <summary>
        /// Needs Init first, since root is null before it.
        /// </summary>
        public bool IsOpen => root.activeSelf;

        public void Init(GameController controller, TableView table, RectTransform parent) {
            this.controller = controller;
            this.table = table;
            root = UI.MakeStretch("Shop", parent).gameObject;
            content = UI.MakeStretch("Content", root.transform);
            root.SetActive(false);
        }

        public void Show(Game g) {
            game = g;
            root.SetActive(true);
            // Clearing here, with entering set, lets stamps for wares sold before this visit
            // register silently during the first Rebuild.
            soldShown.Clear();
            entering = true;
            Rebuild();
            entering = false;
        }

        public void Hide() {
            Clear();
            root.SetActive(false);
            Tooltip.Hide();
        }

        void Clear() {
            // Only Content's children go; the Content and root objects stay for the next Rebuild.
            foreach (Transform c in content) Destroy(c.gameObject);
        }

        /// <summary>
        /// Rebuilds every panel of the shop from the current game state and tags each one's
        /// anchor. On entry the panels pop in one after another.
        /// </summary>
        public void Rebuild() {
            // With no game or no shop, the current panels are left as they are.
            if (game?.Shop == null) return;
            Clear();
            Tooltip.Hide();
            var s = game.Shop;
            var title = UI.MakeText("Title", content, "Lounge", 60, Palette.Gold, new Vector2(600, 64), new Vector2(HouseX, -66), TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UiAnchors.Tag(title, "shop.title");
            UI.AddOutline(title, new Color(0, 0, 0, 0.6f), 3f);
            // The dealer of the coming round picks the line's wording: a tinted bot name, or "You
            // Deal".
            var dealer = game.S.Players[game.S.DealerIndex];
            string who = dealer.IsBot
                ? $"<color={BotStyle.Hex(dealer.Name)}>{dealer.Name}</color> Deals"
                : "You Deal";
            UI.MakeText("Next", content, $"Next: Round {game.S.Round}  ·  {who}", 24, new Color(0.97f, 0.91f, 0.78f, 0.85f),
                new Vector2(700, 30), new Vector2(HouseX, -116), TextAnchor.MiddleCenter, FontStyle.Bold);
            // The list index goes to the table so buy callbacks can address the table by position,
            // while anchors use the BotId.
            for (int i = 0; i < s.Tables.Count; i++) TablePanel(s.Tables[i], i);
            HousePanel();
            CursePanel();
            DeckPile();
            // The panels drop in one after another when you arrive, sorted top row first,
            // then left to right.
            if (entering) {
                // Rows are bucketed by rounding y/40, so panels close in height count as one row.
                // For example, y 372 gives 9, the title at -66 gives -2, and the House at -330
                // gives -8. Higher buckets come first, then smaller x.
                var seats = content.Cast<Transform>().Select(t => (RectTransform)t)
                    .OrderByDescending(t => Mathf.Round(t.anchoredPosition.y / 40)).ThenBy(t => t.anchoredPosition.x).ToList();
                // Each child of Content pops after a staggered delay: the first at 0.10 s, the
                // fifth at 0.26 s.
                for (int i = 0; i < seats.Count; i++) UiPop.Play(seats[i].gameObject, 0.10f + i * 0.04f);
            }
        }

        void TablePanel(PatronTable t, int tableIndex) {
            var bot = game.BotAt(t);
            var tint = BotStyle.Color(bot.Name);
            bool side = IsSide(t.BotId);
            var size = side ? SideSize : TopSize;
            var box = UI.MakeImage("Table " + bot.Name, content, size, SeatPos(t.BotId), new Color(0.07f, 0.065f, 0.075f, 0.9f), 16);
            UiAnchors.Tag(box, UiAnchors.LoungeTable(t.BotId));
            UI.Dress(box, new Color(tint.r, tint.g, tint.b, 0.75f), true, 16, false);
            // Side tables stack the header top-down, top tables put it on one line.
            float half = size.y / 2;

            string epithet = $"<size=17><color=#{ColorUtility.ToHtmlStringRGB(tint * 0.8f)}>{BotStyle.Epithet(bot.Name)}</color></size>";
            // Compares the dealer index directly with the table's BotId.
            bool dealing = game.S.DealerIndex == t.BotId;
            // Height of the invisible hover strip, and how far down the wares begin.
            float headerH = side ? 96 : 80;
            Vector2 hpY;
            if (side) {
                UiAnchors.Tag(UI.MakeText("Name", box.transform, bot.Name + (dealing ? "  <size=17><color=#ffd27f>Dealer</color></size>" : ""),
                    30, tint, new Vector2(size.x - 20, 36), new Vector2(0, half - 28), TextAnchor.MiddleCenter, FontStyle.Bold), UiAnchors.LoungeName(t.BotId));
                UI.MakeText("Epithet", box.transform, epithet, 17, tint,
                    new Vector2(size.x - 20, 22), new Vector2(0, half - 54), TextAnchor.MiddleCenter);
                hpY = new Vector2(0, half - 76);
            } else {
                UiAnchors.Tag(UI.MakeText("Name", box.transform, bot.Name + " " + epithet + (dealing ? "  <size=17><color=#ffd27f>Dealer</color></size>" : ""),
                    30, tint, new Vector2(size.x - 60, 38), new Vector2(0, half - 28), TextAnchor.MiddleCenter, FontStyle.Bold), UiAnchors.LoungeName(t.BotId));
                hpY = new Vector2(0, half - 56);
            }
            // HP fraction, clamped to 0–1; MaxHp of 0 gives an empty bar. For example, 30/40 gives
            // 0.75, and negative HP shows 0 in the text below.
            float f = bot.MaxHp > 0 ? Mathf.Clamp01(bot.Hp / (float)bot.MaxHp) : 0f;
            var barFill = UI.MakeBar("Hp", box.transform, new Vector2(130, 16), hpY, Palette.HpGood);
            // MakeBar returns the fill, so the anchor tag goes on its parent, the whole bar.
            UiAnchors.Tag((RectTransform)barFill.transform.parent, UiAnchors.LoungeHp(t.BotId));
            UI.SetBar(barFill, f, 130);
            UI.MakeText("HpText", box.transform, $"{Mathf.Max(0, bot.Hp)} / {bot.MaxHp}", 14,
                new Color(1, 1, 1, 0.75f), new Vector2(130, 18), hpY + new Vector2(0, -17), TextAnchor.MiddleCenter);

            // Name, epithet, bar and numbers don't catch the pointer; the header strip below does.
            foreach (var g in box.GetComponentsInChildren<Graphic>())
                if (g != box) g.raycastTarget = false;

            // The table's identity and how it deals, shown on hovering the header.
            var identity = UI.MakeImage("Header", box.transform, new Vector2(size.x - 16, headerH), new Vector2(0, half - headerH / 2 - 4),
                new Color(0, 0, 0, 0), 0);
            var ruleHover = $"<b><color={BotStyle.Hex(bot.Name)}>{bot.Name}</color></b>\n{game.DealRule(t.Deal)}" +
                (dealing ? $"\n<size=15><color=#ffd27f>{bot.Name} deals next Round</color></size>" : "");
            HoverTip.Attach(identity, ruleHover);

            if (t.Loot) {
                // Centred on the box's top edge (y = half), so the chip straddles the border.
                var chip = UI.MakeImage("Loot", box.transform, new Vector2(176, 28), new Vector2(0, half), new Color(0.35f, 0.26f, 0.05f, 0.98f), 10);
                UI.Dress(chip, Palette.Gold, false, 10, true);
                UI.MakeText("T", chip.transform, "Toppled · 1 Free", 16, Palette.Gold, new Vector2(170, 26), Vector2.zero, TextAnchor.MiddleCenter, FontStyle.Bold);
                HoverTip.Attach(chip, $"You knocked {bot.Name} out last Round: take 1 ware here for free");
                HoverWobble.Add(chip, 1f);
            }

            // Space left for wares. Side example: half 280 and header 96 give top 176 and bottom
            // -268, so each tile is 216×217, at y 67.5 and -159.5. Top example: half 159 gives top
            // 71 and bottom -147, so tiles are 218×218 at x ±114, y -38.
            var top = half - headerH - 8;
            var bottom = -half + 12;
            for (int i = 0; i < t.Wares.Count; i++) {
                Vector2 pos, tileSize;
                if (side) { // stacked below the header
                    float h = (top - bottom - 10) / 2;
                    tileSize = new Vector2(size.x - 24, h);
                    pos = new Vector2(0, top - h / 2 - i * (h + 10));
                } else { // two across the rest
                    float w = (size.x - 24 - 10) / 2;
                    tileSize = new Vector2(w, top - bottom);
                    // Index 0 goes left; every later index goes to the right slot.
                    pos = new Vector2((i == 0 ? -1f : 1f) * (w / 2 + 5), (top + bottom) / 2);
                }
                WareTile(box.transform, t, tableIndex, t.Wares[i], i, pos, tileSize);
            }
        }

        // A Ware's kind with its rarity, or a Drink's kind, for the tile's tooltip.
        static string KindLabel(Ware w) => w.Kind switch {
            WareKind.Relic => "Relic · " + Content.RarityName(w.Rarity),
            WareKind.Joker => "Joker · " + Content.RarityName(w.Rarity),
            _ => DrinkKindLabel(w.Drink),
        };

        // When a Drink is used: during a round, or at the show.
        static string DrinkKindLabel(DrinkDef d)
            => d.Moment == DrinkMoment.Show ? "Show Drink" : "Round Drink";

        // The short button label for why a purchase can't be made, or null if there is none.
        static string ShortWhy(string why) => why switch {
            "Relic slots full" => "Slots Full",
            "No room for another Drink" => "No Room",
            "You own it" => "Owned",
            _ => null,
        };

        void WareTile(Transform parent, PatronTable t, int tableIndex, Ware w, int wareIndex, Vector2 pos, Vector2 size) {
            var rarityColor = Palette.ForRarity(w.Rarity);
            // Drinks keep their own hue instead of the rarity color.
            var frame = w.Kind == WareKind.Drink ? DrinkPrompt.ColorFor(w.Drink) : rarityColor;
            var bot = game.BotAt(t);

            // The list price line is dropped once the ware is bought.
            var desc = $"<b>{w.Name}</b>  <size=15><color=#{ColorUtility.ToHtmlStringRGB(frame)}>{KindLabel(w)}</color></size>\n{w.Description}" +
                       (w.Bought ? "" : $"\n<size=15><color=#aaaaaa>List price ${w.ListPrice}</color></size>");
            var tile = Tile(parent, pos, size, frame, desc, out var body, out var iconH);
            UiAnchors.Tag(tile, UiAnchors.Ware(t.BotId, wareIndex));
            // Centres the icon 8 below the tile top. A 218-high tile gives iconH 124 and iconY 39.
            var iconY = new Vector2(0, size.y / 2 - 8 - iconH / 2);

            if (w.Kind == WareKind.Relic) {
                // The icon square is capped by the tile width minus 30. If RelicArt returns null,
                // a tinted gem at 80% size stands in.
                float s = Mathf.Min(iconH, size.x - 30);
                if (RelicArt.Add(body, w.Relic.Id, new Vector2(s, s), iconY) == null) {
                    var gem = UI.MakeImage("Gem", body, new Vector2(s * 0.8f, s * 0.8f), iconY, rarityColor * new Color(0.55f, 0.55f, 0.55f, 1f), (int)(s * 0.4f));
                    UI.Dress(gem, rarityColor, false, (int)(s * 0.4f), true);
                }
            } else if (w.Kind == WareKind.Joker) {
                var wrap = UI.MakeRect("Card", body, new Vector2(CardView.Width, CardView.Height), iconY);
                // Scales a full-size card so its height equals iconH.
                wrap.localScale = Vector3.one * (iconH / CardView.Height);
                // The card id is built from table and ware index, so each slot's preview gets its
                // own id.
                var preview = Card.ForJoker("ware_" + tableIndex + "_" + wareIndex, new Joker { InstanceId = "preview", Def = w.Joker, UsesLeft = w.Joker.Uses }, w.Joker.Value);
                Preview(wrap, preview, w.Bought);
            } else {
                Bottle(body, iconY, iconH, frame);
            }

            TileName(body, size, w.Name);

            // The stamp key combines bot, slot and ware id, so a different ware later in the same
            // slot gets a fresh stamp.
            if (w.Bought) {
                Sold(tile, body, "Sold", t.BotId + "|" + wareIndex + "|" + w.Id);
                return;
            }
            // The button shows the price, or the short reason it can't be bought.
            var price = game.PriceOf(t, w);
            var why = game.WhyNotBuy(t, w);
            // Label priority is short reason, then free, then money plus HP, then money. For
            // example, Money 5 and Hp 3 gives "$5 + 3 HP" on a red button.
            var label = ShortWhy(why) ?? (price.Free ? "Take It"
                : price.Hp > 0 ? $"${price.Money} + {price.Hp} HP"
                : $"Buy  ${price.Money}");
            // Jokers go through controller.BuyJoker; other wares run game.BuyWare inside
            // controller.ShopAction.
            UiAnchors.Tag(BuyButton(body, size, label, price.Hp > 0 ? Palette.Red : Palette.Gold, why == null,
                w.Kind == WareKind.Joker ? () => controller.BuyJoker(tableIndex, wareIndex) : () => controller.ShopAction(() => game.BuyWare(tableIndex, wareIndex))), UiAnchors.Buy(t.BotId, wareIndex));
            HoverWobble.Add(tile, 1f);
        }

        static Image Tile(Transform parent, Vector2 pos, Vector2 size, Color frame, string tip, out RectTransform body, out float iconH) {
            var tile = UI.MakeImage("Tile", parent, size, pos, new Color(0.12f, 0.115f, 0.13f, 0.95f), 12);
            UI.Dress(tile, new Color(frame.r, frame.g, frame.b, 0.55f), false, 12, true);
            body = UI.MakeStretch("Body", tile.transform); // greyed out when sold
            // Reserves 94 for margins, the name and the button, with a floor of 40. A 280-high
            // House tile gives 186.
            iconH = Mathf.Max(40, size.y - 8 - 30 - 50 - 6);
            HoverTip.Attach(tile, tip);
            tile.raycastTarget = true; // the whole tile is hoverable
            return tile;
        }

        static void TileName(RectTransform body, Vector2 size, string name) {
            var label = UI.MakeText("Name", body, name, 21, Color.white, new Vector2(size.x - 12, 28),
                new Vector2(0, -size.y / 2 + 62), TextAnchor.MiddleCenter, FontStyle.Bold);
            label.resizeTextForBestFit = true; // long names shrink to fit the tile
            label.resizeTextMinSize = 14;
            label.resizeTextMaxSize = 21;
            label.raycastTarget = false; // the tile takes the hover
        }

        ButtonView BuyButton(RectTransform body, Vector2 size, string label, Color color, bool enabled, System.Action onClick) {
            // Button width is the tile width minus 24, capped at 200.
            var button = ButtonView.Create(body, label, new Vector2(Mathf.Min(size.x - 24, 200), 36), new Vector2(0, -size.y / 2 + 26), color, onClick, 18);
            button.Interactable = enabled;
            return button;
        }

        void Sold(Image tile, RectTransform body, string stamp, string key) {
            // Grey out what was sold and stamp the tile.
            body.gameObject.AddComponent<CanvasGroup>().alpha = 0.25f;
            Stamp(tile.transform, stamp, key);
        }

        // A drink bottle, scaled to fit the tile's art area.
        internal static void Bottle(Transform parent, Vector2 pos, float height, Color c) {
            var b = UI.MakeRect("Bottle", parent, new Vector2(40, 90), pos);
            // Scales the 90-high bottle to the art height, capped at 1.6. For example, 124 gives
            // about 1.38, and 186 is capped at 1.6.
            b.localScale = Vector3.one * Mathf.Min(1.6f, height / 90f);
            var glass = new Color(c.r * 0.35f, c.g * 0.35f, c.b * 0.35f, 0.95f);
            var body = UI.MakeImage("Body", b, new Vector2(40, 54), new Vector2(0, -18), glass, 12);
            UI.Dress(body, c, false, 12, true);
            UI.MakeImage("Liquid", body.transform, new Vector2(30, 26), new Vector2(0, -8), new Color(c.r, c.g, c.b, 0.85f), 8);
            var neck = UI.MakeImage("Neck", b, new Vector2(14, 24), new Vector2(0, 21), glass, 4);
            UI.Dress(neck, c, false, 4, true);
            // The bottle takes no raycasts, so hover falls through to the tile.
            foreach (var g in b.GetComponentsInChildren<Graphic>())
                g.raycastTarget = false;
        }

        void Stamp(Transform parent, string text, string key) {
            var stamp = UI.MakeRect("Stamp", parent, new Vector2(150, 56), Vector2.zero);
            stamp.localEulerAngles = new Vector3(0, 0, 14);
            // A stamp slams in once, the first time it appears while the shop is already open.
            if (soldShown.Add(key) && !entering) UiSlam.Play(stamp.gameObject);
            var red = new Color(0.9f, 0.22f, 0.20f);
            var frame = UI.MakeImage("Box", stamp, new Vector2(150, 56), Vector2.zero, red, 0);
            // A sliced frame sprite draws the stamp as an outlined box.
            frame.sprite = UI.Frame(10, 4);
            frame.type = Image.Type.Sliced;
            frame.raycastTarget = false;
            UI.MakeText("Text", stamp, text, 36, red, new Vector2(150, 56),
                Vector2.zero, TextAnchor.MiddleCenter, FontStyle.Bold).raycastTarget = false;
        }

        // A red no-sign over the preview of the Joker a Retire offer removes.
        static void NoSign(RectTransform holder) {
            UI.MakeImage("Grey", holder, new Vector2(CardView.Width, CardView.Height), Vector2.zero, new Color(0.12f, 0.12f, 0.14f, 0.6f), 12)
                .raycastTarget = false; // nothing on the preview steals the tile's hover
            // A 114-wide sliced frame with corner radius 57 forms a ring; the bar below is turned
            // 45° across it.
            float r = 114;
            var ring = UI.MakeImage("NoRing", holder, new Vector2(r, r), Vector2.zero, new Color(0.9f, 0.18f, 0.16f, 0.95f), 0);
            ring.sprite = UI.Frame((int)(r / 2), 10);
            ring.type = Image.Type.Sliced;
            ring.raycastTarget = false;
            var bar = UI.MakeImage("NoBar", holder, new Vector2(r * 0.92f, 11), Vector2.zero, new Color(0.9f, 0.18f, 0.16f, 0.95f), 5);
            bar.rectTransform.localEulerAngles = new Vector3(0, 0, 45);
            bar.raycastTarget = false;
        }

        void Preview(RectTransform parent, Card card, bool dim) {
            // Same face as a card in hand, but it can't be dragged or clicked.
            var face = CardView.Create(card, table, parent, Vector2.zero, true);
            face.TargetPos = Vector2.zero;
            face.TargetScale = 1f;
            // Snaps to full scale at once instead of animating in.
            face.SnapScale(1);
            face.IdleAmount = 0.5f;
            face.Draggable = false;
            // A no-op click handler, alongside dragging and interaction being turned off.
            face.Clicked = _ => { };
            face.SetInteractive(false);
        }

        // ---- The House: deck changes and drinks for sale ----

        static readonly Color HouseColor = new Color(0.36f, 0.86f, 0.62f);
        static readonly Color RerollColor = new Color(0.42f, 0.55f, 0.85f);
        static readonly Color NextRoundColor = new Color(0.86f, 0.62f, 0.3f);

        void HousePanel() {
            var s = game.Shop;
            var panelSize = new Vector2(1000, 360);
            var panel = UI.MakeImage("House", content, panelSize, new Vector2(HouseX, -330), new Color(0.05f, 0.1f, 0.08f, 0.92f), 16);
            UiAnchors.Tag(panel, "shop.house");
            UI.Dress(panel, new Color(HouseColor.r, HouseColor.g, HouseColor.b, 0.8f), false, 16, true);
            var half = panelSize.y / 2;
            int offers = s.HouseOffers.Count;
            UI.MakeText("Title", panel.transform, "The House", 32, HouseColor, new Vector2(500, 38),
                new Vector2(-140, half - 30), TextAnchor.MiddleCenter, FontStyle.Bold);

            // The offers sit in one row of equal tiles.
            for (int i = 0; i < offers; i++) {
                // Tiles are spaced 218 apart and centred on x -140. For example, three offers land
                // at -358, -140 and 78, leaving room for the buttons at x 340.
                float x = -140 + (i - (offers - 1) / 2f) * 218;
                HouseTile(panel.transform, s.HouseOffers[i], i, new Vector2(x, -26), new Vector2(200, 280));
            }

            // With this relic the heal line below is hidden; this value only affects that label.
            int healAmt = game.HasRelic("relic_short_change") ? 0 : s.RerollHeal;
            var reroll = ButtonView.Create(panel.transform, s.FreeReroll ? "Free Reroll" : $"Reroll  ${s.RerollCost}",
                new Vector2(260, 60), new Vector2(340, 70), RerollColor, () => controller.ShopAction(() => game.Reroll()), 22);
            // Even a free reroll stays disabled unless money covers RerollCost.
            reroll.Interactable = s.CanReroll && game.S.Money >= s.RerollCost;
            UiAnchors.Tag(reroll, "shop.reroll");
            if (healAmt > 0)
                UI.MakeText("RerollHeal", panel.transform, $"Every Enemy Heals {healAmt}", 16,
                    new Color(1, 1, 1, 0.6f), new Vector2(260, 22), new Vector2(340, 28), TextAnchor.MiddleCenter);
            // Next Round is always clickable; controller.LeaveShop decides what follows.
            UiAnchors.Tag(ButtonView.Create(panel.transform, "Next Round  →", new Vector2(260, 70), new Vector2(340, -90),
                NextRoundColor, controller.LeaveShop, 24), "shop.next");
        }

        void HouseTile(Transform parent, HouseOffer o, int index, Vector2 pos, Vector2 size) {
            // A non-null Drink makes this a drink offer; otherwise it is a deck change of o.Kind.
            bool isDrink = o.Drink != null;
            var frame = isDrink ? DrinkPrompt.ColorFor(o.Drink) : HouseColor;
            var desc = isDrink
                ? $"<b>{o.Drink.Name}</b>  <size=15><color=#{ColorUtility.ToHtmlStringRGB(frame)}>{DrinkKindLabel(o.Drink)}</color></size>\n{o.Drink.Description}"
                : o.Kind == DeckChangeKind.Retire
                    ? $"<b>{Game.DeckChangeName(o.Kind)}</b>  <size=15><color=#{ColorUtility.ToHtmlStringRGB(HouseColor)}>Joker Pile</color></size>\n{game.DeckChangeText(o)}"
                    : $"<b>{Game.DeckChangeName(o.Kind)}</b>  <size=15><color=#{ColorUtility.ToHtmlStringRGB(HouseColor)}>Deck Change</color></size>\n{game.DeckChangeText(o)}\n<size=15><color=#aaaaaa>Everyone Draws from this deck</color></size>";
            var tile = Tile(parent, pos, size, frame, desc, out var body, out var iconH);
            UiAnchors.Tag(tile, UiAnchors.Offer(index));
            var iconY = new Vector2(0, size.y / 2 - 8 - iconH / 2);

            if (isDrink) {
                Bottle(body, iconY, iconH, frame);
            } else {
                var wrap = UI.MakeRect("Card", body, new Vector2(CardView.Width, CardView.Height), iconY);
                wrap.localScale = Vector3.one * Mathf.Min(1.4f, iconH / CardView.Height);
                // A Retire offer shows what you'd be rid of: a Natural Joker, marked NO. Other
                // offers show the card as it would sit in your deck, with the value shift a
                // Lighten offer would give it.
                bool retires = o.Kind == DeckChangeKind.Retire;
                // Retire and WildJokers previews show a Natural Joker. Other kinds show the
                // offer's rank, with its suit only for Paint.
                var showCard = retires || o.Kind == DeckChangeKind.WildJokers
                    ? Card.NaturalJokerWithId("house_" + index)
                    : Card.WithId(o.Rank, o.Kind == DeckChangeKind.Paint ? o.Suit : Suit.None, "house_" + index);
                if (showCard.IsPlain)
                    showCard.BaseShift = game.LightenedValue(o.Rank) - Card.RankValue(o.Rank) - (o.Kind == DeckChangeKind.Lighten && !o.Bought ? 1 : 0);
                Preview(wrap, showCard, o.Bought);
                if (retires) NoSign(wrap);
            }

            TileName(body, size, game.HouseName(o));

            if (o.Bought) {
                // The key mixes slot, drink id (empty when null), kind and rank, so a rerolled
                // offer in the same slot gets its own stamp.
                Sold(tile, body, isDrink ? "Sold" : "Done", "house|" + index + "|" + o.Drink?.Id + o.Kind + o.Rank);
                return;
            }
            var why = game.WhyNotBuyHouse(o);
            // Retire goes to the controller to pick a Joker; every other offer buys directly
            // through ShopAction.
            bool retire = !isDrink && o.Kind == DeckChangeKind.Retire;
            UiAnchors.Tag(BuyButton(body, size, ShortWhy(why) ?? $"Buy  ${game.HousePrice(o)}", isDrink ? Palette.Gold : HouseColor * new Color(0.8f, 0.8f, 0.8f, 1f), why == null,
                retire ? () => controller.ChooseJokerToRetire(index) : () => controller.ShopAction(() => game.BuyHouse(index))),
                UiAnchors.OfferBuy(index));
            HoverWobble.Add(tile, 1f);
        }

        // The player's persistent curses, under the player panel, in columns of five, with a
        // Cleanse button per curse when one can be cleared. Absent when empty.
        void CursePanel() {
            var s = game.S;
            int n = s.Debuffs.Count;
            if (n == 0) return;
            bool cleansing = game.CanClearDebuff;
            // Curses fill columns of five. For example, seven curses give 2 columns and 5 rows;
            // with Cleanse each column is 262 wide, so the panel is 560×246.
            int cols = (n + 5 - 1) / 5;
            int rows = Mathf.Min(n, 5);
            float colW = 150 + (cleansing ? 104 + 8 : 0);
            float width = 24 + cols * colW + (cols - 1) * 12;
            float height = 34 + rows * 40 + 12;
            // Places the panel's top 61 below the player panel's lounge position.
            var anchor = Hud.PlayerPanelLounge + new Vector2(0, -(61 + height / 2f));
            var panel = UI.MakeImage("Curses", content, new Vector2(width, height), anchor, new Color(0.12f, 0.03f, 0.04f, 0.88f), 14);
            UI.Dress(panel, new Color(0.95f, 0.35f, 0.3f, 0.7f), false, 14, true);
            UiAnchors.Tag(panel, "shop.curses");
            float top = height / 2;
            float left = -width / 2 + 12;
            var heading = UI.MakeText("Title", panel.transform, "Curses", 20, new Color(1f, 0.55f, 0.5f), new Vector2(width - 20, 30),
                new Vector2(0, top - 17 - 2), TextAnchor.MiddleCenter, FontStyle.Bold);
            // The heading's tooltip shows how many knockouts are banked.
            HoverTip.Attach(heading,
                $"Knockouts banked: {game.S.KnockoutBank}");
            for (int i = 0; i < n; i++) {
                var d = s.Debuffs[i];
                // Curse i goes in column i/5, row i%5. x is the cell's left edge, so the cell
                // centres at x+75 and the Cleanse button sits 8 to its right.
                float x = left + (i / 5) * (colW + 12);
                float y = top - 34 - 20 - (i % 5) * 40;
                var cell = UI.MakeImage("Curse", panel.transform, new Vector2(150, 34), new Vector2(x + 75, y),
                    new Color(0.42f, 0.06f, 0.07f, 0.95f), 8);
                UI.Dress(cell, new Color(0.95f, 0.35f, 0.3f, 0.8f), false, 8, true);
                UI.MakeText("T", cell.transform, d.Def.Name, 16, new Color(1f, 0.85f, 0.8f), new Vector2(142, 30),
                    Vector2.zero, TextAnchor.MiddleCenter, FontStyle.Bold);
                HoverTip.Attach(cell, $"<b><color=#ff8a7a>{d.Def.Name}</color></b>\n{d.Def.Description}");
                HoverWobble.Add(cell, 1f);
                if (cleansing && game.CanCleanse(d)) {
                    // Each button captures its own curse.
                    var target = d;
                    UiAnchors.Tag(ButtonView.Create(panel.transform, "Cleanse", new Vector2(104, 34),
                        new Vector2(x + 150 + 8 + 52, y), Palette.Green, () => controller.ClearDebuff(target), 17), UiAnchors.Cleanse(i));
                }
            }
        }

        // The deck pile, left of the table's joker pile position, with its "Deck" title;
        // clicking it shows the deck.
        void DeckPile() {
            var center = TableView.JokerPilePos + new Vector2(-170, 0);
            var size = new Vector2(CardView.Width, CardView.Height);
            var deck = UI.MakeRect("DeckPile", content, size, center);
            UiAnchors.Tag(deck, "shop.deck");
            for (int i = 0; i < 4; i++) {
                // Each new back is moved to the front of the sibling order, so it draws behind.
                // The back at (0,0) ends lowest and the one at (4.5,7.5) on top.
                var back = UI.MakeRect("Back", deck, size, new Vector2(-i * 1.5f, -i * 2.5f) + new Vector2(4.5f, 7.5f));
                back.SetAsFirstSibling();
                CardView.BuildBack(back);
            }
            // Shrinks the stack to 0.85, matching the wobble strength below.
            deck.localScale = Vector3.one * 0.85f;
            // The click area is 16 larger than the card in each direction, so the offset backs are
            // covered.
            ClickArea.Create(deck, size + new Vector2(16, 16), Vector2.zero, Color.white, controller.ViewDeck);
            HoverWobble.Add(deck, 0.85f);
            // Added to Content rather than the pile, so the title is not shrunk with the stack.
            UI.MakeText("Title", content, "Deck", 26, new Color(1, 1, 1, 0.85f), new Vector2(220, 30), center + new Vector2(0, 104), TextAnchor.MiddleCenter, FontStyle.Bold);
        }
    }
}
