/*
 * Runs the startup splash as a chain of one-shot timers, each showing the next logo and unpausing
 * the following timer. It moves to the main menu once a minimum display time has passed and the
 * menu background screen has finished loading. A resumed game skips straight to the final splash
 * phase. It also rebuilds the game parameters of a saved game from its header file and the ruleset
 * and AI personality data.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

using FengShui;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Input.Touch;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Framework;

namespace Belvefen.Zombies.MenuSystem
{
	internal class Splash : DefaultMenu
	{
		/// <summary>
		/// Delay from the start of the final splash phase to adding the menu background screen,
		/// which IsFinishedLoading then waits on.
		/// </summary>
		static readonly TimeSpan TransitionInTime = TimeSpan.FromSeconds(2.0);


		private Timer microsoftTimer, tlcTimer, babalogoTimer, splashTimer, loadingTimer;
		private int loading_counter;

		private Timer acceleratedLoadTimer;
		private bool exiting;

		private bool IsGoodToGo;
		public bool IsFinishedLoading
		{
			get
			{
				// Loading counts as finished only once the background screen added by
				// acceleratedLoadTimer is active.
				return XnaGame.MenuBackgroundScreen.ScreenState == ScreenState.Active;
			}
		}
		public Splash(ZombiesMenuSystem menu, Microsoft.Xna.Framework.Content.ContentManager content)
			: base(menu, content)
		{
			FilmGrain = false;
			IsGoodToGo = false;

			acceleratedLoadTimer = new Timer(TransitionInTime) { Paused = true, Repeats = false,
				Callback = () =>
				{
					XnaGame.ScreenManager.AddScreen(XnaGame.MenuBackgroundScreen);
					XnaGame.MenuBackgroundScreen.LoadTime = TimeSpan.FromSeconds(1);
				}
			};

			// The only timer running from the start. With the later delays, the final phase begins
			// after 5 + 5.5 + 5.5 = 16 seconds, and the main menu comes no sooner than 4 seconds
			// after that.
			microsoftTimer = new Timer(TimeSpan.FromSeconds(5)) { Repeats = false,
				Callback = () =>
				{
					hide("mslogo");
					show("tlclogo");
					this.tlcTimer.Paused = false;
				}
			};

			tlcTimer = new Timer(TimeSpan.FromSeconds(5.5)) { Paused = true, Repeats = false ,
				Callback = () =>
				{
					hide("tlclogo");
					show("babalogo");

					this.FilmGrain = true;
					this.babalogoTimer.Paused = false;

					AudioManager.PlayMusic(AudioManager.MusicLoop.Menu);


				}
			};

			babalogoTimer = new Timer(TimeSpan.FromSeconds(5.5)) { Paused = true, Repeats = false ,
				Callback = () =>
				{
					show("splash");
					this.loadingTimer.Paused = false;
					this.acceleratedLoadTimer.Paused = false;
					this.splashTimer.Paused = false;
				}
			};

			
			splashTimer = new Timer(TimeSpan.FromSeconds(4.0)) { Paused = true, Repeats = false,
				Callback = () =>
				{
					IsGoodToGo = true;
				}
			};

			// Cycles the counter through 1, 2, 3, 0 once a second and appends that many ". "
			// pieces to the base loading text, so the text grows to three dots and then resets.
			loadingTimer = new Timer(TimeSpan.FromSeconds(1.0)) { Paused = true, Repeats = true,
				Callback = () =>
				{
					var text = XnaGame.Text[itemsKeyed["loading"].text_key];
					if (++this.loading_counter > 3)
					{
						this.loading_counter = 0;
					}
					int i;
					for (i = 0; i < this.loading_counter; i++)
					{
						text += ". ";
					}
					itemsKeyed["loading"].text = text;
				}
			};


		}

		public override void hasLoaded()
		{
			base.hasLoaded();

			XnaGame.GetInstance().LoadGameResources();
			// Resets the wall-clock reference so the first elapsed value in update excludes the
			// time spent loading resources.
			lastUpdate = DateTime.Now;
		}


		public override bool HandleBackKey()
		{
			XnaGame.GetInstance().Exit();
			return false;
		}


		public override void initialize()
		{
			// A resumed game skips the logos and starts the final phase directly, doing what
			// babalogoTimer's callback would do.
			if (XnaGame.WasResumed)
			{
				AudioManager.PlayMusic(AudioManager.MusicLoop.Menu);
				this.itemsKeyed["mslogo"].visible = false;
				this.microsoftTimer.Paused = true;
				show("splash");
				this.loadingTimer.Paused = false;
				this.acceleratedLoadTimer.Paused = false;
				this.splashTimer.Paused = false;
			}
		}

		public override void finished()
		{
			base.finished();

			// Unloading the splash and clearing the menu history means back navigation cannot
			// return to it.
			parent.unload(this);
			parent.previousMenus.Clear();
		}

		DateTime lastUpdate;
		public override void update(GameTime gameTime)
		{
			base.update(gameTime);

			var t = DateTime.Now;
			var elapsed = t - lastUpdate;
			lastUpdate = t;

			acceleratedLoadTimer.Update(gameTime);

			microsoftTimer.Update(gameTime);
			tlcTimer.Update(gameTime);
			babalogoTimer.Update(gameTime);
			splashTimer.Update(gameTime);
			// The loading dots use wall-clock time from DateTime.Now rather than game time.
			loadingTimer.Update(elapsed);

			// Requires the minimum splash time, an active background screen, and no game load in
			// progress.
			if (state == STATE_IDLE && IsGoodToGo && IsFinishedLoading && !exiting && !XnaGame.IsLoading)
			{
				exiting = true;  // Just to prevent this from happening multiple times.
				parent.set("mainmenu");
			}
		}

		public override void itemWasActivated(MenuItem item)
		{
		}

		public override bool handleAction(MenuItem item, string action)
		{
			switch (action)
			{
				case "skip":
					// Each skip advances its timer by exactly the time left, bringing it to its
					// end at once. The splash skip waits until loading has finished. Any skip
					// action is reported as handled, even for other item names.
					switch (item.name)
					{
						case "splash":
							if (IsFinishedLoading)
								splashTimer.Update(splashTimer.RemainingTime);
							break;
						case "babalogo":
							babalogoTimer.Update(babalogoTimer.RemainingTime);
							break;
						case "tlclogo":
							tlcTimer.Update(tlcTimer.RemainingTime);
							break;
						case "mslogo":
							microsoftTimer.Update(microsoftTimer.RemainingTime);
							break;
					}
					return true;
			}
			return base.handleAction(item, action);
		}

		/// <summary>
		/// Rebuilds the players, game type and ruleset of a saved game from the .info header beside
		/// the given file. The dictionary lookups throw if the header names a ruleset or AI
		/// personality that is missing from the data.
		/// </summary>
		public GameParams LoadActiveGame(string filename)
		{
			List<RuleSetData> rulesets = parent.Content.Load<List<RuleSetData>>("data/rulesets");
			Dictionary<string, RuleSet> rulesetByName = new Dictionary<string, RuleSet>();

			int i;
			for (i = 0; i < rulesets.Count; i++)
			{
				rulesetByName.Add(rulesets[i].Key, new RuleSet(rulesets[i]));
			}

			List<AiPersonality> personalities = parent.Content.Load<List<AiPersonality>>("data/ai_personalities");
			Dictionary<string, PlayerData> personalityByName = new Dictionary<string, PlayerData>();
			for (i = 0; i < personalities.Count; i++)
			{
				var p = new PlayerData(personalities[i]);
				personalityByName.Add(personalities[i].Key, p);
			}

			var header = ZombiesSaveGame.LoadHeader(Path.ChangeExtension(filename, ".info"));

			GameParams parms = new GameParams();
			parms.SaveFile = header.Name;
			parms.Players = new List<PlayerData>();

			// Counts human players only, so with the players human, computer, human, the two
			// humans are numbered 1 and 2.
			int humanPlayers = 0;
			for (i = 0; i < header.Players.Count; i++)
			{
				var player = header.Players[i];
				PlayerData data;


				if (player.Brain == Brain.Computer)
				{
					data = personalityByName[player.Name];
				}
				else
				{
					data = new PlayerData();

					if (player.IsSignedInGamer && XnaGame.GetInstance().SignedInGamer != null)
					{
						data.Name = XnaGame.GetInstance().SignedInGamer.Gamertag;
						data.Icon = XnaGame.GetInstance().GamerIcon;
					}
					else
					{
						data.Icon = parent.Content.Load<Texture2D>(parent.AssetPath + "usericon");
						data.Name = String.Format(XnaGame.Text["player_name"], humanPlayers + 1);
					}

					humanPlayers++;
				}
				data.IsSignedInGamer = player.IsSignedInGamer;
				data.Color = player.Color;
				data.PlayerTokenColor = player.TokenColor;

				parms.Players.Add(data);
			}

			// A single player means survival mode; any other count means pass-and-play.
			if (parms.Players.Count == 1)
				parms.GameType = GameType.SurvivalHorror;
			else
				parms.GameType = GameType.PassAndPlay;

			parms.RuleSet = rulesetByName[header.RuleSet];

			return parms;
		}
	}
}
