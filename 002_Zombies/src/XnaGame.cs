/*
 * Hosts the phone game. It sets up an 800x480 display, shows a splash image with a spinner, and
 * after one splash frame has been drawn starts a thread that loads music, preferences, storage and
 * the menu. Update polls that thread each frame and drops the reference once the thread ends,
 * which is what IsLoading reports. Activation and deactivation pause and resume music and save
 * preferences and any active game. Live features (achievements, leaderboards, trial checks and
 * update prompts) use asynchronous Guide and Gamer calls whose callbacks rebuild shared lists
 * under their own locks, and most static helpers reach the single instance stored by the
 * constructor.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using Microsoft.Phone.Tasks;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Rendering;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.MenuSystem;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Phone.Shell;
using System.IO;
using System.IO.IsolatedStorage;
#endregion

namespace Belvefen.Zombies
{
    public class XnaGame : Microsoft.Xna.Framework.Game
    {
        #region Private Members

        // The version number of the game.
        public const string Version = "1.0.14.0";

        /// <summary>
        /// Rotation rate of the loading spinner in radians per second of total game time; at 1.5,
        /// one full turn takes about 4.2 seconds.
        /// </summary>
        public const float SPINNER_SPEED = 1.5f;

        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;

        ZombiesMenuSystem menu;
		/// <summary>
		/// Guards every read and write of loadingThread across Update, LoadGameResources and the
		/// threads they start.
		/// </summary>
		private object loadingThreadObj = new object();
		private static XnaGame instance;
        /// <summary>
        /// Set to -1 before MediaPlayer.Volume is read and left at -1 if that read fails;
        /// OnDeactivated pauses music only when the value is zero or more.
        /// </summary>
        private float InitialVolume;

        /// <summary>
        /// Raised by PromptForUpdate and cleared by ShowUpdatePrompt only once the message box is
        /// really shown, so the prompt is retried on each Update while the Guide is busy.
        /// </summary>
        private bool showUpdatePrompt;

        /// <summary>
        /// One-shot, one-second timer created paused; its callback re-reads trial mode and, if the
        /// game is now the full version, awards the achievements that were queued during the trial.
        /// </summary>
        private Framework.Timer trialTimer;

		public static Texture2D DefaultImage;
		public static Texture2D ImgSpinner;
		
		/// <summary>
		/// Set by Draw after the first splash frame; Update waits for it before it starts loading
		/// resources, so the splash is on screen during the load.
		/// </summary>
		private bool HasRendered;
        private bool HasLoadedResources;
		/// <summary>
		/// Makes sure the resource-loading thread is started only once.
		/// </summary>
		private bool hasStartedLoadingResources;

		private Thread loadingThread;
        private static IsolatedStorageFile savegameStorage;

        protected GamerServicesComponent gamerServices;

        private AchievementCollection achievements;
        private int earnedGamerScore;
        private int maxGamerScore;
        private List<ZombiesAchievement> achievementList = new List<ZombiesAchievement>();
        /// <summary>
        /// Guards achievements, achievementList and both gamer-score totals, which Live callbacks
        /// rebuild on other threads.
        /// </summary>
        private object achievementsLockObject = new object();

        private Dictionary<string, LeaderboardIdentity> leaderboards;
        private List<ZombiesLeaderboardEntry> leaderboardEntries = new List<ZombiesLeaderboardEntry>();
        /// <summary>
        /// Guards leaderboardEntries while LeaderboardReadCallback rebuilds it.
        /// </summary>
        private object leaderboardLockObject = new object();
        #endregion

        #region Public Fields
        /// <summary>
        /// True when the phone state already held the key that OnDeactivated stores, meaning the
        /// app is coming back rather than starting fresh.
        /// </summary>
        public static bool WasResumed
        {
            get;
            protected set;
        }
        public SignedInGamer SignedInGamer { get; protected set; }
        public GamerProfile GamerProfile { get; protected set; }
        public Texture2D GamerIcon { get; protected set; }
        public Texture2D BlockedIcon { get; protected set; }
        public static ScreenManager ScreenManager { get; protected set; }
        internal static MapRenderer MapRenderer { get; set; }
        internal static MenuBackgroundScreen MenuBackgroundScreen { get; set; }
        protected internal static LocalizedText Text { get; protected set;}
        internal static Prefs Prefs { get; private set; }

        /// <summary>
        /// Reads the component created in Initialize, so Initialize must have run first; it is
        /// false when the component failed to start or after an update prompt disabled it.
        /// </summary>
        public static bool IsLiveEnabled
        {
            get
            {
                return instance.gamerServices.Enabled;
            }
        }
        #endregion

        #region "Loading" Screen
        /// <summary>
        /// True from the moment a loading thread is started until an Update finds, through Join,
        /// that the thread has ended.
        /// </summary>
        public static bool IsLoading
        {
            get
            {
                return (instance.loadingThread != null);
            }
        }
        #endregion

        #region Friendly Tweaks

        public static bool HasShownTitleUpdate
        {
            get;
            set;
        }

        #endregion


        #region Trial Mode
        public const string LeaderboardSurvival = "leaderboard_survival";
        public const string LeaderboardTopRanked = "leaderboard_classic";

        /// <summary>
        /// Starts as true and is refreshed from Guide.IsTrialMode in Initialize, on activation, on
        /// sign-in and by the trial timer.
        /// </summary>
        private static bool _isTrialMode = true;
        #endregion

        #region Constructor & Initialization
        public XnaGame()
        {
            instance = this;
            this.graphics = new GraphicsDeviceManager(this);
            this.Content.RootDirectory = "Content";
            // 333333 ticks of 100 ns is about 33.3 ms, which gives about 30 fixed-step updates per
            // second.
            TargetElapsedTime = new TimeSpan(333333);
            graphics.PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8;

            // Landscape 800x480 back buffer, drawn windowed.
            graphics.PreferredBackBufferWidth = 800;
            graphics.PreferredBackBufferHeight = 480;
            graphics.IsFullScreen = false;

            showUpdatePrompt = false;

            trialTimer = new Framework.Timer(TimeSpan.FromSeconds(1)) { 
                Paused = true, 
                Repeats = false, 
                Callback = new Action(() => { 
                    // Trial mode is stored first so the AwardAchievement calls below take the Live
                    // path instead of queuing the key again.
                    _isTrialMode = Guide.IsTrialMode;
                    if (!_isTrialMode && Prefs != null && Prefs.EarnedAchievements.Count > 0)
                    {
                        // Index 0 is awarded and removed until the list is empty, and preferences
                        // are written once at the end; for queued keys A and B, A is awarded and
                        // removed, then B, then Save runs.
                        while (Prefs.EarnedAchievements.Count > 0)
                        {
                            XnaGame.AwardAchievement(Prefs.EarnedAchievements[0]);
                            Prefs.EarnedAchievements.RemoveAt(0);
                        }
                        Prefs.Save();
                    }

                })
            };

            // Both names map to the lifetime best-score leaderboard and differ only in game mode 0
            // and 1; any other key makes the dictionary lookups below throw.
            leaderboards = new Dictionary<string, LeaderboardIdentity>();
            leaderboards.Add(LeaderboardSurvival, LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, 0));
            leaderboards.Add(LeaderboardTopRanked, LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, 1));
        }

        /// <summary>
        /// Returns the instance stored by the constructor.
        /// </summary>
        public static XnaGame GetInstance()
        {
            return instance;
        }
        /// <summary>
        /// Builds a game from the parameters and loads its content through this game's
        /// ContentManager before returning it.
        /// </summary>
        internal ZombiesGame CreateGame(GameParams gameParams)
        {
            ZombiesGame game = ZombiesGame.CreateGame(gameParams);
            game.LoadContent(this.Content);

            return game;
        }

        internal void DestroyGame()
        {
            if (ZombiesGame.ActiveGame != null)
            {
                ZombiesGame.ActiveGame.QuitGame();
            }
        }
        protected override void Initialize()
        {
            // XNA's base Initialize calls LoadContent, so the screen manager, splash textures and
            // audio exist before the gamer services component is created below.
            base.Initialize();

            _isTrialMode = Guide.IsTrialMode;
            gamerServices = new GamerServicesComponent(this);
			

            Text = LocalizedText.Load(Content, "text");

            // Hook up the callback so that we can monitor when signins occur
            SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(GamerSignedInCallback);
            Components.Add(gamerServices);

            try
            {
                gamerServices.Initialize();
            }
            catch (Exception e)
            {
                // If Live cannot start, the component is disabled, so the leaderboard methods and
                // IsLiveEnabled treat Live as off.
                gamerServices.Enabled = false;
            }
        }      

		protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);

            ScreenManager = new ScreenManager(this);
            ScreenManager.Initialize();

            Components.Add(ScreenManager);           

			// A non-null DefaultImage is what lets Update handle Back and lets Draw show the
			// splash.
			DefaultImage = Content.Load<Texture2D>("Default");
			ImgSpinner = Content.Load<Texture2D>("Default-spinner");

            BlockedIcon = Content.Load<Texture2D>("textures/blocked");

            AudioManager.Initialize(this, Content);
        }

		/// <summary>
		/// Runs on the loading thread started by Update. It also creates the storage, preferences
		/// and menu that FileExists, Vibrate, saving on deactivation and LoadGameResources depend
		/// on.
		/// </summary>
		private void LoadResources()
		{
            HasLoadedResources = true;
            AudioManager.LoadMusic(AudioManager.MusicLoop.Menu);

			MenuBackgroundScreen = new MenuBackgroundScreen();
            MapRenderer = new MapRenderer(this.GraphicsDevice);

            savegameStorage = IsolatedStorageFile.GetUserStoreForApplication();
            Prefs prefs = new Prefs();
            prefs.Load();
            Prefs = prefs;  // only once loaded: a deactivation meanwhile must not save the defaults over the stored ones

            // Reset is called once Prefs exists, because the timer callback flushes queued
            // achievements only when Prefs is non-null.
            trialTimer.Reset();

			menu = new ZombiesMenuSystem(this, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
			ScreenManager.AddScreen(new MenuScreen(menu));
        }

        /// <summary>
        /// Starts a second loading thread for menu content and sounds; that thread uses menu, so
        /// LoadResources must have finished first.
        /// </summary>
        public void LoadGameResources()
        {
            lock (loadingThreadObj)
            {
                loadingThread = new Thread(LoadingWorker);
                loadingThread.Start();
                loadingThread.Name = this + " Loading Thread";
            }
        }

        private void LoadingWorker()
        {
            menu.LoadContent();
            AudioManager.LoadSounds(Content);
        }

		protected override void UnloadContent()
		{
			// Marking the still-referenced thread as background stops it from keeping the process
			// alive, and dropping the reference makes IsLoading false.
			if (loadingThread != null)
			{
				loadingThread.IsBackground = true;
				loadingThread = null;
			}
			spriteBatch.Dispose();
			 
			base.UnloadContent();
		}
        #endregion

        #region Update & Render
        protected override void Update(GameTime gameTime)
        {
            
            // While the game is inactive nothing runs: no game update, no loading poll, no trial
            // timer and no components.
            if (!IsActive)
            {
                return;
            }

            // Back exits the game as soon as the splash texture has loaded, whatever screen is
            // showing.
            if ((DefaultImage != null))
            {
                GamePadState pad = GamePad.GetState(PlayerIndex.One);

                if (pad.Buttons.Back == ButtonState.Pressed)
                {
                    this.Exit();
                }
            }

            if (ZombiesGame.ActiveGame != null)
            {
                // The active game updates before base.Update, so screens updated by components see
                // this frame's game state.
                ZombiesGame.ActiveGame.Update(gameTime);
            }

			lock(loadingThreadObj)
			{
	            // Join(10) waits at most 10 ms per frame; once the thread has ended the reference
	            // is cleared, which ends IsLoading.
	            if (loadingThread != null && loadingThread.Join(10))
	            {
					//Game loaded in
	                loadingThread = null;
	            }
			}

            trialTimer.Update(gameTime);

            
			// Starts loading only after Draw has shown a splash frame, and only once.
			if (!hasStartedLoadingResources && HasRendered)
			{
				hasStartedLoadingResources = true;
                lock (loadingThreadObj)
                {
                    loadingThread = new Thread(LoadResources);
                    loadingThread.Start();
                    loadingThread.Name = this + " Loading Thread";
                }
			}

            try
            {
                // Components, including the ScreenManager, update here; a required title update
                // shows up as this exception.
                base.Update(gameTime);
            }
            catch (GameUpdateRequiredException e)
            {
                PromptForUpdate();
            }

            // Handles prompts raised either above or by Live callbacks since the last frame.
            if (showUpdatePrompt)
            {
                ShowUpdatePrompt();
            }
        }

		protected override void Draw(GameTime gameTime)
        {
            
			// Because the clear comes before the IsActive check, the screen stays black while the
			// game is inactive.
			GraphicsDevice.Clear(Color.Black);
            if (!IsActive)
            {
                return;
            }
            if ((DefaultImage != null))
            {
                // The splash and spinner are drawn on every frame before base.Draw, so component
                // screens draw over them.
                spriteBatch.Begin();
				// Default image
				spriteBatch.Draw(DefaultImage, Vector2.Zero, Color.White);

				// Loading spinner
				spriteBatch.Draw(ImgSpinner, new Vector2() { X = 740, Y = 440}, 
					new Nullable<Rectangle>(ImgSpinner.Bounds), 
					Color.White, 
					(float)gameTime.TotalGameTime.TotalSeconds * SPINNER_SPEED,
					new Vector2()
					{
						X = ImgSpinner.Width / 2,
						Y = ImgSpinner.Height / 2
					},
					1.0f, 	// scale factor
					SpriteEffects.None,
					0.0f
				);

                spriteBatch.End();
				// Tells Update that loading may begin.
				HasRendered = true;
            }
            base.Draw(gameTime);

        }

        protected override void EndDraw()
        {
            base.EndDraw();
        }
        #endregion

        #region Application (de)activation
        protected override void OnActivated(object sender, EventArgs args)
        {
            base.OnActivated(sender, args);

            trialTimer.Reset();
            _isTrialMode = Guide.IsTrialMode;

            try
            {
                // Set to -1 first so that a Volume read which throws leaves the marker in place.
                InitialVolume = -1;
                InitialVolume = MediaPlayer.Volume;
                // Music resumes only when the game controls the media player and Prefs shows that
                // loading has finished.
                if (MediaPlayer.GameHasControl && Prefs != null)
                {
                    AudioManager.ResumeMusic();                    
                }
            }
            catch (Exception e)
            {
                InitialVolume = -1;
            }

            object value;
            // Only OnDeactivated adds this key, so a fresh launch gives false.
            WasResumed = PhoneApplicationService.Current.State.TryGetValue("IsResumed", out value);
        }

        protected override void OnDeactivated(object sender, EventArgs args)
        {
            base.OnDeactivated(sender, args);
            
            try
            {
                // The key is added once; later deactivations leave it as it is.
                if (!PhoneApplicationService.Current.State.ContainsKey("IsResumed"))
                {
                    PhoneApplicationService.Current.State.Add("IsResumed", true);
                }
            }
            catch (Exception e)
            { 
                
            }

            // Pauses only when the volume read on activation succeeded and the game controls the
            // media player.
            if (InitialVolume >= 0 && MediaPlayer.GameHasControl)
            {
                AudioManager.PauseMusic();
            }

            // Nothing is saved until LoadResources has assigned Prefs.
            if (Prefs != null)
            {
                // The active game is saved and its file name is recorded in Prefs so it can be
                // found again.
                if (ZombiesGame.ActiveGame != null)
                {
                    ZombiesGame.ActiveGame.SaveGame();
                    Prefs.ActiveGame = ZombiesGame.ActiveGame.SaveFileName;
                }

                Prefs.SaveStats();
                Prefs.Save();
            }
        }

        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            OnDeactivated(sender, args); // the desktop quits without deactivating: save as a phone would
            base.OnExiting(sender, args);
        }
        #endregion

        #region Game Interface Fields / Methods
        /// <summary>
        /// Needs Prefs to be loaded; the phone vibrates only when the user setting allows it.
        /// </summary>
        public static void Vibrate(TimeSpan duration)
        {
            if (Prefs.VibrationEnabled)
            {
                Microsoft.Devices.VibrateController.Default.Start(duration);
            }
        }

        public void ShowMessageBox(string text)
        {
        }
        protected void DebugMessageBoxFinished(IAsyncResult result)
        {
            Guide.EndShowMessageBox(result);
        }
        /// <summary>
        /// Besides flagging the prompt, disabling gamer services stops any further leaderboard
        /// reads and writes.
        /// </summary>
        public void PromptForUpdate()
        {
            XnaGame.HasShownTitleUpdate = true;
            showUpdatePrompt = true;
            gamerServices.Enabled = false;
        }
        public void ShowUpdatePrompt()
        {
            // Returns with showUpdatePrompt still set, so the next Update tries again.
            if (Guide.IsVisible)
            {
                return;
            }

            showUpdatePrompt = false;
            List<string> buttons = new List<string>();
            buttons.Add(Text["no"]);
            buttons.Add(Text["yes"]);

            // "no" is button 0 and "yes" is button 1, which is also the focused button;
            // MessageBoxFinished switches on these indexes.
            Guide.BeginShowMessageBox(Text["gameupdate_title"], Text["gameupdate_txt"], buttons, 1, MessageBoxIcon.Alert, MessageBoxFinished, null);
        }
        protected void MessageBoxFinished(IAsyncResult result)
        {
            int? numButton = Guide.EndShowMessageBox(result);
            // Null means the box was dismissed without a choice, so nothing changes.
            if (numButton == null)
            {
                return;
            }
            
            switch (numButton.GetValueOrDefault())
            {
                case (1):
                    while (Guide.IsVisible) { }
                    // Trial players get the Guide marketplace; full-version players get the
                    // application's detail page through MarketplaceDetailTask.
                    if (Guide.IsTrialMode)
                    {
                        Guide.ShowMarketplace(PlayerIndex.One);
                    }
                    else
                    {
                        MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                        marketplaceDetailTask.ContentType = MarketplaceContentType.Applications;
                        marketplaceDetailTask.Show();
                    }
                    break;
                case (0):
                    // Declining keeps Live disabled for the session, as PromptForUpdate already
                    // did.
                    gamerServices.Enabled = false;
                    break;
            }
        }
        protected void GamerSignedInCallback(object sender, SignedInEventArgs args)
        {
            SignedInGamer gamer = args.Gamer;

            if (gamer != null)
            {
                try
                {
                    trialTimer.Reset();
                    _isTrialMode = Guide.IsTrialMode;

                    // Achievements load asynchronously; GetAchievementsCallback fills the list
                    // later, with the gamer passed as state.
                    gamer.BeginGetAchievements(GetAchievementsCallback, gamer);
                
                    // The stored gamer comes from getGamer, which picks the first signed-in gamer,
                    // not necessarily args.Gamer.
                    SignedInGamer = getGamer();
                
                    // Attempt to get the gamer's profile. If this fails, use the blocked icon
                    try
                    {
                        GamerProfile = SignedInGamer.GetProfile();
                        GamerIcon = Texture2D.FromStream(GraphicsDevice, GamerProfile.GetGamerPicture());
                    }
                    catch (GamerPrivilegeException e)
                    {
                        // Without profile privileges, the blocked icon takes the place of the
                        // gamer picture.
                        GamerIcon = BlockedIcon;
                    }
                }
                catch (GameUpdateRequiredException e)
                {
                    PromptForUpdate();
                }
                catch (Exception e)
                {
                }
            }
        }
        /// <summary>
        /// Returns the first signed-in gamer, or null when nobody is signed in.
        /// </summary>
        public static SignedInGamer getGamer()
        {
            if (Gamer.SignedInGamers.Count > 0)
            {
                int gamerIndex = 0;
                return Gamer.SignedInGamers[gamerIndex];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the cached flag, not a fresh Guide query.
        /// </summary>
        public static bool IsTrialMode()
        {
            return _isTrialMode;
        }

        public static void ShowMarketplace()
        {
            Guide.ShowMarketplace(PlayerIndex.One);
        }
        #endregion

        #region Achievements
        /// <summary>
        /// Rebuilds the list and totals from scratch under the lock; for example, achievements
        /// worth 10, 20 and 30 with only the 20 earned give maxGamerScore 60 and earnedGamerScore
        /// 20.
        /// </summary>
        protected void GetAchievementsCallback(IAsyncResult result)
        {
            SignedInGamer gamer = result.AsyncState as SignedInGamer;

            if (gamer == null)
            {
                return;
            }

            lock (achievementsLockObject)
            {
                achievementList.Clear();
                maxGamerScore = 0;
                earnedGamerScore = 0;

                achievements = gamer.EndGetAchievements(result);

                for (int i = 0; i < achievements.Count; i++)
                {
                    Achievement achievement = achievements[i];
                    maxGamerScore += achievement.GamerScore;
                    if (achievement.IsEarned)
                    {
                        earnedGamerScore += achievement.GamerScore;
                    }

                    achievementList.Add(new ZombiesAchievement(achievement, GraphicsDevice));
                }
                // Sorted by earned time, newest first.
                achievementList.Sort(CompareAchievements);
            }
        }
        /// <summary>
        /// The arguments are compared in reverse to give descending order.
        /// </summary>
        private int CompareAchievements(ZombiesAchievement a1, ZombiesAchievement a2)
        {
            return a2.EarnedDateTime.CompareTo(a1.EarnedDateTime);
        }
        protected void AwardAchievementCallback(IAsyncResult result)
        {
            SignedInGamer gamer = result.AsyncState as SignedInGamer;
            if (gamer != null)
            {
                gamer.EndAwardAchievement(result);

                // Re-reads achievements after the award completes so the list and totals include
                // it.
                gamer.BeginGetAchievements(GetAchievementsCallback, gamer);
            }
        }
        private void internalAwardAchievement(string achievementKey)
        {
            // Uses the gamer at PlayerIndex.One rather than the SignedInGamer property.
            SignedInGamer gamer = Gamer.SignedInGamers[PlayerIndex.One];

            if (gamer == null)
            {
                return;
            }

            lock (achievementsLockObject)
            {
                try
                {
                    // Awards only keys found in the last fetched collection and not yet earned;
                    // before the first fetch nothing happens and the key is not kept.
                    if (achievements != null)
                    {
                        foreach (Achievement achievement in achievements)
                        {
                            if (achievement.Key == achievementKey)
                            {
                                if (!achievement.IsEarned)
                                {
                                    gamer.BeginAwardAchievement(achievementKey, AwardAchievementCallback, gamer);
                                }
                                break;
                            }
                        }
                    }
                }
                catch (GameUpdateRequiredException e)
                {
                    PromptForUpdate();
                }
                catch (Exception e)
                {
                
                }
            }
        }

        /// <summary>
        /// In the full version the award goes straight to Live. In trial the key is recorded in
        /// Prefs once, saved at once and shown through the menu, and the trial timer awards
        /// recorded keys after purchase; the trial path needs Prefs loaded.
        /// </summary>
        public static void AwardAchievement(string achievementKey)
        {
            if (!IsTrialMode())
            {
                XnaGame xna = XnaGame.GetInstance();
                xna.internalAwardAchievement(achievementKey);
            }
            else
            {
                if (!XnaGame.Prefs.EarnedAchievements.Contains(achievementKey))
                {
                    Prefs.EarnedAchievements.Add(achievementKey);
                    Prefs.Save();

                    XnaGame xna = XnaGame.GetInstance();
                    // Finds the matching achievement from the last Live fetch for the menu to
                    // display; if none matches, the menu is not told.
                    for (int i = 0; i < xna.achievementList.Count; i++)
                    {
                        if (achievementKey == xna.achievementList[i].Key)
                        {
                            XnaGame.GetInstance().menu.AwardAchievement(xna.achievementList[i]);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the field itself, so callers see later rebuilds by GetAchievementsCallback.
        /// </summary>
        public static List<ZombiesAchievement> GetAchievementList()
        {
            return GetInstance().achievementList;
        }


        #endregion 

        #region Leaderboard

        /// <summary>
        /// Each call replaces the single static callback, so only the latest caller gets results;
        /// when Live is disabled nothing is read and the callback is never invoked.
        /// </summary>
        public static void GetLeaderboard(string key, int pageSize, Action<object> callback)
        {
            LeaderboardCallback = callback;
            GetInstance().internalGetLeaderboard(key, pageSize);
        }

        /// <summary>
        /// Scores are posted only outside trial mode.
        /// </summary>
        public static void SendToLeaderboard(string key, ZombiesLeaderboardEntry entry)
        {
            if (!IsTrialMode())
            {
                GetInstance().internalSendToLeaderboard(key, entry);
            }
        }

        private void internalGetLeaderboard(string key, int pageSize)
        {
            if (gamerServices.Enabled)
            {
                SignedInGamer gamer = GetInstance().SignedInGamer;

                try
                {
                    // Reads a page of the given size for the signed-in gamer, who is also passed
                    // as state so the callback can check it.
                    LeaderboardReader.BeginRead(leaderboards[key], gamer, pageSize, LeaderboardReadCallback, gamer);
                }
                catch (GameUpdateRequiredException e)
                {
                    PromptForUpdate();
                    // On failure the callback still runs and receives the entries from the
                    // previous read.
                    LeaderboardCallback.Invoke(leaderboardEntries);
                }
                catch (Exception e)
                {
                    LeaderboardCallback.Invoke(leaderboardEntries);
                }
            }
        }
        private void LeaderboardReadCallback(IAsyncResult result)
        {
            SignedInGamer gamer = result.AsyncState as SignedInGamer;

            if (gamer != null)
            {
                lock (leaderboardLockObject)
                {
                    leaderboardEntries.Clear();

                    // A failure part way through leaves the entries added so far in the list,
                    // unsorted, and the callback below still receives them.
                    try
                    {
                        LeaderboardReader reader = LeaderboardReader.EndRead(result);

                        foreach (LeaderboardEntry entry in reader.Entries)
                        {
                            // Each entry gets its rating, gamertag, picture, score, timestamp and
                            // a fixed-size blob from the BestScoreBlob column.
                            ZombiesLeaderboardEntry zombiesEntry = new ZombiesLeaderboardEntry(entry.Rating);
                            

                            zombiesEntry.Gamertag = entry.Gamer.Gamertag;
                            try
                            {
                                zombiesEntry.GamerIcon = Texture2D.FromStream(GraphicsDevice, entry.Gamer.GetProfile().GetGamerPicture());
                            }
                            catch (GamerPrivilegeException e)
                            {
                                zombiesEntry.GamerIcon = BlockedIcon;
                            }

                            zombiesEntry.Score = entry.Columns.GetValueInt32("BestScore");
                            zombiesEntry.TimeStamp = entry.Columns.GetValueDateTime("TimeStamp");

                            BinaryReader blobReader = new BinaryReader(entry.Columns.GetValueStream("BestScoreBlob"));

                            // A buffer of BLOB_SIZE bytes is filled from the column stream before
                            // ReadBlob decodes it.
                            byte[] blobBytes = new byte[ZombiesLeaderboardEntry.BLOB_SIZE];
                            blobReader.Read(blobBytes, 0, blobBytes.Length);
                            zombiesEntry.ReadBlob(blobBytes);

                            leaderboardEntries.Add(zombiesEntry);
                        }
                        // Sorted by rating, highest first.
                        leaderboardEntries.Sort(CompareLeaderboardEntry);
                    }
                    catch (GameUpdateRequiredException e)
                    {
                        PromptForUpdate();
                    }
                    catch (Exception e)
                    {
                    }
                }
                // Invoked outside the lock, with the shared list itself.
                if (LeaderboardCallback != null)
                {
                    LeaderboardCallback.Invoke(leaderboardEntries);
                }
            }
        }
        /// <summary>
        /// Writes the rating, score, outcome, current local time and blob into the gamer's writer
        /// entry for that leaderboard; failures other than a required update are dropped.
        /// </summary>
        private void internalSendToLeaderboard(string key, ZombiesLeaderboardEntry entry)
        {
            if (gamerServices.Enabled)
            {
                try
                {
                    SignedInGamer gamer = GetInstance().SignedInGamer;

                    LeaderboardWriter writer = gamer.LeaderboardWriter;
                    LeaderboardEntry leaderboard = writer.GetLeaderboard(leaderboards[key]);
                    leaderboard.Rating = entry.Rating;
                    leaderboard.Columns.SetValue("BestScore", entry.Score);
                    leaderboard.Columns.SetValue("Outcome", entry.Outcome);

                    leaderboard.Columns.SetValue("TimeStamp", DateTime.Now);

                    BinaryWriter blobWriter = new BinaryWriter(leaderboard.Columns.GetValueStream("BestScoreBlob"));
                    blobWriter.Write(entry.GetBlob());
                    blobWriter.Flush();
                }
                catch (GameUpdateRequiredException e)
                {
                    PromptForUpdate();
                }
                catch (Exception e)
                {
                }
            }
        }
        /// <summary>
        /// The comparison is reversed, so ratings 5 and 9 are ordered 9 first.
        /// </summary>
        private int CompareLeaderboardEntry(ZombiesLeaderboardEntry z1, ZombiesLeaderboardEntry z2)
        {
            return z2.Rating.CompareTo(z1.Rating);
        }

        private static Action<object> LeaderboardCallback;
        #endregion

        #region Isolated File Storage
        /// <summary>
        /// savegameStorage is set only in LoadResources, so these storage helpers need loading to
        /// have finished.
        /// </summary>
        public static bool FileExists(string name)
        {
            return savegameStorage.FileExists(name);
        }
        /// <summary>
        /// Deletes the file only if it exists, and ignores any errors.
        /// </summary>
        public static void DeleteFile(string name)
        {
            try
            {
                if (savegameStorage.FileExists(name))
                {
                    savegameStorage.DeleteFile(name);
                }
            }
            catch (Exception e)
            { 
            }   
        }
		/// <summary>
		/// Returns null when the store cannot open the file, so callers must check for it; an
		/// IsolatedStorageFileStream is a FileStream, so it can be returned as one.
		/// </summary>
		public static System.IO.FileStream GetFileStream(string name, FileMode mode)
		{
			IsolatedStorageFileStream stream = null;
			try
			{
				stream = savegameStorage.OpenFile(name, mode);
			}
			catch (IsolatedStorageException e)
			{
				
			}
			
			return stream;
		}
        #endregion

        /// <summary>
        /// Eases from 0 to 1 with an overshoot: percent 0 gives 0, percent 1 gives 1, and with the
        /// default overshoot percent 0.5 gives about 1.088. A null overshoot uses 1.70158.
        /// </summary>
        public static float EaseOutBack(float percent, float? overshoot)
        {
            float s = overshoot ?? 1.70158f;
            
            // Shifts percent into the range -1 to 0; only the local copy changes.
            float t = percent -= 1;
            
            return (t) * t * ((s + 1) * t + s) + 1;
        }

        private static Action db;
    }
}
