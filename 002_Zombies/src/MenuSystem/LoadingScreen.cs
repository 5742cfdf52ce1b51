/*
 * Menu screen shown while a game is created and loaded. initialize fills the mode, victory and
 * player labels from the parent's GameParams. The first idle update creates the game, subscribes
 * to LoadCompleted and starts a one-shot timer that sets the game screen's LoadTime to one second.
 * A repeating timer animates dots after the loading text. When loading completes, the screen loads
 * the turn_start menu and shows the finished text. A later start_game action lets the next update
 * either queue the intro cinematic for a new game or start the game directly. hasLoaded must run
 * before update, because update ticks loadingTimer.
 */
using System;
using Belvefen.Zombies.Game;

namespace Belvefen.Zombies.MenuSystem
{
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Content;
	using FengShui;
	using Belvefen.Zombies.Framework;
	
	internal class LoadingScreen : DefaultMenu
	{		
		private bool IsLoadingStarted;
		private bool IsLoadingFinished;
		private bool IsStartingGame;
		private static readonly TimeSpan TransitionInTime = TimeSpan.FromSeconds(1.5);
		private Menu turnStartMenu;
		private Timer loadingTimer;
		private int loading_counter;
		private ZombiesGame game;
		private TimeSpan simulatedLoadingTime = TimeSpan.FromSeconds(5);
		private Timer acceleratedLoadTimer;
		
		public LoadingScreen(ZombiesMenuSystem menu, ContentManager content) : base(menu, content)
		{
			IsLoadingFinished = false;
			IsLoadingStarted = false;
			// Paused until loading starts. It then fires once, TransitionInTime (1.5 s) later.
			acceleratedLoadTimer = new Timer(TransitionInTime)
			{
				Paused = true,
				Repeats = false,
				Callback = () => { ZombiesGame.ActiveGame.GameScreen.LoadTime = TimeSpan.FromSeconds(1); }
			};
		}

		public override void hasLoaded()
		{
			base.hasLoaded();
			
			loadingTimer = new Timer(TimeSpan.FromSeconds(1))
			{
				Paused = false,
				Repeats = true,
				Callback = () => {
					// The text is rebuilt from the base string on each tick, so dots do not pile
					// up.
					var txt = XnaGame.Text[itemsKeyed["loading_txt"].text_key];
					// The counter cycles 1, 2, 3, 0. At 2 the label reads the base text followed
					// by ". . ".
					if ((++loading_counter) > 3)
					{
						loading_counter = 0;
					}
					
					for (int i = 0; i < loading_counter; ++i)
					{
						txt += ". ";
					}
					
					itemsKeyed["loading_txt"].text = txt;
				}
			};
		}

		public override void initialize()
		{
			AudioManager.StopMusic();
			
			GameParams gameInfo = parent.GameParams;
			itemsKeyed["game_mode"].text = gameInfo.RuleSet.Name;
			itemsKeyed["game_mode"].prepare();
			
			if (gameInfo.GameType == GameType.SurvivalHorror)
			{
				// Survival horror shows the "all" text as the kill target. Other modes show the
				// rule set's TrophyWinCount.
				itemsKeyed["victory_kills"].text = string.Format(XnaGame.Text["victory_kills"], XnaGame.Text["victory_all"]);
			}
			else
			{
				itemsKeyed["victory_kills"].text = string.Format(XnaGame.Text["victory_kills"], gameInfo.RuleSet.TrophyWinCount.ToString());
			}
			
			itemsKeyed["victory_kills"].prepare();
			
			for (int i = 0; i < ZombiesGame.MaxPlayers; ++i)
			{
				string itemKey = string.Format("player_{0}", i.ToString());
				MenuItem item = itemsKeyed[itemKey];
				
				// Slots past the player count are hidden. With two players, player_0 and player_1
				// are shown and the rest are hidden.
				if (i < gameInfo.Players.Count)
				{
					item.visible = true;
					item.children["color"].color = gameInfo.Players[i].Color;
					item.text = gameInfo.Players[i].Name;
					item.prepare();
				}
				else
				{
					item.visible = false;	
				}
			}
			
			itemsKeyed["infobox"].prepare();
			
			XnaGame.MenuBackgroundScreen.Deactivate();
		}

		public override bool HandleBackKey()
		{
			return false;
		}
		
		void ZombiesGame_LoadCompleted(object sender, EventArgs e)
		{
			turnStartMenu = parent.load("turn_start");
			IsLoadingFinished = true;
			itemsKeyed["loading_txt"].hide(0);
			itemsKeyed["loading_finished"].show(0);
		}
		
		public override void update(GameTime gameTime)
		{	
			base.update(gameTime);
			
			acceleratedLoadTimer.Update(gameTime);
			loadingTimer.Update(gameTime);
			
			// Set by handleAction and cleared at once, so the start branch runs on only one
			// update.
			if (IsStartingGame)
			{
				IsStartingGame = false;
				
				if (game.IsNewGame)
				{
					Cinematic cinematic = (Cinematic)parent.load("cinematic");
					parent.set(cinematic);
					cinematic.QueueCinematic(Cinematics.Intro, turnStartMenu, ZombiesGame.ActiveGame.Players[0]);
				}
				else
				{
					game.StartGame();
					parent.set(turnStartMenu);
				}
				
				AudioManager.PlayMusic(AudioManager.MusicLoop.Game);
			}
			
			// IsLoadingStarted makes sure the game is created only once, on the first update in
			// the idle state.
			if (state == STATE_IDLE && !IsLoadingStarted)
			{
				game = XnaGame.GetInstance().CreateGame(parent.GameParams);
				game.LoadCompleted += ZombiesGame_LoadCompleted;
				
				acceleratedLoadTimer.Paused = false;
				IsLoadingStarted = true;
			}
		}

		public override bool handleAction (MenuItem item, string action)
		{
			switch (action)
			{
			case "start_game":
				// Ignored until loading finishes or once starting is under way. Disabling the item
				// blocks further presses.
				if (IsLoadingFinished && !IsStartingGame)
				{
					item.enabled = false;
					IsStartingGame = true;
					// Unsubscribing keeps a later LoadCompleted from this game from reloading
					// turn_start.
					game.LoadCompleted -= ZombiesGame_LoadCompleted;
				}
					
				return true;
			}
			
			return base.handleAction(item, action);
		}
	}
}
