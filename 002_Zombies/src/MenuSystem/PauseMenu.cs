/*
 * Runs the in-game pause overlay. initialize pauses music and the active game and shows
 * save-and-quit or plain quit depending on trial mode. The back key closes open sub-panels before
 * deferring to the base menu. The save_quit action sets KillGame, which later tells finished to
 * destroy the game rather than resume music.
 */
namespace Belvefen.Zombies.MenuSystem {
	using Microsoft.Xna.Framework.Content;
	using Microsoft.Xna.Framework.Graphics;
	using Game;
	using FengShui;
	using Framework;

	class PauseMenu : DefaultMenu {

		Texture2D imgPixel;
		/// <summary>
		/// Set only by the save_quit action and read in finished, so leaving the menu any other way
		/// resumes music instead of tearing the game down.
		/// </summary>
		bool KillGame = false;

		public PauseMenu( ZombiesMenuSystem menu, ContentManager content )
			: base( menu, content ) {
			this.imgPixel = menu.imgPixel;
		}

		public override void initialize() {
			base.initialize();
			// Exactly one of the two quit buttons is visible: trial games get "quit", full games
			// get "save_and_quit".
			itemsKeyed["pause_base"].children["save_and_quit"].visible = !XnaGame.IsTrialMode();
			itemsKeyed["pause_base"].children["quit"].visible = XnaGame.IsTrialMode();
			SetButtonEnabled(itemsKeyed["achievements"], XnaGame.IsLiveEnabled);
			SetButtonEnabled(itemsKeyed["leaderboards"], XnaGame.IsLiveEnabled);

			AudioManager.PauseMusic();
			ZombiesGame.ActiveGame.IsPaused = true;
		}

		public override void finished() {
			if( KillGame ) {
				parent.XnaGame.DestroyGame();
				// The argument passed to Reactivate is 1f in trial mode and 0.1f otherwise.
				XnaGame.MenuBackgroundScreen.Reactivate( XnaGame.IsTrialMode() ? 1f : 0.1f);
			} else
				AudioManager.ResumeMusic();
		}

		public override bool HandleBackKey() {
			// Prompts are checked before panels, so a prompt open over a panel is the one a back
			// press closes first.
			if ( itemsKeyed[ "exit_prompt" ].visible ) {
				itemsKeyed[ "exit_prompt" ].hide( 0 );
				return true;
			}
			if ( itemsKeyed[ "quit_prompt" ].visible ) {
				itemsKeyed[ "quit_prompt" ].hide( 0 );
				return true;
			}
			// Help and options replace the base pause panel, so closing either must show
			// pause_base again.
			if ( itemsKeyed[ "help_and_info" ].visible ) {
				itemsKeyed[ "help_and_info" ].hide( 0 );
				itemsKeyed[ "pause_base" ].show( 0 );
				return true;
			}
			if ( itemsKeyed[ "options" ].visible ) {
				itemsKeyed[ "options" ].hide( 0 );
				itemsKeyed[ "pause_base" ].show( 0 );
				return true;
			}

			return base.HandleBackKey();
		}

		public override bool handleAction( MenuItem item, string action )
		{
			switch( action )
			{
			case "save_quit":
				// Trial games are never saved; the game is still torn down, and they go to the
				// upsell screen instead of the main menu.
				if( !XnaGame.IsTrialMode() )
				{
					var game = ZombiesGame.ActiveGame;
					game.SaveGame();
				}
				// finished reads this flag after navigation, so it must be set before parent.set
				// or parent.back.
				KillGame = true;
				AudioManager.StopPaused();

				if( XnaGame.IsTrialMode() )
					parent.set( "upsell" );
				else
					parent.back( "mainmenu" );
				AudioManager.PlayMusic( AudioManager.MusicLoop.Menu );

				return true;
			}
			return base.handleAction( item, action );
		}
	}
}
