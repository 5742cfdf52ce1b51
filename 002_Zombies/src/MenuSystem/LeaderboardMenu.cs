/*
 * Menu that shows one of two leaderboards, switched by the classic and survival button actions.
 * When the key changes, SetLeaderboard sets the title, hides the scroll box, highlights the
 * matching button and requests up to 50 entries. Its callback, ShowLeaderboard, rebuilds the
 * scroll box from the hidden "entry" template, with one clone per entry or a single "no ranking"
 * row when the list is empty, and then shows the box. The current key is stored before the
 * request, and ShowLeaderboard reads it to choose which stats to display.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using FengShui;
using Belvefen.Zombies.MenuSystem;

namespace Belvefen.Zombies.MenuSystem
{
    class LeaderboardMenu : DefaultMenu
    {
        string currentLeaderboard;
        public LeaderboardMenu(ZombiesMenuSystem menu, ContentManager content)
            : base(menu, content)
        {
            // This menu uses the second menu cutscene camera.
            Camera = CutsceneCamera.MenuCamera2;
        }

        public override void initialize()
        {
            base.initialize();
            SetLeaderboard("leaderboard_classic");
        }

        void SetLeaderboard(string key)
        {
            // Tapping the board that is already selected does nothing, so no duplicate request is
            // sent.
            if (currentLeaderboard != key)
            {
                itemsKeyed["leaderboard"].text = XnaGame.Text[key];
                itemsKeyed["leaderboard"].prepare();
                itemsKeyed["leaderboard"].show(0);

                // The box stays hidden until the callback has filled it and shows it.
                itemsKeyed["scrollbox"].hide(0);

                itemsKeyed["btn_classic"].frame = (key == "leaderboard_classic") ? 1 : 0;
                itemsKeyed["btn_survival"].frame = (key == "leaderboard_survival") ? 1 : 0;

                currentLeaderboard = key;

                XnaGame.GetLeaderboard(currentLeaderboard, 50, ShowLeaderboard);
            }
        }

        void ShowLeaderboard(object obj)
        {
            // The callback receives a plain object, and the cast requires it to be a List of
            // ZombiesLeaderboardEntry.
            List<ZombiesLeaderboardEntry> list = (List<ZombiesLeaderboardEntry>)obj;

            var template = itemsKeyed["entry"];
            var box = itemsKeyed["scrollbox"];
            // Clearing the box and re-adding the template drops the rows from the previous board,
            // while the template stays a child of the box to be cloned.
            box.children.Clear();
            box.children.Add(template);
            box.prepare();
            if (list.Count == 0)
            {
                MenuItem empty = template.clone(this); 
                empty.name = "none";
                empty.children["score"].text = XnaGame.Text["leaderboard_noranking"];
                empty.children["usericon"].visible = false;
                empty.visible = true;
                empty.prepare();
                box.children.Add(empty);
            }
            else
            {
                for (var i = 0; i < list.Count; ++i)
                {
                    var item = template.clone(this);
                    // Row names are the zero-based index; the displayed rank is the index plus
                    // one, so entry 0 shows 1.
                    item.name = i.ToString();
                    item.visible = true;
                    item.children["number"].text = (i + 1).ToString();
                    item.children["username"].text = list[i].Gamertag;
                    item.children["usericon"].image = list[i].GamerIcon;
                    item.children["score"].text = String.Format(XnaGame.Text["lb_score"], list[i].Score);
                    switch (currentLeaderboard)
                    {
                        case "leaderboard_classic":
                            item.children["stat1"].text = String.Format(XnaGame.Text["lb_kills"], list[i].Kills);
                            item.children["stat2"].text = String.Format(XnaGame.Text["lb_deaths"], list[i].Deaths);
                            // stat3 is blanked in both modes so a clone shows no leftover template
                            // text.
                            item.children["stat3"].text = "";
                            break;
                        case "leaderboard_survival":
                            item.children["stat1"].text = String.Format(XnaGame.Text["lb_kills"], list[i].Kills);
                            item.children["stat2"].text = String.Format(XnaGame.Text["lb_rounds"], list[i].Rounds);
                            item.children["stat3"].text = "";
                            break;
                    }
                    item.prepare();
                    // Each row is placed 6 below the box's contentSizeHeight, which is read before
                    // that row is added.
                    item.y = box.contentSizeHeight + 6;
                    box.children.Add(item);
                }
            }

            box.prepare();
            box.show(0);
        }

        public override bool handleAction(MenuItem item, string action)
        {
            switch (action)
            {
                case "leaderboard_classic":
                case "leaderboard_survival":
                    SetLeaderboard(action);
                    break;
            }
            // Base handling still runs for the two leaderboard actions as well.
            return base.handleAction(item, action);
        }
    }
}
