/*
 * Shows the saved-games menu. After initialize resets a short timer, a worker thread reads each
 * slot's header and thumbnail, and update polls that thread every frame and builds the list
 * entries once it has ended. Each entry is a clone of the saved_game template named by its index
 * into SavedGames, which handleAction parses back to load or delete a save. Deletion runs in
 * stages: the prompt records the entry, the delete action slides it away, and update removes the
 * save after the slide ends.
 */
using System;
using System.IO;
using FengShui;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Belvefen.Zombies.Game;
using Microsoft.Xna.Framework.Content;
using Belvefen.Zombies.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Timer = Belvefen.Zombies.Framework.Timer;


namespace Belvefen.Zombies.MenuSystem
{
	internal class GamesListMenu : DefaultMenu
	{
		
		#region Members

		/// <summary>
		/// Name of the save chosen in the delete prompt, passed to DeleteSaveSlot once its entry
		/// has slid away.
		/// </summary>
		private string selected_game;
		/// <summary>
		/// Entry awaiting deletion; while set, handleAction consumes further prompts and load
		/// requests.
		/// </summary>
		private ZombiesMenuItem deletedItem;
		private List<SaveGameInfo> SavedGames = new List<SaveGameInfo>();
		/// <summary>
		/// Keyed by the slot string from Prefs.Games; filled by the loader thread and disposed in
		/// finished.
		/// </summary>
		private Dictionary<string,Texture2D> Thumbnails = new Dictionary<string, Texture2D>();

		// Used to load game headers and thumbnails in a seperate thread (to load faster)
		private Thread loadingThread;
		private Timer startLoadingTimer;
		
		#endregion
		
		#region Constructors
		
		public GamesListMenu( ZombiesMenuSystem menu, ContentManager content ) : base( menu, content )
		{
			// Fires once; initialize resets it and its callback starts the loader thread.
			startLoadingTimer = new Timer( TimeSpan.FromSeconds( 0.1 ) );
			startLoadingTimer.Paused = true;
			startLoadingTimer.Repeats = false;
			startLoadingTimer.Callback = delegate {
				loadingThread = new Thread( LoadSavedGames );
				loadingThread.Start();
			};
		}

		public override void hasLoaded()
		{
			base.hasLoaded();
		}
		
		private void LoadSavedGames()
		{
			// Holds the SavedGames lock for the whole load and clears both collections first, so
			// each run rebuilds them from the slot list.
			lock( SavedGames )
			{
				SavedGames.Clear();
				Thumbnails.Clear();
				
				for( int i = 0; i < XnaGame.Prefs.Games.Length; i++ )
				{
					string game = XnaGame.Prefs.Games[i];

					if( game.Length > 0 )
					{
						// An exception for one slot is swallowed so the remaining slots are still
						// read; a header added before the failure stays in SavedGames.
						try
						{
							SaveGameInfo info = ZombiesSaveGame.LoadHeader( Path.ChangeExtension( game, ".info" ) );
							// A header that is not valid removes the slot from the preferences
							// instead of listing it.
							if( info.IsValid )
								SavedGames.Add( info );
							else
								XnaGame.Prefs.DeleteSaveSlot( game );

							// Load the thumbnail image
							MenuItem thumbnailElement = itemsKeyed[ "image" ];
							string thumbnailFileName = Path.ChangeExtension( game, ".png" );
							using( Stream imageFileStream = XnaGame.GetFileStream( thumbnailFileName, FileMode.Open ) )
							{
								Texture2D image = FromStream( parent.Game.GraphicsDevice, imageFileStream, thumbnailElement.getWidth(), thumbnailElement.getHeight(), false );
								lock( Thumbnails )
								{
									// a loader the list has left (finished) lets go of what it still makes
									if( loadingThread == Thread.CurrentThread )
										Thumbnails.Add( game, image );
									else
										image.Dispose();
								}
							}
						}
						catch( Exception ) {}
					}
				}

				// Sorted once all slots are read, newest first.
				SavedGames.Sort( CompareSavedGames );
			}
		}

