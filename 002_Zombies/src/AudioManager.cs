/*
 * Plays the game's sound effects and music through one shared instance that Initialize creates and
 * that every static member reaches. Sound cues index a table of asset names. LoadSounds and
 * LoadGameSounds fill the matching slots with loaded effects, and PlayCue creates tracked
 * instances under a global cap and a per-effect cap. Delayed cues go through pooled timers, and
 * positional cues get distance-based volume from pooled 3D wrappers. The component's Update
 * disposes finished instances, ticks the timers and refreshes 3D volumes, so it must be registered
 * with the game for that upkeep to happen. Music plays through MediaPlayer, and a separately
 * recorded state lets it be restored when control returns.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Belvefen.Zombies.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Belvefen.Zombies
{
	public class AudioManager : GameComponent
	{
		/// <summary>
		/// Counts every play attempt that passes the guards in PlayCue, including attempts whose
		/// instance creation then fails.
		/// </summary>
		static int _count = 0;
		public static int PlayedSounds { get { return _count; } }

		#region Instance Variables
		/// <summary>
		/// The single instance behind every static member. It stays null until Initialize runs, and
		/// the play, stop and pause calls return early while it is null.
		/// </summary>
		static AudioManager audioManager = null;

		/// <summary>
		/// Caps on tracked instances: 16 across all effects and 8 per loaded effect. Slots that
		/// share an effect also share its limit of 8.
		/// </summary>
		const int MaximumSimulatenousInstances = 16;
		const int MaximumSimulatenousSingleEffect = 8;
		/// <summary>
		/// Number of instances still held in the effect lists. PlayCue raises it and Update lowers
		/// it as stopped instances are disposed.
		/// </summary>
		int totalInstances;

		/// <summary>
		/// Cue indexes from 16 up load as pauseable, so Pause() leaves the menu and interface
		/// sounds below that index running. LoadSounds covers indexes 0 to 14 and LoadGameSounds
		/// covers 15 to the end.
		/// </summary>
		public static readonly int Pauseable = 16;
		public static readonly int GameSounds = 15;

		public const float MAX_VOL = 1.0f;

		/// <summary>
		/// Indexed by the numeric value of SoundCue, so the two must keep the same order and
		/// length. In LoadSounds, a repeated name loads one shared effect.
		/// </summary>
		private static readonly string[] SoundNames = new string[] {
			"menu_button_select",
			"swish",
			"dice_roll",
			"swish",
			"swish",
			"card_display",
			"card_dismiss",
			"menu_button_select",
			"select_zombie_a",
			"select_zombie_b",
			"select_zombie_c",
			"view_player_info",
			"dismiss_player_info",
			"card_display",
			"card_dismiss",
			"turn_complete",
			"player_grunt",
			"player_die",
			"player_die_2",
			"wilhelm_scream",
			"place_tile",
			"rotate_tile",
			"token_land_a",
			"token_land_b",
			"token_land_c",
			"token_land_d",
			"zombie_Rise_a",
			"zombie_Rise_b",
			"zombie_Rise_c",
			"zombie_Rise_d",
			"zombie_attack",
			"zombie_die",
			"zombie_die_2",
			"zombie_fall",
			"heart_pickup",
			"bullet_pickup",
			"shot_pistol",
			"shot_shotgun",
			"attack_axe",
			"molotov_cocktail",
			"grenade",
			"chainsaw_3sec",
			"cinematic_intro",
			"cinematic_helipad_win",
			"cinematic_defeat",
			"cinematic_kills"
		};

		/// <summary>
		/// Indexed by MusicLoop and loaded relative to the Content/sounds root of the music content
		/// manager.
		/// </summary>
		private static readonly string[] MusicNames = new string[]
		{
			"zombies menu loop",
			"zombies gameplay loop 3"
		};

		/// <summary>
		/// One loaded effect together with the instances played from it that are still tracked.
		/// </summary>
		class SoundEffectData
		{
			public string Name;
			public bool IsPauseable;
			public SoundEffect SoundEffect;
			public List<SoundEffectInstance> Instances = new List<SoundEffectInstance>();

			public SoundEffectData(Microsoft.Xna.Framework.Content.ContentManager content, string name, bool pause)
			{
				Name = name;
				IsPauseable = pause;

				try
				{
					// A failed load is swallowed and leaves SoundEffect null. Playing that cue
					// then throws inside PlayCue's try block, and the exception is ignored.
					SoundEffect = content.Load<SoundEffect>("sounds/" + name);
				}
				catch (Exception)
				{
				}
			}

			/// <summary>
			/// Disposes and drops each stopped instance and returns how many were removed, so
			/// Update can lower the global count. The index only advances when nothing was removed,
			/// because RemoveAt shifts the next item into the current slot.
			/// </summary>
			internal int RemoveStopped()
			{
				int delta = 0;
				int i = 0;
				while (i < Instances.Count)
				{
					SoundEffectInstance instance = Instances[i];

					if (instance.State == SoundState.Stopped)
					{
						instance.Dispose();
						Instances.RemoveAt(i);
						delta++;
					}
					else
					{
						i++;
					}
				}

				return delta;
			}
		}

		private List<SoundEffect3D> effects = new List<SoundEffect3D>();

		/// <summary>
		/// Pairs a playing instance with a listener and emitter and sets its volume in steps by
		/// their distance. It holds references to both, so moving them changes the volume on later
		/// updates.
		/// </summary>
		class SoundEffect3D
		{
			public SoundEffectInstance Instance { get; protected set; }
			public AudioEmitter Emitter { get; protected set; }
			public AudioListener Listener { get; protected set; }
			public bool IsStopped { get; protected set; }

			private AudioEmitter _emitter;

			/// <summary>
			/// Distance bands: up to 70 gives 1.0, up to 95 gives 0.5, up to 140 gives 0.25, below
			/// 200 gives 0.125, and 200 or more gives silence.
			/// </summary>
			public const float CLOSE = 70.0f;
			public const float NEAR = 95.0f;
			public const float FAR = 140.0f;
			public const float IN_AUDIBLE = 200.0f;
			public static readonly float[] volumes = new float[] { 1.0f, 0.5f, 0.25f, 0.125f };

			public SoundEffect3D()
			{
				IsStopped = true;
				_emitter = new AudioEmitter();
			}

			public void Reset(SoundEffectInstance instance, AudioListener listener, AudioEmitter emitter)
			{
				Instance = instance;
				Listener = listener;
				Emitter = emitter;
				// A wrapper counts as free for reuse once its instance is stopped.
				IsStopped = (Instance.State == SoundState.Stopped);
			}

			public void Update()
			{
				// The stopped flag is refreshed before the volume is set, so an instance still
				// gets one volume write on the frame it ends.
				if (Instance != null && !IsStopped)
				{
					IsStopped = (Instance.State == SoundState.Stopped);
					float distance = Vector3.Distance(Listener.Position, Emitter.Position);
					float volume = 0;

					// For example, a distance of 100 falls in the third band, so with a sound
					// volume preference of 0.8 the instance plays at 0.25 × 0.8 = 0.2.
					if (distance <= CLOSE)
						volume = volumes[0];
					else if (distance > CLOSE && distance <= NEAR)
						volume = volumes[1];
					else if (distance > NEAR && distance <= FAR)
						volume = volumes[2];
					else if (distance < IN_AUDIBLE)
						volume = volumes[3];

					Instance.Volume = volume * XnaGame.Prefs.SoundVolume;
				}
				else
					IsStopped = true;
			}
		}
		#endregion

		/// <summary>
		/// Songs load through their own content manager rooted at Content/sounds, separate from the
		/// manager passed to the load methods.
		/// </summary>
		private AudioManager(Microsoft.Xna.Framework.Game game, Microsoft.Xna.Framework.Content.ContentManager content)
			: base(game)
		{
			musicContent = new Microsoft.Xna.Framework.Content.ContentManager(game.Services, "Content/sounds");
			timers = new List<Timer2>();
			MediaPlayer.MediaStateChanged += new EventHandler<EventArgs>(MediaPlayer_MediaStateChanged);
		}

		void MediaPlayer_MediaStateChanged(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Must run after Initialize. Each name is loaded once, and a repeated name reuses the same
		/// SoundEffectData. For example, Back, PlayCard and UseCard all share one swish effect, one
		/// instance list and one per-effect cap.
		/// </summary>
		public static void LoadSounds(Microsoft.Xna.Framework.Content.ContentManager content)
		{
			for (int i = 0; i < GameSounds; i++)
			{
				string name = SoundNames[i];

				SoundEffectData ed;
				if (audioManager.uniqueSounds.TryGetValue(name, out ed))
				{
					audioManager.soundEffects[i] = ed;
				}
				else
				{
					audioManager.soundEffects[i] = new SoundEffectData(content, name, (i >= Pauseable));
					audioManager.uniqueSounds.Add(name, audioManager.soundEffects[i]);
				}
			}

		}
		/// <summary>
		/// Loads index 15 onward without the duplicate lookup. Stop, Pause and the other bulk calls
		/// read every slot, so both loaders must have run before those calls are used.
		/// </summary>
		public static void LoadGameSounds(Microsoft.Xna.Framework.Content.ContentManager content)
		{

			for (int i = GameSounds; i < SoundNames.Length; i++)
			{
				audioManager.soundEffects[i] = new SoundEffectData(content, SoundNames[i], (i >= Pauseable));
			}
		}

		private SoundEffectData[] soundEffects = new SoundEffectData[SoundNames.Length];
		private Dictionary<string, SoundEffectData> uniqueSounds = new Dictionary<string, SoundEffectData>();

		public static void Initialize(Microsoft.Xna.Framework.Game game, Microsoft.Xna.Framework.Content.ContentManager content)
		{
			audioManager = new AudioManager(game, content);
			if (game != null)
				game.Components.Add(audioManager);
		}

		/// <summary>
		/// Reuses the first stopped wrapper before growing the pool, so the pool size follows the
		/// peak number of simultaneous positional sounds.
		/// </summary>
		private SoundEffect3D GetSoundEffect3D(SoundEffectInstance instance, AudioListener listener, AudioEmitter emitter)
		{
			for (int i = 0; i < effects.Count; i++)
			{
				if (effects[i].IsStopped)
				{
					effects[i].Reset(instance, listener, emitter);
					return effects[i];
				}
			}

			var r = new SoundEffect3D();
			r.Reset(instance, listener, emitter);
			effects.Add(r);
			return r;
		}

		public enum MusicLoop
		{
			Menu,
			Game
		}

		public enum SoundCue
		{
			None = -1,

			Select,
			Back,

			DiceRoll,

			PlayCard,
			UseCard,
			DisplayCard,
			DismissCard,
			SelectCell,
			SelectZombie_A,
			SelectZombie_B,
			SelectZombie_C,

			ExpandHud,
			CollapseHud,

			ShowSideView,
			DismissSideView,

			FinishTurn,

			PlayerGrunt,
			PlayerDie,
			PlayerDie2,
			WilhelmScream,

			PlaceTile,
			RotateTile,

			TokenLand_A,
			TokenLand_B,
			TokenLand_C,
			TokenLand_D,

			ZombieSpawn_A,
			ZombieSpawn_B,
			ZombieSpawn_C,
			ZombieSpawn_D,

			ZombieAttack,
			ZombieDeath,
			ZombieDeath2,
			ZombieFall,

			CollectHeart,
			CollectBullet,

			UsePistol,
			UseShotgun,
			UseAxe,
			UseMolotov,
			UseGrenade,
			UseChainsaw,

			Cinematic_Intro,
			Cinematic_HelipadWin,
			Cinematic_Defeat,
			Cinematic_KillsWin
		}

		public struct SoundCue3D
		{
			public SoundCue Sound;
			public AudioListener Listener;
			public AudioEmitter Emitter;
		}

		private List<Timer2> timers;

		/// <summary>
		/// Hands out the first paused timer, or else adds a paused, non-repeating timer whose
		/// callback plays a cue. A timer is treated as free whenever it is paused.
		/// </summary>
		public Timer2 GetTimer()
		{
			for (int i = 0; i < timers.Count; i++)
			{
				if (timers[i].Paused)
					return timers[i];
			}

			var t = new Timer2(TimeSpan.Zero);
			t.Paused = true;
			t.Repeats = false;

			t.Callback2 = new Action<object>(PlaySound);
			timers.Add(t);

			return t;
		}

		/// <summary>
		/// Returns the first matching index, so a repeated name maps to its earliest cue. For
		/// example, swish gives Back and card_display gives DisplayCard.
		/// </summary>
		public static SoundCue LookupCue(string name)
		{
			for (int i = 0; i < SoundNames.Length; i++)
			{
				if (SoundNames[i] == name)
					return (SoundCue)i;
			}
			return SoundCue.None;
		}
		/// <summary>
		/// Defers a cue by storing it in the timer's Tag and restarting the timer with the delay.
		/// PlaySound later casts the callback argument back to SoundCue.
		/// </summary>
		public static void PlayCue(SoundCue cue, TimeSpan delay)
		{
			Timer2 t = audioManager.GetTimer();
			t.Tag = cue;
			t.Reset(delay);
		}

		/// <summary>
		/// A preference volume of 0.1 or below counts as muted. Cues outside the table, including
		/// None, are ignored. When either cap is reached the cue is dropped, not queued.
		/// </summary>
		public static void PlayCue(SoundCue cue)
		{
			float volume = XnaGame.Prefs.SoundVolume;
			SoundEffectInstance instance = null;

			if (audioManager == null)
				return;

			if (volume <= 0.1f)
				return;

			int cueIndex = (int)cue;
			if (cueIndex < 0 || cueIndex >= audioManager.soundEffects.Length)
				return;

			if (audioManager.totalInstances >= MaximumSimulatenousInstances)
				return;

			if (audioManager.soundEffects[cueIndex].Instances.Count < MaximumSimulatenousSingleEffect)
			{
				try
				{
					_count++;
					instance = audioManager.soundEffects[cueIndex].SoundEffect.CreateInstance();
					instance.Volume = volume;
					instance.Play();
					// The instance is tracked only after Play succeeds, so a throw leaves the
					// counts unchanged.
					audioManager.soundEffects[cueIndex].Instances.Add(instance);
					audioManager.totalInstances++;
				}
				catch (InstancePlayLimitException)
				{
					// Ignore these
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Uses the same guards as the plain overload. The starting volume is replaced at once by
		/// the distance-scaled value from the 3D wrapper's first Update.
		/// </summary>
		public static void PlayCue(SoundCue3D cue)
		{
			float volume = XnaGame.Prefs.SoundVolume;
			SoundEffectInstance instance = null;

			if (audioManager == null)
				return;

			if (volume <= 0.1f)
				return;

			int cueIndex = (int)cue.Sound;
			if (cueIndex < 0 || cueIndex >= audioManager.soundEffects.Length)
				return;

			if (audioManager.totalInstances >= MaximumSimulatenousInstances)
				return;

			if (audioManager.soundEffects[cueIndex].Instances.Count < MaximumSimulatenousSingleEffect)
			{
				try
				{
					_count++;
					instance = audioManager.soundEffects[cueIndex].SoundEffect.CreateInstance();
					instance.Volume = volume;
					// Here the instance is tracked before Play. If Play throws, it stays listed
					// and counted until Update finds it stopped and disposes it.
					audioManager.soundEffects[cueIndex].Instances.Add(instance);
					audioManager.totalInstances++;
					instance.Play();

					var se = audioManager.GetSoundEffect3D(instance, cue.Listener, cue.Emitter);
					se.Update();
				}
				catch (InstancePlayLimitException)
				{
					// Ignore these
				}
				catch (Exception)
				{
				}
			}
		}

		private static void PlaySound(object cue)
		{
			PlayCue((SoundCue)cue);
		}

		/// <summary>
		/// Stops every instance of the effect behind the cue, including instances started by other
		/// cues that share that effect. Update removes them afterwards.
		/// </summary>
		public static void Stop(SoundCue cue)
		{
			if (audioManager == null)
				return;

			int cueIndex = (int)cue;
			foreach (SoundEffectInstance instance in audioManager.soundEffects[cueIndex].Instances)
			{
				instance.Stop();
			}
		}

		public static void Pause(SoundCue cue)
		{
			if (audioManager == null)
				return;

			int cueIndex = (int)cue;
			foreach (SoundEffectInstance instance in audioManager.soundEffects[cueIndex].Instances)
			{
				if (instance.State == SoundState.Playing)
					instance.Pause();
			}
		}

		public static void StopSounds()
		{
			if (audioManager == null)
				return;

			for (int i = 0; i < audioManager.soundEffects.Length; i++)
			{
				foreach (SoundEffectInstance instance in audioManager.soundEffects[i].Instances)
				{
					instance.Stop();
				}
			}
		}

		/// <summary>
		/// Pauses only pauseable effects, while Resume below resumes every paused instance whatever
		/// its flag.
		/// </summary>
		public static void Pause()
		{
			if (audioManager == null)
				return;

			for (int i = 0; i < audioManager.soundEffects.Length; i++)
			{
				if (audioManager.soundEffects[i].IsPauseable)
				{
					foreach (SoundEffectInstance instance in audioManager.soundEffects[i].Instances)
					{
						if (instance.State == SoundState.Playing)
							instance.Pause();
					}
				}
			}
		}

		public static void Resume()
		{
			if (audioManager == null)
				return;

			for (int i = 0; i < audioManager.soundEffects.Length; i++)
			{
				foreach (SoundEffectInstance instance in audioManager.soundEffects[i].Instances)
				{
					if (instance.State == SoundState.Paused)
						instance.Resume();
				}
			}
		}

		/// <summary>
		/// Ends paused sounds instead of resuming them. Update then disposes them as stopped.
		/// </summary>
		public static void StopPaused()
		{
			if (audioManager == null)
				return;

			for (int i = 0; i < audioManager.soundEffects.Length; i++)
			{
				foreach (SoundEffectInstance instance in audioManager.soundEffects[i].Instances)
				{
					if (instance.State == SoundState.Paused)
						instance.Stop();
				}
			}
		}

		/// <summary>
		/// The music state the game wants, kept apart from MediaPlayer.State so it can be restored
		/// when the game regains control of playback.
		/// </summary>
		private MediaState MusicState = MediaState.Stopped;

		private MusicLoop music;
		private Microsoft.Xna.Framework.Content.ContentManager musicContent;
		private Song currentSong;

		/// <summary>
		/// Sets the current song without playing it, so a later SetMusicEnabled has something to
		/// start.
		/// </summary>
		public static void LoadMusic(MusicLoop music)
		{
			audioManager.currentSong = audioManager.musicContent.Load<Song>(MusicNames[(int)music]);
		}

		/// <summary>
		/// Records the loop as playing even when the music preference is off or the game lacks
		/// control, so enabling music later can start it. Without control of the media player, the
		/// music preference is switched off. Load and playback errors are swallowed.
		/// </summary>
		public static void PlayMusic(MusicLoop music)
		{
			try
			{
				var song = audioManager.musicContent.Load<Song>(MusicNames[(int)music]);
				if (XnaGame.Prefs.MusicLevel == 1)
				{
					if (MediaPlayer.GameHasControl)
					{
						MediaPlayer.Stop();
						MediaPlayer.Play(song);
						MediaPlayer.IsRepeating = true;
					}
					else
					{
						XnaGame.Prefs.MusicLevel = 0;
					}
				}

				audioManager.currentSong = song;
				audioManager.music = music;
				audioManager.MusicState = MediaState.Playing;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Marks the music paused even when MediaPlayer is not the game's to control.
		/// </summary>
		public static void PauseMusic()
		{
			if (MediaPlayer.GameHasControl)
			{
				if (MediaPlayer.State == MediaState.Playing)
					MediaPlayer.Pause();
			}
			audioManager.MusicState = MediaState.Paused;
		}

		/// <summary>
		/// MediaPlayer is resumed only when the music was marked paused and the music preference is
		/// on, but the state becomes Playing either way.
		/// </summary>
		public static void ResumeMusic()
		{
			if (MediaPlayer.GameHasControl)
			{
				if (audioManager.MusicState == MediaState.Paused)
				{
					if (XnaGame.Prefs.MusicLevel == 1)
					{
						MediaPlayer.Resume();
					}
				}
			}
			audioManager.MusicState = MediaState.Playing;
		}

		public static void StopMusic()
		{
			if (MediaPlayer.GameHasControl)
			{
				MediaPlayer.Stop();
			}

			// Clearing the song means a later SetMusicEnabled(true) has nothing to play until
			// PlayMusic or LoadMusic sets one.
			audioManager.currentSong = null;
			audioManager.MusicState = MediaState.Stopped;
		}

		/// <summary>
		/// With control of playback, enabling restarts the current song only if it should be
		/// playing and is not, and disabling stops it. Without control, enabling turns on repeat
		/// and starts the song, pausing it again at once if the recorded state is Paused; disabling
		/// does nothing in that case.
		/// </summary>
		public static void SetMusicEnabled(bool isEnabled)
		{
			if (MediaPlayer.GameHasControl)
			{
				if (isEnabled && audioManager.MusicState == MediaState.Playing)
				{
					try
					{
						//Seemes like you get timing issues going to paused without doing this
						if (MediaPlayer.State != MediaState.Playing)
							MediaPlayer.Play(audioManager.currentSong);
					}
					catch (Exception e)
					{
						XnaGame.GetInstance().ShowMessageBox(e.Message);
					}
				}
				else if (!isEnabled && MediaPlayer.State == MediaState.Playing)
				{
					MediaPlayer.Stop();
				}
			}
			else
			{
				if (isEnabled)
				{
					MediaPlayer.IsRepeating = true;
					switch (audioManager.MusicState)
					{
						case MediaState.Playing:
							MediaPlayer.Play(audioManager.currentSong);
							break;
						case MediaState.Paused:
							MediaPlayer.Play(audioManager.currentSong);
							MediaPlayer.Pause();
							break;
					}
				}
			}
		}

		/// <summary>
		/// Cleanup is skipped when nothing is tracked, and the scan ends early once the count
		/// reaches zero. Slots that share an effect are visited more than once, but only the first
		/// visit removes anything.
		/// </summary>
		public override void Update(Microsoft.Xna.Framework.GameTime gameTime)
		{
			if (totalInstances > 0)
			{
				foreach (SoundEffectData data in soundEffects)
				{
					if (data != null)
					{
						totalInstances -= data.RemoveStopped();
						if (totalInstances == 0)
							break;
					}
				}
			}


			foreach (Timer2 t in timers)
				t.Update(gameTime);

			foreach (SoundEffect3D item in effects)
			{
				item.Update();
			}

			base.Update(gameTime);
		}

		protected override void Dispose(bool disposing)
		{
			MediaPlayer.MediaStateChanged -= MediaPlayer_MediaStateChanged;
			base.Dispose(disposing);
		}

	}
}
