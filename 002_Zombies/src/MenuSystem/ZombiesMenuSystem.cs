/*
 * Menu system for the game. It builds menus by name, loads shared fonts, image packs and game data
 * (rule sets, player icons, AI personalities), and lays an old-film effect of grain tiles, dust
 * specks and vertical scratches over the menus. An achievement toaster sits above every menu: it
 * gets touches and the back key first, and it is updated and drawn after the base menu system.
 * process fades the film effect in or out over half a second when the current menu's FilmGrain
 * flag changes, and while the effect is visible it advances the grain frame, its offset and a pool
 * of five scratch animations. Draw calls DrawFilmGrain unless the current menu sets
 * ManualFilmGrain. process and Draw both cast the current menu to DefaultMenu, so the active menu
 * must be one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Belvefen.Zombies.MenuSystem;
using FengShui;
using Belvefen.Zombies.Game;
using Belvefen.Toolchain.ImagePacker;

namespace Belvefen.Zombies.MenuSystem
{
    class ZombiesMenuSystem : FengShui.MenuSystem
    {
        TimeSpan filmGrainDelay = TimeSpan.Zero;
        TimeSpan scratchDelay = TimeSpan.Zero;

        List<Texture2D> imgFilmGrain;
        ImagePack imgPack;
        /// <summary>
        /// Scratches that are playing now. Finished ones move to FreeScratches, and the five
        /// instances made in the constructor cap how many can play at once.
        /// </summary>
        List<ScratchAnimation> Scratches;
        List<ScratchAnimation> FreeScratches;
        Random random;
        /// <summary>
        /// amt_x and amt_y are the grain tile offset, each 0, 5, 10 or 15 pixels; filmGrainFrame
        /// indexes imgFilmGrain.
        /// </summary>
        int amt_x, amt_y, filmGrainFrame;

        TimeSpan filmGrainTimer = TimeSpan.Zero;

        /// <summary>
        /// Fade length in seconds.
        /// </summary>
        const float FILM_GRAIN_FADE_TIME = 0.5f;
        /// <summary>
        /// Milliseconds between changes of grain frame and offset.
        /// </summary>
        const int FILM_GRAIN_SPEED = 80;

        public static readonly Rectangle CardSourceRect = new Rectangle(0, 0, 184, 256);

        public XnaGame XnaGame;

        #region Assets
            public Texture2D imgPixel;

            public Dictionary<PlayerTokenColor, Texture2D> HumanIcons { get; protected set; }
            public Dictionary<string, PlayerData> AiPlayers { get; protected set; }
            public Dictionary<string, RuleSet> RuleSets { get; protected set; }
        #endregion

        AchievementToaster toaster;
        public bool IsUpsellShown { get { return toaster.IsUpsellShown; } }

        /// <summary>
        /// fromAlpha and toAlpha are the end points of the fade now running; filmGrainAlpha is the
        /// value in use this frame.
        /// </summary>
        float fromAlpha;
        float toAlpha;
        float filmGrainAlpha;
        public GameParams GameParams { get; set; }

        public ZombiesMenuSystem(XnaGame game, int width, int height) : base(game, game.Content, XnaGame.Text.StringsTable, width, height)
        {
            XnaGame = game;
            AssetPath = @"menus/";

            filmGrainAlpha = 0;
            // A 1x1 texture filled once with white.
            imgPixel = new Texture2D(game.GraphicsDevice, 1, 1);
            imgPixel.SetData(new Color[] { Color.White });

            // The shared font and pack go first: the toaster and the splash use them
            assets.Add("font", Content.Load<SpriteFont>(AssetPath + "font"));
            var pack = Content.Load<ImagePack>(AssetPath + "common_pack");
            foreach (var key in pack.Keys)
            {
                assets.Add(key, pack[key]);
            }

            toaster = load("achievement_toaster") as AchievementToaster;
            toaster.initialize();

            this.imgPack = Content.Load<ImagePack>(AssetPath + "fibers_pack");
            this.imgFilmGrain = new List<Texture2D>();
            this.imgFilmGrain.Add(Content.Load<Texture2D>(AssetPath + "effect_grain-1"));
            this.imgFilmGrain.Add(Content.Load<Texture2D>(AssetPath + "effect_grain-2"));

            filmGrainFrame = 0;
            random = new Random();

            Scratches = new List<ScratchAnimation>();
            FreeScratches = new List<ScratchAnimation>();
            // A fixed pool: no scratches are created after this, they are only recycled.
            for (int i = 0; i < 5; ++i)
                FreeScratches.Add(new ScratchAnimation());

            assets.Add("font_huge", Content.Load<SpriteFont>(AssetPath + "font_huge"));
            assets.Add("font_large", Content.Load<SpriteFont>(AssetPath + "font_large"));
        }

        public void LoadContent()
        {
            #region Load RuleSets
                var rulesets = Content.Load<List<RuleSetData>>("data/rulesets");
                RuleSets = new Dictionary<string, RuleSet>();
                for (var i = 0; i < rulesets.Count; i++)
                {
                    // Dictionary.Add throws on a duplicate key, so each rule set key and each
                    // personality key must be unique.
                    RuleSets.Add(rulesets[i].Key, new RuleSet(rulesets[i]));
                }
            #endregion

            #region Load Player Tokens
                HumanIcons = new Dictionary<PlayerTokenColor,Texture2D>();
                for (var i = 0; i < ZombiesGame.MaxPlayerColors; ++i)
                {
                    // Color i loads human_icon(i+1), so the files run from human_icon1 up to
                    // MaxPlayerColors.
                    HumanIcons.Add((PlayerTokenColor)i, Content.Load<Texture2D>("textures/" + String.Format("human_icon{0}", i + 1)));
                }
            #endregion

            #region Load AI Personalities
                var personalities = Content.Load<List<AiPersonality>>("data/ai_personalities");
                AiPlayers = new Dictionary<string,PlayerData>();
                for (var i = 0; i < personalities.Count; i++)
                {
                    PlayerData ai = new PlayerData(personalities[i]);
                    AiPlayers.Add(personalities[i].Key, ai);
                }
            #endregion
        }

        public bool HandleBackKey()
        {
            // The toaster gets the first chance at the key. Otherwise only a current menu that is
            // a DefaultMenu can handle it, and any other menu returns false.
            if (toaster != null && toaster.HandleBackKey())
                return true;

            return currentMenu is DefaultMenu && ((DefaultMenu)currentMenu).HandleBackKey();
        }

        public void AwardAchievement(ZombiesAchievement achievement)
        {
            toaster.AwardAchievement(achievement);

            // In trial mode an award also pauses the running game.
            if (XnaGame.IsTrialMode())
            {
                ZombiesGame.ActiveGame.IsPaused = true;
            }
        }

        public override Menu createMenu(string name)
        {
            switch (name)
            {
                case "game":
                    return new GameHud(this, Content);
                case "turn_start":
                    return new TurnStartMenu(this, Content);
                case "loading":
                    return new LoadingScreen(this, Content);
                case "pause":
                    return new PauseMenu(this, Content);
                case "gamesetup":
                    return new GameSetup(this, Content);
                case "gameover":
                    return new GameOverMenu(this, Content);
                case "splash":
                    // Splash gets its own ContentManager rooted at "Content" rather than the
                    // shared one, so its assets are held by a separate manager.
                    return new Splash(this, new Microsoft.Xna.Framework.Content.ContentManager(Game.Services, "Content"));
                case "leaderboards":
                    return new LeaderboardMenu(this, Content);
                case "achievements":
                    return new AchievementMenu(this, Content);
                case "achievement_toaster":
                    return new AchievementToaster(this, Content);
                case "choose_game":
                    return new GamesListMenu(this, Content);
                case "catalog":
                    return new CatalogMenu(this, Content);
                case "cinematic":
                    return new Cinematic(this, Content);
                // Any name not listed falls back to a plain DefaultMenu.
                default:
                    return new DefaultMenu(this, Content);
            }
        }

        public override bool handleTouch(TouchEvent touch)
        {
            if (toaster != null && toaster.handleTouch(touch))
                return true;

            return base.handleTouch(touch);
        }

        public override bool handleAction(Menu menu, MenuItem sourceItem, string action)
        {
            return base.handleAction(menu, sourceItem, action);
        }
        
        public override void process(GameTime gameTime)
        {
            base.process(gameTime);

            if (toaster != null)
                toaster.update(gameTime);

            // The target alpha is 1 when the current menu wants film grain and 0 when it does not.
            float newAlpha = (((DefaultMenu)currentMenu).FilmGrain) ? 1 : 0;

            // During a fade the timer counts down from 0.5 s and alpha is lerped from toAlpha
            // toward fromAlpha by the remaining fraction. Fading 0 to 1 with 0.2 s left gives
            // Lerp(1, 0, 0.4) = 0.6. A new target is only taken up once the current fade has
            // finished.
            if (filmGrainTimer.TotalMilliseconds > 0)
            {
                filmGrainTimer -= gameTime.ElapsedGameTime;
                filmGrainAlpha = MathHelper.Lerp(toAlpha, fromAlpha, (float)filmGrainTimer.TotalSeconds / FILM_GRAIN_FADE_TIME);
                // A frame can step the timer past zero, so alpha is snapped exactly to the target.
                if (filmGrainTimer.TotalMilliseconds < 0)
                {
                    filmGrainAlpha = toAlpha;
                }
            }
            else if(newAlpha != toAlpha)
            {
                filmGrainTimer = TimeSpan.FromSeconds(FILM_GRAIN_FADE_TIME);
                fromAlpha = filmGrainAlpha;
                toAlpha = newAlpha;
            }

            // While the effect is invisible, the grain, offsets and scratches all stay frozen.
            if (filmGrainAlpha > 0)
            {
                filmGrainDelay -= gameTime.ElapsedGameTime;
                if (filmGrainDelay.TotalMilliseconds <= 0)
                {
                    filmGrainDelay = TimeSpan.FromMilliseconds(FILM_GRAIN_SPEED);

                    // random.Next(4) gives 0 to 3, so the offset jumps in 5-pixel steps up to 15.
                    amt_x = random.Next(4) * 5;
                    amt_y = random.Next(4) * 5;
                    if (++filmGrainFrame >= imgFilmGrain.Count)
                        filmGrainFrame = 0;
                }

                // The loop walks backwards so RemoveAt does not shift an entry that has not been
                // visited yet.
                for (int i = Scratches.Count - 1; i >= 0; --i)
                {
                    Scratches[i].Update(gameTime);
                    if (Scratches[i].Remove)
                    {
                        FreeScratches.Add(Scratches[i]);
                        Scratches.RemoveAt(i);
                    }
                }

                scratchDelay -= gameTime.ElapsedGameTime;
                if (scratchDelay.TotalMilliseconds <= 0 && FreeScratches.Count > 0)
                {
                    // The next scratch waits 250, 500, 750, 1000 or 1250 ms, each equally likely.
                    scratchDelay = TimeSpan.FromMilliseconds(250 + random.Next(5) * 250);

                    int x = random.Next(Width);
                    ScratchAnimation scratch = FreeScratches[0];
                    FreeScratches.RemoveAt(0);
                    // A scratch always uses the first image of the fibers pack and plays 1 to 3
                    // loops in a random column.
                    scratch.Reset(imgPack[0], random.Next(3) + 1, x);
                    Scratches.Add(scratch);
                }
            }
        }

        public override void Render(SpriteBatch spriteBatch)
        {
            base.Render(spriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            base.Draw(spriteBatch);

            if(toaster != null)
                toaster.render(spriteBatch, 0, 0, 255);

            if (!((DefaultMenu)currentMenu).ManualFilmGrain)
            {
                DrawFilmGrain(spriteBatch);
            }
        }

        public void DrawFilmGrain(SpriteBatch spriteBatch)
        {
            if (filmGrainAlpha > 0)
            {
                foreach (var scratch in Scratches)
                    scratch.Draw(spriteBatch, filmGrainAlpha);

                // random.Next(100) returns 0 to 99, so 16 of every 100 Draw calls on average add
                // one speck.
                if (random.Next(100) <= 15)
                {
                    var x = random.Next(Width);
                    var y = random.Next(Height);
                    // The speck frame runs from 1 to PackCount−1, leaving out image 0, which the
                    // scratches use.
                    int frame = 1 + random.Next(imgPack.PackCount - 1);
                    imgPack[frame].Draw(spriteBatch, x, y, Color.White * filmGrainAlpha);
                }

                {
                    Texture2D img = imgFilmGrain[filmGrainFrame];

                    // Tiling starts at the negative offset, so shifting the grain never leaves an
                    // uncovered strip at the top or left, and the loops run until the whole
                    // viewport is covered.
                    for (int y = -amt_y; y < spriteBatch.GraphicsDevice.Viewport.Bounds.Height; y += img.Height)
                    {
                        for (int x = -amt_x; x < spriteBatch.GraphicsDevice.Viewport.Bounds.Width; x += img.Width)
                        {
                            spriteBatch.Draw(img, new Vector2(x, y), Color.White * filmGrainAlpha);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One recycled scratch. Reset re-arms it; Update then advances one frame every 33 ms
        /// across the image's FramesWide columns, and after num_loops complete passes it sets
        /// Remove, which stops Draw and returns it to the free pool.
        /// </summary>
        class ScratchAnimation
        {
            public bool Remove { get { return _remove; } }
            bool _remove;
            int x;
            int frame;
            int num_loops;
            PackedImage image;

            TimeSpan animTimer = TimeSpan.Zero;

            public ScratchAnimation()
            {
            }

            public void Reset(PackedImage image, int num_loops, int x)
            {
                this.image = image;
                this.x = x;
                this.num_loops = num_loops;
                _remove = false;
                frame = 0;
                animTimer = TimeSpan.FromMilliseconds(33);
            }

            public void Update(GameTime gameTime)
            {
                animTimer -= gameTime.ElapsedGameTime;
                if (!_remove)
                {
                    if (animTimer.TotalMilliseconds <= 0)
                    {
                        animTimer = TimeSpan.FromMilliseconds(33);
                        if (++frame >= image.FramesWide)
                        {
                            frame = 0;
                            if (--num_loops <= 0)
                            {
                                _remove = true;
                            }
                        }
                    }
                }
            }

            public void Draw(SpriteBatch spriteBatch, float alpha)
            {
                if (!_remove)
                    image.Draw(spriteBatch, x, 0, frame, 0, Color.White * alpha);
            }
        }
    }
}