		// XNA's Texture2D.FromStream( device, stream, width, height, zoom ), which MonoGame lacks: the image scaled
		// to width x height, keeping its aspect ratio (fitting inside) unless zoom. Decoded here: GetData needs the UI thread.
		private static Texture2D FromStream( GraphicsDevice device, Stream stream, int width, int height, bool zoom )
		{
			byte[] rgba = null;
			// Nearest-neighbour scaling: a 200x100 source into 100x100 without zoom gives sx=0.5
			// and sy=1, both become 0.5, and the result is 100x50; target pixel (10,4) then reads
			// source column 20, row 8, at byte (8*200+20)*4 of the RGBA data captured by the
			// callback.
			using( Texture2D source = Texture2D.FromStream( device, stream, data => rgba = data ) )
			{
				float sx = (float)width / source.Width, sy = (float)height / source.Height;
				if( !zoom )
					sx = sy = Math.Min( sx, sy );
				// Max keeps each side at least 1 pixel at tiny scales; the Min clamps below keep
				// rounded source coordinates inside the image.
				int w = Math.Max( 1, (int)(source.Width * sx) ), h = Math.Max( 1, (int)(source.Height * sy) );
				Color[] pixels = new Color[w * h];
				for( int y = 0; y < h; y++ )
					for( int x = 0; x < w; x++ )
					{
						int i = (Math.Min( (int)(y / sy), source.Height - 1 ) * source.Width + Math.Min( (int)(x / sx), source.Width - 1 )) * 4;
						pixels[y * w + x] = new Color( rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3] );
					}
				Texture2D image = new Texture2D( device, w, h );
				image.SetData( pixels );
				return image;
			}
		}

		private void ClearGameslist()
		{
			MenuItem scrollbox = itemsKeyed[ "scrollbox" ];
			MenuItem saved_game = itemsKeyed[ "saved_game" ];
			MenuItem new_game = itemsKeyed[ "New Game" ];
			// Removes every child, including earlier save entries, then puts the New Game item and
			// the saved_game template back at the top.
			scrollbox.children.Clear();
			scrollbox.insertChild( 0, new_game );
			scrollbox.insertChild( 1, saved_game );
		}

		private void DisplayGamesList()
		{
			MenuItem scrollbox = itemsKeyed[ "scrollbox" ];
			MenuItem saved_game = itemsKeyed[ "saved_game" ];
			MenuItem new_game   = itemsKeyed[ "New Game" ];
			ClearGameslist();
			
			int wait = 0;
			for( int i = 0; i < SavedGames.Count; i++ )
			{
				SaveGameInfo info = SavedGames[i];
				
				// The entry's name is its SavedGames index, which handleAction turns back into an
				// index with int.Parse.
				string item_name = i.ToString();
				MenuItem item = saved_game.clone( this );
				item.name = item_name;
				item.isPriceless = false;
				item.visible = true;

				int humanPlayerCount = 0;
				for( int j = 0; j < info.Players.Count; j++ )
				{
					PlayerInfo player = info.Players[j];
					
					// Update the stored player details (if we need to)
					if( player.IsSignedInGamer && XnaGame.GetInstance().SignedInGamer != null )
						player.Name = XnaGame.GetInstance().SignedInGamer.Gamertag;
					else if( player.Brain == Brain.Human )
						player.Name = string.Format( XnaGame.Text[ "player_name" ], humanPlayerCount + 1 );
					info.Players[j] = player;
					
					MenuItem player_item = item.children[ string.Format( "player_{0}", j.ToString() ) ];
					player_item.visible = true;
					if( player.Brain == Brain.Human )
					{
						player_item.children[ "name" ].text = player.Name;
						humanPlayerCount++;
					}
					else
					{
						// AI players store a key into parent.AiPlayers, whose Name is shown.
						player_item.children[ "name" ].text = parent.AiPlayers[ player.Name ].Name;
					}
					player_item.children[ "color" ].color = player.Color;
					player_item.prepare();
				}

				item.children[ "ruleset" ].text = parent.RuleSets[info.RuleSet].Name;
				item.children[ "current_turn" ].text = info.LastPlayed.ToShortDateString()+" "+info.LastPlayed.ToShortTimeString();

				// Display the saved image
				Texture2D thumbnail;
				// Entries without a loaded thumbnail keep the template's image item as it is.
				if( Thumbnails.TryGetValue( info.Name, out thumbnail ) )
				{
					item.children[ "image" ].image = thumbnail;
					item.children[ "image" ].placement_height = 0;
					item.children[ "image" ].placement_width = 0;
					item.children[ "image" ].type = MenuItemType.TYPE_IMAGE;
				}

				// Make sure all the items' states are set correctly
				item.prepare();
				
				// Show all the items with a slight pause separating them
				item.trans_in_delay += wait*50;
				item.trans_out_delay += wait*50;

				// Stacks each entry 20 below the scrollbox's current content height.
				item.y = scrollbox.contentSizeHeight+20;
				scrollbox.children.Add( item );
				scrollbox.prepare();
				item.show( 0 );
				wait += 1;
			}
		}
		
