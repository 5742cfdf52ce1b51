/*
 * Shows a toast when an achievement is earned and can open a scrolling list of all achievements.
 * Each key is toasted at most once per instance; if a toast is already visible, later ones wait in
 * a queue that update drains one at a time after the toast hides. In trial mode the toast shows
 * the upsell panel and gets no timeout, so it stays until the upsell is hidden. In full mode it
 * hides itself after four seconds of idle display.
 */
namespace Belvefen.Zombies.MenuSystem
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Microsoft.Xna.Framework;
	using FengShui;
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework.Content;
	using Belvefen.Zombies;

	class AchievementToaster : DefaultMenu
	{
		FengShui.MenuItem toaster;
		FengShui.MenuItem list;

		List<string> earnedAchievements;
		TimeSpan timeoutDelay = TimeSpan.Zero;

		List<ZombiesAchievement> queuedAchievements;

		System.Action callback;

    public bool IsUpsellShown { get { return itemsKeyed["upsell"].visible; } }


		public AchievementToaster(ZombiesMenuSystem menu, ContentManager content)
			: base(menu, content)
		{
			earnedAchievements = new List<string>();
			FilmGrain = false;
			FadeScreen = false;
			queuedAchievements = new List<ZombiesAchievement>();
		}

		public override void initialize()
		{
			toaster = itemsKeyed["toaster"];
			list = itemsKeyed["achievement_list"];
		}

		/// <summary>
		/// Back closes the achievement list first, then the upsell; it returns false when neither
		/// is open, so the caller handles back itself.
		/// </summary>
		public override bool HandleBackKey()
		{
			if ( itemsKeyed[ "achievement_list" ].visible )
			{
				itemsKeyed[ "achievement_list" ].hide();
				return true;
			}
			else if ( itemsKeyed[ "upsell" ].IsShown() )
			{
				handleAction( itemsKeyed[ "upsell" ], "hide upsell" );
				return true;
			}
			return false;
		}

		public void AwardAchievement(ZombiesAchievement achievement)
		{
			// Keys are recorded whether shown or queued, so a repeat award is dropped even while
			// the first one still waits in the queue.
			if (!earnedAchievements.Contains(achievement.Key))
			{
				if (!toaster.visible)
        {
          showAchievement(achievement);
        }
        else
        {
          queuedAchievements.Add(achievement);
				}
				earnedAchievements.Add(achievement.Key);
			}
		}

		void showAchievement(ZombiesAchievement achievement)
		{
			// A zero timeoutDelay turns off the countdown in update, so this toast stays until the
			// "hide upsell" action hides it.
			if (XnaGame.IsTrialMode())
			{
				toaster.children["title"].text = achievement.Name;
				toaster.children["description"].children["text"].text = XnaGame.Text["trial_achievement_txt"];
        if ( itemsKeyed[ "upsell" ].IsShown() == false )
        {
          base.show( "upsell" );
        }

				timeoutDelay = TimeSpan.Zero;
			}
			else
			{
				toaster.children["title"].text = XnaGame.Text["achievement_unlocked"];
				toaster.children["description"].children["text"].text = string.Format("{0}g - {1}", achievement.GamerScore, achievement.Name);
				// Counted down only while the toaster is idle, so the four seconds start once its
				// show animation has finished.
				timeoutDelay = TimeSpan.FromMilliseconds(4000);
			}
			toaster.measure();
			toaster.prepare();
			toaster.show();
		}

		void showAchievementList()
		{
			if (!list.visible)
			{
				List<ZombiesAchievement> achievements = XnaGame.GetAchievementList();
				FengShui.MenuItem scrollbox = list.children["scrollbox"];
				FengShui.MenuItem template = scrollbox.children["achievement"];
				scrollbox.children.Clear();			// the rows of the last time the list was shown go
				// The template goes back in as the first child so it can be cloned again the next
				// time the list opens.
				scrollbox.insertChild(0, template);
				for (int i = 0; i < achievements.Count; ++i)
				{
					FengShui.MenuItem item = template.clone(this);
					item.visible = true;
					item.children["name"].text = achievements[i].Name;
					item.children["description"].children["text"].text = achievements[i].Description;
					item.children["score"].text = achievements[i].GamerScore.ToString() + " g";
					item.children["date"].text = XnaGame.Text["achievement_locked"];
					item.children["icon"].image = achievements[i].Picture;
					item.children["icon"].type = FengShui.MenuItemType.TYPE_IMAGE;
					item.prepare();
					// Each row goes 20 units below the current content height; re-preparing after
					// every add keeps that height current for the next row.
					item.y = scrollbox.contentSizeHeight + 20;
					scrollbox.children.Add(item);
					scrollbox.prepare();
				}
				list.show();
			}
		}

		public override void update(GameTime gameTime)
		{
			base.update(gameTime);
			if (timeoutDelay.TotalMilliseconds > 0 && toaster.state == FengShui.MenuItemState.STATE_IDLE)
			{
				timeoutDelay -= gameTime.ElapsedGameTime;
				if (timeoutDelay.TotalMilliseconds <= 0)
				{
					toaster.hide();
				}
			}
			// Queue order is first in, first out, and only one queued toast appears per frame once
			// the toaster is hidden.
			if (queuedAchievements.Count > 0 && !toaster.visible)
			{
				showAchievement(queuedAchievements[0]);
				queuedAchievements.RemoveAt(0);
			}
		}

		public override bool handleAction(FengShui.MenuItem item, string action)
		{
			// Any action that begins with "set" opens the list and is consumed here.
			if (action.StartsWith("set"))
			{
				showAchievementList();
				return true;
			}
      else if ( action == "hide upsell" && toaster.IsShown() )
      {
        toaster.hide();
      }
			return base.handleAction(item, action);
		}
	}

}
