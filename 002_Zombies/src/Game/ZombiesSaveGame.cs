/*
 * Turns a running match into SaveGameData and back, and writes and reads the small XML header
 * stored next to each save. Players are saved as their index in game.Players and cards by key.
 * UpdateSaveGame, SavePlayer and SaveCard write those indices, and LoadPlayerFromSave and LoadCard
 * turn them back into objects of the same game, so the players list must be in the same order when
 * loading. CreateSaveGame wraps UpdateSaveGame for a new match, and SaveHeader and LoadHeader run
 * XmlSerializer on a .info file named after SaveFileName.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using Belvefen.Zombies.Tutorial;

namespace Belvefen.Zombies.Game
{
    /// <summary>
    /// Builds the save game data of a match, restores players from it, and writes and reads
    /// the header (.info) that the games list shows.
    /// </summary>
    static class ZombiesSaveGame
    {
        /// <summary>
        /// Creates the save game data for a new match.
        /// </summary>
        public static SaveGameData CreateSaveGame(ZombiesGame game)
        {
            var data = new SaveGameData();
            UpdateSaveGame(ref data, game);
            // IsValid is set only here, after the snapshot is filled; UpdateSaveGame leaves it as
            // it was.
            data.IsValid = true;
            return data;
        }

        /// <summary>
        /// Takes a snapshot of the match: map, zombies, decks, players and the current player's phases.
        /// </summary>
        public static void UpdateSaveGame(ref SaveGameData data, ZombiesGame game)
        {
            // Every list in data is replaced by a fresh one below, so the snapshot keeps no
            // entries from an earlier call.
            data.Name = game.SaveFileName;
            data.RandomSeed = game.RandomSeed;
            data.DiceRolled = game.DiceRolled;
            data.TurnCount = game.TurnCount;
            // IndexOf gives -1 if the current player is not in the list.
            data.CurrentPlayer = game.Players.IndexOf(game.CurrentPlayer);

            data.Players = new List<PlayerSaveData>();
            foreach (var player in game.Players)
            {
                data.Players.Add(SavePlayer(player, game));
            }

            var current = game.CurrentPlayer;
            data.Phases = new List<Phase>();
            // The phase list starts with the running phase, unless it is None or Pending, followed
            // by the queued phases in order: Movement with two pending phases gives [Movement, p1,
            // p2], while None gives only the pending ones.
            if (current.CurrentPhase != Phase.None && current.CurrentPhase != Phase.Pending)
            {
                data.Phases.Add(current.CurrentPhase);
            }
            data.Phases.AddRange(current.pendingPhases);

            data.Map = new List<MapTileSaveData>();
            foreach (var tile in game.Map.PlacedTiles)
            {
                var ts = new MapTileSaveData
                {
                    Name = tile.Name,
                    PlacedBy = game.Players.IndexOf(tile.PlacedBy),
                    TurnPlaced = tile.TurnPlaced,
                    Location = tile.Location,
                    Facing = tile.Facing,
                    Hearts = new List<Location>(),
                    Bullets = new List<Location>()
                };
                // Walks the tile's 3x3 cells. Each heart or bullet token adds its cell's Location
                // once, so two hearts on one cell list that location twice, and tokens of any
                // other kind are not saved.
                for (int r = 0; r < 3; ++r)
                {
                    for (int c = 0; c < 3; ++c)
                    {
                        var cell = tile.Cells[r][c];
                        foreach (var token in cell.Tokens)
                        {
                            if (token is HeartToken)
                                ts.Hearts.Add(cell.Location);
                            else if (token is BulletToken)
                                ts.Bullets.Add(cell.Location);
                        }
                    }
                }
                data.Map.Add(ts);
            }

            data.Zombies = new List<ZombieSaveData>();
            foreach (var zombie in game.Zombies)
            {
                // Dead zombies are saved too, with IsDead set.
                data.Zombies.Add(new ZombieSaveData
                {
                    Location = zombie.Token.Location,
                    Gender = zombie.Gender,
                    IsDead = zombie.IsDead,
                    Facing = zombie.Token.Facing
                });
            }

            data.MapDeck = new List<string>();
            // Decks are written by index, so the saved lists keep the current card order; the
            // event deck and its discard pile go to separate lists.
            for (int i = 0; i < game.MapDeck.Count; ++i)
            {
                data.MapDeck.Add(game.MapDeck[i].Name);
            }

            data.EventDeck = new List<string>();
            for (int i = 0; i < game.EventDeck.Count; ++i)
            {
                data.EventDeck.Add(game.EventDeck.GetCard(i).Key);
            }
            data.EventDiscard = new List<string>();
            for (int i = 0; i < game.EventDeck.DiscardCount; ++i)
            {
                data.EventDiscard.Add(game.EventDeck.GetDiscard(i).Key);
            }
        }

        /// <summary>
        /// Restores a player's cards, tokens, counters and tips, and puts the player's token on the map.
        /// </summary>
        public static void LoadPlayerFromSave(Player player, PlayerSaveData data, ZombiesGame game)
        {
            // Hand and cards in play are cleared first, so loading onto a player who already holds
            // cards replaces them rather than adding to them.
            player.Hand.Clear();
            foreach (var card in data.Hand)
            {
                player.Hand.Add(LoadCard(card, game));
            }
            player.CardsInPlay.Clear();
            foreach (var card in data.CardsInPlay)
            {
                player.CardsInPlay.Add(LoadCard(card, game));
            }

            player.Hearts = data.Hearts;
            player.Bullets = data.Bullets;
            player.Trophies = data.Trophies;
            player.TotalKills = data.TotalKills;
            player.Deaths = data.Deaths;
            player.ZombiesKilled = data.ZombiesKilled;
            player.TokensCollected = data.TokensCollected;
            player.HeartsUsed = data.HeartsUsed;
            player.BulletsUsed = data.BulletsUsed;
            player.HasPlayedEventCard = data.HasPlayedEventCard;
            player.TurnsSinceLastDiscard = data.TurnsSinceLastDiscard;
            player.MovementRemaining = data.MovementRemaining;
            player.ZombiesLeftToMove = data.ZombiesLeftToMove;
            player.SkipTurn = data.SkipTurn;
            player.SkipMovementPhase = data.SkipMovementPhase;
            player.IsClaustrophobic = data.IsClaustrophobic;
            player.CardTipsEnabled = data.CardTipsEnabled;
            player.TutorialTipsEnabled = data.TutorialTipsEnabled;
            player.CompletedTips.Clear();
            // Saved data without a tips list leaves CompletedTips empty.
            if (data.CompletedTips != null)
            {
                player.CompletedTips.AddRange(data.CompletedTips);
            }

            // The token is put on the map last, at the saved location.
            game.Map.PlaceToken(player.Token, data.Location);
        }

        /// <summary>
        /// Writes the header of the game's save file (.info), naming the rule set and computer players by their keys.
        /// </summary>
        public static void SaveHeader(ZombiesGame game)
        {
            var info = new SaveGameInfo
            {
                IsValid = true,
                Version = XnaGame.Version,
                Name = game.SaveFileName,
                RuleSet = game.RuleSet.Key,
                TurnCount = game.TurnCount,
                LastPlayed = DateTime.Now,
                Players = new List<PlayerInfo>()
            };
            foreach (var player in game.Players)
            {
                // Computer players are stored under their Key rather than a display name and
                // marked as Brain.Computer.
                var computer = player as ComputerPlayer;
                info.Players.Add(new PlayerInfo
                {
                    Name = computer != null ? computer.Key : player.Name,
                    Brain = computer != null ? Brain.Computer : Brain.Human,
                    Color = player.Color,
                    TokenColor = player.Token.Color,
                    IsSignedInGamer = player.IsSignedInGamer
                });
            }

            // The header sits next to the save with the extension swapped, e.g. game0.sav becomes
            // game0.info; FileMode.Create overwrites an existing header.
            using (var s = XnaGame.GetFileStream(Path.ChangeExtension(game.SaveFileName, ".info"), FileMode.Create))
            {
                var ser = new XmlSerializer(typeof(SaveGameInfo));
                ser.Serialize(s, info);
            }
        }

        /// <summary>
        /// Reads a save game header; an unreadable header comes back with IsValid false.
        /// </summary>
        public static SaveGameInfo LoadHeader(string infoFile)
        {
            // Any exception, such as a missing file or unreadable XML, yields a fresh SaveGameInfo
            // whose IsValid is false, so callers check IsValid instead of catching.
            try
            {
                using (var s = XnaGame.GetFileStream(infoFile, FileMode.Open))
                {
                    var ser = new XmlSerializer(typeof(SaveGameInfo));
                    return (SaveGameInfo)ser.Deserialize(s);
                }
            }
            catch (Exception)
            {
                return new SaveGameInfo();
            }
        }

        private static PlayerSaveData SavePlayer(Player player, ZombiesGame game)
        {
            // CompletedTips is copied into a new list, so tips completed after the snapshot do not
            // change it; the card lists are filled below.
            var data = new PlayerSaveData
            {
                Hand = new List<EventCardSaveData>(),
                CardsInPlay = new List<EventCardSaveData>(),
                Location = player.Token.Location,
                Hearts = player.Hearts,
                Bullets = player.Bullets,
                Trophies = player.Trophies,
                TotalKills = player.TotalKills,
                Deaths = player.Deaths,
                ZombiesKilled = player.ZombiesKilled,
                TokensCollected = player.TokensCollected,
                HeartsUsed = player.HeartsUsed,
                BulletsUsed = player.BulletsUsed,
                HasPlayedEventCard = player.HasPlayedEventCard,
                TurnsSinceLastDiscard = player.TurnsSinceLastDiscard,
                MovementRemaining = player.MovementRemaining,
                ZombiesLeftToMove = player.ZombiesLeftToMove,
                SkipTurn = player.SkipTurn,
                SkipMovementPhase = player.SkipMovementPhase,
                IsClaustrophobic = player.IsClaustrophobic,
                CardTipsEnabled = player.CardTipsEnabled,
                TutorialTipsEnabled = player.TutorialTipsEnabled,
                CompletedTips = new List<TutorialTip>(player.CompletedTips)
            };
            foreach (var card in player.Hand)
            {
                data.Hand.Add(SaveCard(card, game));
            }
            foreach (var card in player.CardsInPlay)
            {
                data.CardsInPlay.Add(SaveCard(card, game));
            }
            return data;
        }

        private static EventCardSaveData SaveCard(EventCard card, ZombiesGame game)
        {
            // Owner and TargetPlayer become indices into game.Players, -1 when the player is not
            // in the list (e.g. null); LoadCard maps -1 back to null.
            return new EventCardSaveData
            {
                Key = card.Key,
                WasActivated = card.WasActivated,
                WasPlayed = card.WasPlayed,
                Discard = card.Discard,
                Counters = card.Counters,
                Owner = game.Players.IndexOf(card.Owner),
                TargetPlayer = game.Players.IndexOf(card.TargetPlayer),
                TargetCard = card.TargetCard
            };
        }

        private static EventCard LoadCard(EventCardSaveData data, ZombiesGame game)
        {
            // A new card instance is built from the game's card definition for the saved key, and
            // then the saved state is laid over it.
            var card = game.EventDeck.CreateCard(game.EventCards[data.Key]);
            card.WasActivated = data.WasActivated;
            card.WasPlayed = data.WasPlayed;
            card.Discard = data.Discard;
            card.Counters = data.Counters;
            // Negative indices, as SaveCard writes them for a missing player, are restored as
            // null.
            card.Owner = data.Owner >= 0 ? game.Players[data.Owner] : null;
            card.TargetPlayer = data.TargetPlayer >= 0 ? game.Players[data.TargetPlayer] : null;
            card.TargetCard = data.TargetCard;
            return card;
        }
    }
}
