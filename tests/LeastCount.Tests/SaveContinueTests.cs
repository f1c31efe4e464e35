/*
 * Checks that a run's save file in DataPath is written at the results and in the Lounge, loaded by
 * the title's Continue, and deleted when a run ends or a New Run starts. Two tests drive the
 * booted game, with -autoplay playing on while a condition is polled. The rest call Game.ToSave
 * and Game.FromSave directly, to see how fields are folded, skipped or restored. ReadSave parses
 * the JSON file with JsonUtility into SaveData.
 */
using System.IO;
using System.Linq;
using LeastCount.Core;
using UnityEngine;
using Player = UnityPlayer.Player;
using Xunit;

namespace LeastCount.Tests
{
    /// <summary>Save and Continue: the save written at the results and in the Lounge, read back by the title's Continue.</summary>
    public class SaveContinueTests : Booted
    {
        /// <summary>
        /// Joined on every use, so it follows DataPath when a test points it at a new folder.
        /// </summary>
        string SavePath => Path.Combine(DataPath, "least_count_save.json");

        SaveData ReadSave() => JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath));

        [Fact]
        public void ALoungeSaveContinuesAfterARestartAndNewRunDeletesIt()
        {
            Boot("-autoplay", "-seed", "3");
            // Polls for up to 480 × 0.25 s, 120 s in all, while autoplay runs until the first save
            // appears.
            for (int i = 0; i < 480 && !File.Exists(SavePath); i++) Player.Wait(0.25f);
            Assert.Equal("Results", ReadSave().phase);   // first written at the round's results
            // Then waits until round 2 has begun, by which point the Lounge has rewritten the save
            // with phase "Shop".
            for (int i = 0; i < 120 && (G.S.Phase != Phase.Round || G.S.Round < 2); i++) Player.Wait(1f);
            var saved = ReadSave();
            Assert.Equal("Shop", saved.phase);

            Boot();   // the program started again, same data folder
            Assert.True(OnScreen("Continue"));
            Click("Continue", 2f);
            Assert.True(OnScreen("Lounge"));
            Assert.Equal(Phase.Shop, G.S.Phase);
            // Money, HP, round, the relic, joker and drink ids, and each ware's id and bought flag
            // must all match the save.
            Assert.Equal((saved.money, saved.playerHp, saved.round), (G.S.Money, G.S.PlayerHp, G.S.Round));
            Assert.Equal(saved.relics, G.S.Relics.Select(r => r.Id));
            Assert.Equal(saved.jokers.Select(j => j.defId), G.S.JokerPile.Select(j => j.Def.Id));
            Assert.Equal(saved.drinks, G.S.Drinks.Select(d => d.Id));
            Assert.Equal(saved.shop.tables.SelectMany(t => t.wares.Select(w => (w.defId, w.bought))),
                G.Shop.Tables.SelectMany(t => t.Wares.Select(w => (w.Id, w.Bought))));
            // The loaded log is the saved one plus an important "Run loaded." line; the "!" or
            // space prefix encodes Important.
            Assert.Equal(saved.log.Append("!Run loaded."), G.Log.Select(l => (l.Important ? "!" : " ") + l.Text));

            // The Lounge's deck opens its viewer.
            Click(PlayerLoopHost.Elements().Where(e => e.Name == "ClickArea").First(e => e.Object.transform.parent.name == "DeckPile").Number.ToString(), 0.5f);
            Assert.True(OnScreen("Your Deck"));
            Click("Close", 0.5f);

            Player.Run("key escape");
            // Save And Quit keeps Continue on the title; New Run then deletes the save and starts
            // at round 1.
            Click("Save And Quit To Menu", 2f);
            Assert.True(OnScreen("Continue"));
            Click("New Run", 2f);
            Assert.False(File.Exists(SavePath));
            Assert.Equal(1, G.S.Round);
        }

        [Fact]
        public void ARunThatEndsDeletesItsSave()
        {
            // A save already at FinalRound is written into a fresh temp folder before boot, so
            // Continue resumes the last round.
            var last = Game.NewRun(5).ToSave();
            last.round = Game.FinalRound;
            DataPath = Path.Combine(Path.GetTempPath(), "lc-test-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            File.WriteAllText(SavePath, JsonUtility.ToJson(last));

            Boot("-title", "-autoplay", "-seed", "5");
            Click("Continue", 2f);
            Assert.True(File.Exists(SavePath));   // written again in the Lounge
            // Autoplay runs for up to 300 waits of 1 s until the run's end removes the file.
            for (int i = 0; i < 300 && File.Exists(SavePath); i++) Player.Wait(1f);
            Assert.False(File.Exists(SavePath));
            // Either the game still reports that it is over, or it has already returned to the
            // title.
            Assert.True(G?.IsOver ?? OnScreen("New Run"));
        }

        // ----- What FromSave folds or skips -----

        [Fact]
        public void LegacyCleanseCountsFoldIntoTheKnockoutBankAndUnknownIdsAreSkipped()
        {
            var d = Game.NewRun(9).ToSave();
            (d.knockoutBank, d.cleanseCredits, d.knockoutsToCleanse) = (3, 2, 1);
            // Ids with nothing behind them are dropped while known ones load; the unknown curse
            // leaves no debuffs, and the unknown joker leaves the pile one short.
            d.relics.AddRange(new[] { "relic_gone", "relic_hp" });
            d.drinks.AddRange(new[] { "drink_gone", "drink_bloody_mary" });
            d.debuffs.Add(new SavedDebuff { defId = "curse_gone" });
            d.jokers.Add(new SavedJoker { instanceId = "j90", defId = "sj_gone", usesLeft = -1 });
            var g = Game.FromSave(d);
            Assert.Equal(3 + 2 * 2 + 1, g.S.KnockoutBank);
            Assert.Equal(new[] { "relic_hp" }, g.S.Relics.Select(r => r.Id));
            Assert.Equal(new[] { "drink_bloody_mary" }, g.S.Drinks.Select(x => x.Id));
            Assert.Empty(g.S.Debuffs);
            Assert.Equal(d.jokers.Count - 1, g.S.JokerPile.Count);
            Assert.Equal(Phase.Shop, g.S.Phase);
            Assert.Equal("Run loaded.", g.Log.Last().Text);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ANaturalJokerComesBackAsAWhittleOnlyWhenNoneIsHeld(bool whittleHeld)
        {
            // Either way exactly one Whittle results: a saved natural Joker becomes a Whittle only
            // when none is held, and otherwise it is dropped.
            var d = Game.NewRun(9).ToSave();
            d.jokers.Clear();
            if (whittleHeld) d.jokers.Add(new SavedJoker { instanceId = "j1", defId = "sj_whittle", usesLeft = -1 });
            d.jokers.Add(new SavedJoker { instanceId = "j2", defId = Content.NaturalJoker.Id, usesLeft = -1 });
            Assert.Equal(new[] { "sj_whittle" }, Game.FromSave(d).S.JokerPile.Select(j => j.Def.Id));
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(2, true)]
        public void TheSavedShopIsRestoredOnlyFromVersion2(int version, bool restored)
        {
            var g = Game.NewRun(11);
            g.S.Phase = Phase.Results;
            // The phase is set to Results before EnterShop, so that ToSave has a shop to write.
            g.EnterShop();
            var d = g.ToSave();
            d.shop.tables[0].wares[0].bought = true;
            d.shop.tables[0].wares[0].listPrice = 99;
            // Only a version 2 save keeps the edited bought flag and the price of 99; version 1
            // loses them.
            d.version = version;
            var w = Game.FromSave(d).Shop.Tables[0].Wares[0];
            Assert.Equal(restored, w.Bought && w.ListPrice == 99);
        }
    }
}
