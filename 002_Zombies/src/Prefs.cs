/*
 * Keeps sound, music, vibration, rule set, last players, tutorial tips and achievements, a table
 * of counters, and the names of up to fifteen save slots, all in the application's isolated
 * storage. Settings and counters go to two separate XML files through the private Read and Write
 * helpers. Load reads both files and then rebuilds the slot list from the *.sav files present,
 * while Save and SaveStats each write only their own file. The constructor sets defaults first, so
 * a missing file leaves those defaults in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Tutorial;

namespace Belvefen.Zombies
{
    /// <summary>
    /// The player's settings, statistics and save slots, kept in isolated storage.
    /// </summary>
    internal class Prefs
    {
        private const string SettingsFile = "settings.xml";
        private const string StatsFile = "stats.xml";
        private const string TrialSaveSlot = "trialmode.sav";
        private const int MaxSaveSlots = 15;

        // The statistics listed on the stats screen (each is also a text key).
        public static readonly string[] DisplayedStats = new string[] {
            "games_played", "stat_helipad_win", "stat_zombiekills_win", "player_deaths", "zombies_moved", "cards_played" };

        private IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication();
        /// <summary>
        /// Counters by key; a key that was never incremented reads as 0 through GetStat.
        /// </summary>
        private Dictionary<string, int> stats = new Dictionary<string, int>();

        public Prefs()
        {
            ActiveGame = "";
            // Games always has MaxSaveSlots entries, and empty slots hold "" rather than null,
            // which NumSavedGames and the slot methods rely on.
            Games = Enumerable.Repeat("", MaxSaveSlots).ToArray();
            EarnedAchievements = new List<string>();
            // Reset leaves ActiveGame, Games and EarnedAchievements untouched.
            Reset();
        }

        #region Settings
        public int SoundLevel { get; set; }         // 0 off, 1 low, 2 medium, 3 high
        public int MusicLevel { get; set; }         // 1 on, 0 off
        public bool VibrationEnabled { get; set; }
        public string RuleSet { get; set; }
        public List<PlayerData> Players { get; private set; }
        public List<TutorialTip> CompletedTips { get; private set; }
        public List<string> EarnedAchievements { get; private set; }  // earned in the trial, awarded once bought
        public string ActiveGame { get; set; }

        public float SoundVolume
        {
            // Maps levels 0..3 to volumes 0, 0.33, 0.67 and 1.
            get { return SoundLevel / 3.0f; }
        }

        public PlayerData SignedInPlayer
        {
            get { return Players.Find(p => p.IsSignedInGamer); }
        }

        public void Reset()
        {
            SoundLevel = 3;
            MusicLevel = 1;
            VibrationEnabled = true;
            RuleSet = "";
            // New lists replace the old ones, so code still holding the previous lists does not
            // see the reset.
            Players = new List<PlayerData>();
            CompletedTips = new List<TutorialTip>();
        }

        // Keeps the last game's players; a computer player is kept by its personality's key.
        public void UpdatePlayersList(List<PlayerData> players)
        {
            // Copies each player, so later edits to the caller's list do not change the stored
            // one; for a computer player the name holds Personality.Key.
            Players = players.Select(p => new PlayerData() {
                Brain = p.Brain,
                Name = (p.Brain == Brain.Computer) ? p.Personality.Key : p.Name,
                Color = p.Color,
                PlayerTokenColor = p.PlayerTokenColor,
                IsSignedInGamer = p.IsSignedInGamer,
                TutorialTipsEnabled = p.TutorialTipsEnabled,
                CardTipsEnabled = p.CardTipsEnabled }).ToList();
        }

        public void Load()
        {
            XElement settings = Read(SettingsFile);
            if (settings != null)
            {
                // Explicit XElement conversions: a missing int or bool element throws, while a
                // missing string element reads as null.
                SoundLevel = (int)settings.Element("SoundLevel");
                MusicLevel = (int)settings.Element("MusicLevel");
                VibrationEnabled = (bool)settings.Element("VibrationEnabled");
                RuleSet = (string)settings.Element("RuleSet");
                ActiveGame = (string)settings.Element("ActiveGame");
                // Enums are parsed back from the names Save writes, and Color is rebuilt from the
                // packed uint Save stores.
                Players = settings.Element("Players").Elements().Select(e => new PlayerData() {
                    Brain = Enum.Parse<Brain>((string)e.Attribute("Brain")),
                    Name = (string)e.Attribute("Name"),
                    Color = new Color((uint)e.Attribute("Color")),
                    PlayerTokenColor = Enum.Parse<PlayerTokenColor>((string)e.Attribute("PlayerTokenColor")),
                    IsSignedInGamer = (bool)e.Attribute("IsSignedInGamer"),
                    TutorialTipsEnabled = (bool)e.Attribute("TutorialTipsEnabled"),
                    CardTipsEnabled = (bool)e.Attribute("CardTipsEnabled") }).ToList();
                CompletedTips = settings.Element("CompletedTips").Elements().Select(e => Enum.Parse<TutorialTip>(e.Value)).ToList();
                EarnedAchievements = settings.Element("EarnedAchievements").Elements().Select(e => e.Value).ToList();
            }

            XElement savedStats = Read(StatsFile);
            if (savedStats != null)
            {
                // Each Stat element's Key attribute and integer content form one entry; the whole
                // table is replaced, and a repeated key throws.
                stats = savedStats.Elements().ToDictionary(e => (string)e.Attribute("Key"), e => (int)e);
            }

            // The slot list is refreshed from storage even when neither file exists.
            UpdateGameList();
        }

        public void Save()
        {
            // A null player name is written as "", so it loads back as an empty string rather than
            // null.
            Write(SettingsFile, new XElement("Prefs",
                new XElement("SoundLevel", SoundLevel),
                new XElement("MusicLevel", MusicLevel),
                new XElement("VibrationEnabled", VibrationEnabled),
                new XElement("RuleSet", RuleSet),
                new XElement("ActiveGame", ActiveGame),
                new XElement("Players", Players.Select(p => new XElement("Player",
                    new XAttribute("Brain", p.Brain),
                    new XAttribute("Name", p.Name ?? ""),
                    new XAttribute("Color", p.Color.PackedValue),
                    new XAttribute("PlayerTokenColor", p.PlayerTokenColor),
                    new XAttribute("IsSignedInGamer", p.IsSignedInGamer),
                    new XAttribute("TutorialTipsEnabled", p.TutorialTipsEnabled),
                    new XAttribute("CardTipsEnabled", p.CardTipsEnabled)))),
                new XElement("CompletedTips", CompletedTips.Select(t => new XElement("Tip", t))),
                new XElement("EarnedAchievements", EarnedAchievements.Select(a => new XElement("Achievement", a)))));
        }
        #endregion

        #region Statistics
        public int GetStat(string key)
        {
            int value;
            // TryGetValue leaves value at 0 for an unknown key.
            stats.TryGetValue(key, out value);
            return value;
        }

        public void IncrementStat(string key)
        {
            stats[key] = GetStat(key) + 1;
        }

        public void ResetStats()
        {
            // Only the in-memory table is cleared; the stats file keeps the old values until
            // SaveStats runs.
            stats.Clear();
        }

        public void SaveStats()
        {
            Write(StatsFile, new XElement("Stats", stats.Select(s => new XElement("Stat", new XAttribute("Key", s.Key), s.Value))));
        }
        #endregion

        #region Save slots
        // Save slot file names; "" is an empty slot.
        public string[] Games { get; private set; }

        public int NumSavedGames
        {
            get { return Games.Count(g => g.Length > 0); }
        }

        public bool HasSavedGame()
        {
            return NumSavedGames > 0;
        }

        // The slots are the saved games found in storage.
        public void UpdateGameList()
        {
            // Slots are filled in the order GetFileNames returns; files past the fifteenth are not
            // listed, and slots beyond the file count become empty.
            string[] files = storage.GetFileNames("*.sav");
            for (int i = 0; i < Games.Length; i++)
            {
                Games[i] = (i < files.Length) ? files[i] : "";
            }
        }

        // Names the save file of a new game and lists it; the trial has a single slot.
        public string ReserveSaveSlot()
        {
            // The trial always uses its one fixed name. Otherwise the loop takes the lowest
            // gameN.sav not already in Games, so with game0.sav and game2.sav listed it returns
            // game1.sav; only Games is checked, not storage.
            string name = XnaGame.IsTrialMode() ? TrialSaveSlot : null;
            for (int i = 0; name == null; i++)
            {
                if (!Games.Contains("game" + i + ".sav"))
                    name = "game" + i + ".sav";
            }

            // The name goes into the first empty slot unless it is already listed; with all slots
            // full it is returned without being listed.
            int free = Array.IndexOf(Games, "");
            if (!Games.Contains(name) && free >= 0)
                Games[free] = name;
            return name;
        }

        // Deletes the saved game, its header and thumbnail, and frees the slot.
        public void DeleteSaveSlot(string name)
        {
            // The save, its .info header and its .png share a base name, e.g. game1.sav,
            // game1.info and game1.png; files that do not exist are skipped.
            foreach (string file in new string[] { name, Path.ChangeExtension(name, ".info"), Path.ChangeExtension(name, ".png") })
            {
                if (storage.FileExists(file))
                    storage.DeleteFile(file);
            }

            int slot = Array.IndexOf(Games, name);
            if (slot >= 0)
                Games[slot] = "";
        }
        #endregion

        private XElement Read(string file)
        {
            // A missing file gives null, which Load treats as keeping the defaults; a malformed
            // file throws from XElement.Load.
            if (!storage.FileExists(file))
                return null;
            using (Stream stream = storage.OpenFile(file, FileMode.Open))
                return XElement.Load(stream);
        }

        private void Write(string file, XElement root)
        {
            // FileMode.Create replaces any existing file, so each write stores the whole document.
            using (Stream stream = storage.OpenFile(file, FileMode.Create))
                root.Save(stream);
        }
    }
}