		#endregion
		#region Update

		public override void initialize()
		{
			// Empties the list and restarts the timer, so the loader runs again each time the menu
			// is initialized.
			base.initialize();
			ClearGameslist();
			startLoadingTimer.Reset();
		}
		
		int CompareSavedGames( SaveGameInfo s1, SaveGameInfo s2 )
		{
			// Arguments are reversed so that later LastPlayed values sort first.
			return s2.LastPlayed.CompareTo( s1.LastPlayed );
		}
		
		public override void finished()
		{
			base.finished();
			
			// Dispose resources
			if( loadingThread != null ) loadingThread.IsBackground = true;
			lock( Thumbnails )
			{
				loadingThread = null;	// a loader still running disposes what it loads from now on
				foreach( string filename in this.Thumbnails.Keys )
					this.Thumbnails[filename].Dispose();
				this.Thumbnails.Clear();
			}
		}

		public override bool HandleBackKey()
		{
			// Close the delete confirmation prompt
			if( itemsKeyed[ "deleteprompt" ].visible )
			{
				this.hide( "deleteprompt" );
				return true;
			}
			
			return base.HandleBackKey();
		}

		public override void update( GameTime gameTime )
		{
			base.update( gameTime );

			startLoadingTimer.Update( gameTime );

			// A 10 ms Join polls the loader each frame without a long block; once it has ended,
			// the list is built here on the update thread.
			if( loadingThread != null && loadingThread.Join( 10 ) )
			{
				loadingThread = null;
				DisplayGamesList();
			}
			
			// Delete the game
			if( deletedItem != null && deletedItem.isHidden && !deletedItem.isBusy() )
			{
				// intValue holds the entry's SavedGames index; rebuilding the list afterwards
				// renames the remaining entries to their new indices.
				SavedGames.RemoveAt( deletedItem.intValue );
				XnaGame.Prefs.DeleteSaveSlot( selected_game );
				deletedItem = null;
				DisplayGamesList();
			}
		}
		
		#endregion
		#region Drawing

		public override bool handleAction( MenuItem item, string action )
		{
			switch( action )
			{
				case "delete":
					hide( "deleteprompt" );
					// Marks the entry hidden and slides it left by its own width; update completes
					// the deletion afterwards.
					deletedItem.isHidden = true;
					deletedItem.TransitionTo( TransitionEffect.EASE_BEGIN, -deletedItem.getWidth(), deletedItem.getY(), 200, 600 );
					return true;
				case "show deleteprompt":
					// Only the first prompt records a selection; while a deletion is pending the
					// action is consumed so base handling does not run.
					if( deletedItem == null )
					{
						int selection_number = int.Parse( item.parent.name );
						SaveGameInfo selection = SavedGames[selection_number];
						selected_game = selection.Name;
						deletedItem = (ZombiesMenuItem)item.parent;
						deletedItem.intValue = selection_number;
					}
					else
					{
						return true;
					}
					break;
				case "hide deleteprompt":
					// Cancelling the prompt forgets the chosen entry.
					deletedItem = null;
					break;
				case "set gamesetup":
					// New-game setup goes on to base handling while a deletion is pending or fewer
					// than 15 saves exist; otherwise no_slots is shown and the action stops here.
					if( deletedItem != null || XnaGame.Prefs.NumSavedGames < 15 )
					{
						break;
					}
					else
					{
						this.show( "no_slots" );
						return true;
					}
				case "set loading":
					// Loading is ignored while a deletion is pending; otherwise the save at the
					// parent entry's index is started.
					if( deletedItem != null )
					{
						return true;
					}
					InitializeGame( SavedGames[ int.Parse( item.parent.name ) ] );
					break;
			}
			
			return base.handleAction( item, action );
		}
		
		public override void drawMenuItem( SpriteBatch spriteBatch, MenuItem menuItem, float x, float y, float alpha, float scale, float rotation )
		{
			base.drawMenuItem( spriteBatch, menuItem, x, y, alpha, scale, rotation );
		}

		#endregion
	}
}
