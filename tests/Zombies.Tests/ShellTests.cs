using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using Belvefen.Zombies;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Tutorial;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace Zombies.Tests
{
    // The shell: settings, stats and save slots kept across a restart, Escape as Back, trial achievements, sound.
    // They share the running game's collection: it uses the same store and statics.
    [Collection("Game")]
    public class ShellTests
    {
        static readonly IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();

        public ShellTests()
        {
            RunningGame.AtMainMenu();
            foreach (string file in store.GetFileNames())
                store.DeleteFile(file);
        }

        static void HoldKeys(params Keys[] keys)
        {
            typeof(Keyboard).GetMethod("SetKeys", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new List<Keys>(keys) });
        }

        [Fact]
        public void SettingsPlayersAndStatsSurviveARestart()
        {
            var prefs = new Prefs();
            prefs.SoundLevel = 1;
            prefs.MusicLevel = 0;
            prefs.VibrationEnabled = false;
            prefs.RuleSet = "classic";
            prefs.CompletedTips.Add(TutorialTip.PlaceTile);
            prefs.UpdatePlayersList(new List<PlayerData> {
                new PlayerData { Brain = Brain.Human, Name = "Player 1", IsSignedInGamer = true, CardTipsEnabled = false, PlayerTokenColor = PlayerTokenColor.Green },
                new PlayerData { Brain = Brain.Computer, Name = "Shown name", Personality = new AiPersonality { Key = "cpu_key" }, Color = Color.Red } });
            prefs.IncrementStat("games_played");
            prefs.IncrementStat("games_played");
            prefs.Save();
            prefs.SaveStats();

            var loaded = new Prefs();
            loaded.Load();
            Assert.Equal(new object[] { 1, 0, false, "classic" }, new object[] { loaded.SoundLevel, loaded.MusicLevel, loaded.VibrationEnabled, loaded.RuleSet });
            Assert.Equal(new[] { TutorialTip.PlaceTile }, loaded.CompletedTips);
            Assert.False(loaded.SignedInPlayer.CardTipsEnabled);
            Assert.Equal(PlayerTokenColor.Green, loaded.SignedInPlayer.PlayerTokenColor);
            Assert.Equal("cpu_key", loaded.Players[1].Name);    // GameSetup finds the computer player by its personality's key
            Assert.Equal(Color.Red, loaded.Players[1].Color);
            Assert.Equal(2, loaded.GetStat("games_played"));
            Assert.Equal(0, loaded.GetStat("player_deaths"));
        }

        [Fact]
        public void TrialSaveSlotIsReservedListedOnceWrittenAndDeletedWithItsFiles()
        {
            var prefs = new Prefs();
            prefs.Load();
            string slot = prefs.ReserveSaveSlot();
            Assert.Equal("trialmode.sav", slot);     // the name the main menu continues in the trial
            Assert.Equal(slot, prefs.ReserveSaveSlot());
            Assert.Equal(1, prefs.NumSavedGames);

            prefs.UpdateGameList();                   // never saved: not a saved game
            Assert.False(prefs.HasSavedGame());

            foreach (string file in new[] { slot, "trialmode.info", "trialmode.png" })
                store.CreateFile(file).Dispose();
            var restarted = new Prefs();
            restarted.Load();
            Assert.Contains(slot, restarted.Games);

            restarted.DeleteSaveSlot(slot);
            Assert.False(restarted.HasSavedGame());
            Assert.Empty(store.GetFileNames("trialmode.*"));
        }

        [Fact]
        public void EscapeReachesTheScreensAsTheBackButton()
        {
            // Between two frames, so the running game's own input never sees the key.
            RunningGame.Instance.Do(() =>
            {
                var input = new Input();
                input.Initialize();

                HoldKeys(Keys.Escape);
                input.Update(new GameTime());
                Assert.Equal(ButtonState.Pressed, input[PlayerIndex.One].CurrentGamePadState.Buttons.Back);
                Assert.Equal(ButtonState.Released, input[PlayerIndex.One].PreviousGamePadState.Buttons.Back);

                HoldKeys();
                input.Update(new GameTime());
                Assert.Equal(ButtonState.Released, input[PlayerIndex.One].CurrentGamePadState.Buttons.Back);
            });
        }

        [Fact]
        public void AchievementEarnedInTheTrialIsKeptForLater()
        {
            RunningGame.Instance.Do(() =>
            {
                XnaGame.Prefs.EarnedAchievements.Clear();
                XnaGame.AwardAchievement(ZombiesAchievement.OmegaMan);
                XnaGame.AwardAchievement(ZombiesAchievement.OmegaMan);
            });

            var restarted = new Prefs();
            restarted.Load();
            Assert.Equal(new[] { ZombiesAchievement.OmegaMan }, restarted.EarnedAchievements);
        }

        [Fact]
        public void AudioManagerPlaysACueAndTheMenuMusicFromTheBuiltContent()
        {
            RunningGame.Instance.Do(() => AudioManager.PlayCue(AudioManager.SoundCue.Select));
            object manager = typeof(AudioManager).GetField("audioManager", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var slots = (Array)typeof(AudioManager).GetField("soundEffects", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager);
            object select = slots.GetValue((int)AudioManager.SoundCue.Select);
            var instances = (List<SoundEffectInstance>)select.GetType().GetField("Instances").GetValue(select);
            Assert.Equal(SoundState.Playing, Assert.Single(instances).State);

            RunningGame.Instance.Do(() => AudioManager.PlayMusic(AudioManager.MusicLoop.Menu));
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
            Assert.True(MediaPlayer.IsRepeating);
        }
    }
}
