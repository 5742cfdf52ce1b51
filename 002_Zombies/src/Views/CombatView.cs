/*
 * Drives the side-panel combat scene between the player's and the zombie's combatant props. Begin
 * subscribes to both characters' events, fetches their props, sets the side view's background,
 * width and camera, and turns PoiEnabled off. Each event then plays matching animations, sounds
 * and particle effects. If the player is mid-animation when an event arrives, the event is parked
 * in queuedAction and replayed by resumeAction after the current animation finishes. transitionOut
 * unsubscribes and ends the side view; its Ended event then runs cleanup and logging in
 * SideView_Ended and, through EndDelegate, calls End.
 */
using System;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Framework.Particles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Game.Events;
using Belvefen.Zombies.Rendering;
using SkinnedModel;

namespace Belvefen.Zombies.Views{

    class CombatView : Game.View{
        const int SideViewWidth = 521;
        /// <summary>
        /// Scaling by 1.05 moves the camera 5% farther from the world origin, along the same
        /// direction.
        /// </summary>
        static readonly Vector3 CombatCameraPosition = new Vector3( -4.905f, 21.85f, 19.25f ) * 1.05f;
        static readonly Vector3 CombatCameraFocus = new Vector3( -3.379f, 18.427f, 15.559f );

        GameScreen gameScreen;
        SideView sideView;

        HumanProp playerCombatant;
        ZombieProp zombieCombatant;

        /// <summary>
        /// DetermineWeaponsInUse sets these flags during an attack, and PlayZombieDeath reads them
        /// again to pick the matching death.
        /// </summary>
        bool usingChainsaw;
        bool usingFireAxe;
        bool usingShotgun;
        bool wasPoiEnabled;

        /// <summary>
        /// Holds at most one pending handler; a newer event overwrites an older one before it
        /// replays.
        /// </summary>
        EventHandler queuedAction;

        /// <summary>
        /// Handlers are kept in fields so the same instances are added in Subscribe, removed in
        /// Unsubscribe and stored in queuedAction.
        /// </summary>
        EventHandler Player_UsedBulletsDelegate;
        EventHandler Player_UsedHeartDelegate;
        EventHandler Player_FlawlessVictoryDelegate;
        ActivatedCardEventHandler Player_CardActivatedDelegate;
        EventHandler Player_DiedDelegate;
        EventHandler Zombie_DiedDelegate;
        EventHandler EndDelegate;

        /// <summary>
        /// Both are built in CreateDelegates and passed around as animation callbacks.
        /// </summary>
        Action transitionOut;
        Action resumeAction;

        /// <summary>
        /// Set once the alternate food source ends combat, so Update calls transitionOut only once
        /// for that reason; Begin clears it.
        /// </summary>
        bool isAlternateFoodSourceInAffect = false;

        #region Emitters and timing
        EmitterParameters shotgunBlastEmitterParams;
        EmitterParameters pistolBlastEmitterParams;
        EmitterParameters chainsawSmokeEmitterParams;

        Timer pistolBlastTimer;
        Timer shotgunBlastTimer;

        /// <summary>
        /// Smoke emitter of the latest chainsaw attack; Update moves it to the chainsaw's smoke
        /// bone, and SideView_Ended destroys it.
        /// </summary>
        ParticleEmitter chainsawEmitter;
        #endregion Emitters and timing

        public Player Player { get; set; }
        public Zombie Zombie { get; set; }

        ZombiesGame ZombiesGame{
            get { return ZombiesGame.ActiveGame; }
        }

        public CombatView( GameScreen gameScreen ){
            this.gameScreen = gameScreen;
            sideView = gameScreen.SideView;

            // Delegates must exist before Begin subscribes them and before any callback uses
            // transitionOut or resumeAction.
            CreateDelegates();

            shotgunBlastEmitterParams = new EmitterParameters{
                MaxParticles = 50,
                Duration = TimeSpan.FromSeconds( 0.03 ),

                // initialization
                Texture = XnaGame.MapRenderer.SparkTexture,
                BlendState = BlendState.AlphaBlend,
                Position = new Vector3( -0.709f, 7.78f, 4.313f ) + new Vector3( 0, 0, -5 ),
                StartSize = 1.3f,
                EndSize = 0,
                Velocity = new EmitterProperty<Vector3>( new Vector3( 0, 0, 50 ), new Vector3( 3, 2.5f, 10 ) ),
                Lifespan = TimeSpan.FromSeconds( 0.2 ),

                // continuous
                EmitRate = 50,
                StartColor = new Vector4( 1, 0.09f, 0, 1 ),
                EndColor = new Vector4( 1, 1, 0, 0 )
            };

            pistolBlastEmitterParams = new EmitterParameters{
                MaxParticles = 100,
                Duration = TimeSpan.FromSeconds( 0.05 ),

                // initialization
                Texture = XnaGame.MapRenderer.SparkTexture,
                BlendState = BlendState.Additive,
                Position = new Vector3( -0.768f, 6.585f, 3.869f ) + new Vector3( 0, 0, -5 ),
                StartSize = 1.8f,
                EndSize = 0,
                Velocity = new EmitterProperty<Vector3>( new Vector3( 0, 0, 20 ), new Vector3( 0.1f, 0.1f, 4 ) ),
                Lifespan = new EmitterProperty<TimeSpan>( TimeSpan.FromSeconds( 0.1 ), TimeSpan.FromSeconds( 0.01 ) ),

                // continuous
                EmitRate = 11,
                StartColor = new EmitterProperty<Vector4>( new Vector4( 1, 1, 0, 0.9f ), new Vector4( 0, 0, 0, 0.1f ) ),
                EndColor = new Vector4( 1, 1, 1, 0 )
            };

            chainsawSmokeEmitterParams = new EmitterParameters{
                MaxParticles = 50,
                Duration = TimeSpan.Zero,

                // initialization
                Texture = XnaGame.MapRenderer.SmokeTexture,
                BlendState = BlendState.AlphaBlend,
                Position = Vector3.Zero,
                StartSize = new EmitterProperty<float>( 0.7f, 0.5f ),
                EndSize = 5,
                Velocity = new EmitterProperty<Vector3>( new Vector3( -3, 0, 0 ), new Vector3( 0.5f, 0.5f, 0.5f ) ),
                RotationSpeed = new EmitterProperty<float>( 0, 0.01f ),
                Gravity = new Vector3( 0, 0.5f, 0 ),
                Lifespan = new EmitterProperty<TimeSpan>( TimeSpan.FromSeconds( 0.9 ), TimeSpan.FromSeconds( 0.3 ) ),

                // continuous
                EmitRate = new EmitterProperty<int>( 4, 1 ),
                StartColor = new Vector4( 0.15f, 0.15f, 0.15f, 0.005f ),
                EndColor = new Vector4( 0.02f, 0.02f, 0.02f, 0 ),
            };

            // Created paused and non-repeating with a 1.23-second interval; PlayPlayerAttack
            // resets it for a pistol shot. When it elapses, the callback adds a fresh pistol-blast
            // emitter to the side view's particle engine.
            pistolBlastTimer = new Timer( TimeSpan.FromSeconds( 1.23 ) ){
                Paused = true,
                Repeats = false,
                Callback = () => {
                    var emitter = gameScreen.SideView.ParticleEngine.CreateEmitter( pistolBlastEmitterParams );
                    gameScreen.SideView.ParticleEngine.Emitters.Add( emitter );
                }
            };

            // Same pattern for the shotgun, with a 1.517-second interval.
            shotgunBlastTimer = new Timer( TimeSpan.FromSeconds( 1.517 ) ){
                Paused = true,
                Repeats = false,
                Callback = () => {
                    var emitter = gameScreen.SideView.ParticleEngine.CreateEmitter( shotgunBlastEmitterParams );
                    gameScreen.SideView.ParticleEngine.Emitters.Add( emitter );
                }
            };
        }
        public override void Begin(){
            base.Begin();

            Subscribe( Player );
            Subscribe( Zombie );

            // Props are looked up on each Begin, so the view draws the current player and zombie.
            playerCombatant = XnaGame.MapRenderer.GetCombatantProp( Player );
            zombieCombatant = XnaGame.MapRenderer.GetCombatantProp( Zombie );

            sideView.Background = sideView.CombatBackground;
            sideView.Width = SideViewWidth;
            sideView.SetCamera( CombatCameraPosition, CombatCameraFocus, Vector3.Up );
            // Draw is handed to the side view as its drawing callback.
            sideView.Begin( null, Draw );
            // SideView_Ended detaches itself when it runs, so each Begin has to attach it again.
            sideView.Ended += SideView_Ended;

            gameScreen.FocusOnToken( Player.Token, ZoomMode.Default );

            // The old PoiEnabled value is saved here and restored in SideView_Ended.
            wasPoiEnabled = gameScreen.PoiEnabled;
            gameScreen.PoiEnabled = false;

            // Clears anything queued during an earlier combat, so it can't replay in this one.
            queuedAction = null;

            isAlternateFoodSourceInAffect = false;

            // A zombie already burning on the map keeps its fire in the side view.
            if (XnaGame.MapRenderer.GetProp(Zombie).IsFireEmitterActive){
              zombieCombatant.AddFireEmitter( gameScreen.SideView.ParticleEngine );
            }
        }
        public override void End(){
            base.End();

            // Detaches the handler that transitionOut attached, so a later Ended event doesn't
            // call End again.
            sideView.Ended -= EndDelegate;
        }
        public override void Update( GameTime gameTime ){
            zombieCombatant.Update( gameTime );
            playerCombatant.Update( gameTime );
            // Timer callbacks run from these calls, so the blasts spawn during this update.
            pistolBlastTimer.Update( gameTime );
            shotgunBlastTimer.Update( gameTime );

            // Keeps the smoke at the chainsaw's smoke_emitter bone while the attack animation
            // moves the weapon.
            if ( chainsawEmitter != null ){
                var chainsaw = playerCombatant.GetWeapon( "chainsaw" );
                chainsawEmitter.Parameters.Position.BaseValue = chainsaw.GetBoneWorldPosition("smoke_emitter");
            }

            // The alternate food source ends the fight once; the flag stops repeated calls while
            // the source stays active.
            if ( !isAlternateFoodSourceInAffect && ZombiesGame.AlternateFoodSource ){
                isAlternateFoodSourceInAffect = true;
                transitionOut();
            }
            // Combat also ends when the two tokens no longer share a location.
            if (Player.Token.Location != Zombie.Token.Location){
                transitionOut();
            }
        }
        public void Draw( GameTime gameTime ){
            var camera = sideView.Camera;
            zombieCombatant.Draw( camera );
            playerCombatant.Draw( camera );
        }
        void CreateDelegates(){
            // Ends combat: handlers are detached first so no new animations start, then the side
            // view is ended, then End is hooked to its Ended event.
            transitionOut = () => {
                Unsubscribe( Player );
                Unsubscribe( Zombie );
                sideView.End();
                sideView.Ended += EndDelegate;
            };
            // Runs when a player animation finishes: it returns the player to the looping idle,
            // then replays the parked event. That event now finds the player idling and plays
            // normally.
            resumeAction = () => {
                Player_BackToIdle();
                if ( queuedAction != null ){
                    queuedAction( this, EventArgs.Empty );
                    queuedAction = null;
                }
            };

            Player_UsedBulletsDelegate = Player_UsedBullets;
            Player_UsedHeartDelegate = Player_UsedHeart;
            Player_FlawlessVictoryDelegate = Player_FlawlessVictory;
            Player_CardActivatedDelegate = Player_CardActivated;
            Player_DiedDelegate = Player_Died;
            Zombie_DiedDelegate = Zombie_Died;
            // The lambda adapts End to the Ended event's signature.
            EndDelegate = (sender,e) => End();
        }
        void Subscribe( Player player ){
            player.UsedBullets += Player_UsedBulletsDelegate;
            player.UsedHeart += Player_UsedHeartDelegate;
            player.FlawlessVictory += Player_FlawlessVictoryDelegate;
            player.CardActivated += Player_CardActivatedDelegate;
            player.Died += Player_DiedDelegate;
        }
        void Unsubscribe( Player player ){
            player.UsedBullets -= Player_UsedBulletsDelegate;
            player.UsedHeart -= Player_UsedHeartDelegate;
            player.FlawlessVictory -= Player_FlawlessVictoryDelegate;
            player.CardActivated -= Player_CardActivatedDelegate;
            player.Died -= Player_DiedDelegate;
        }
        void Subscribe( Zombie zombie ){
            zombie.Died += Zombie_DiedDelegate;
        }
        void Unsubscribe( Zombie zombie ){
            zombie.Died -= Zombie_DiedDelegate;
        }
        /// <summary>
        /// Flags are cleared, then set from the player's modifier cards. Several can be true at
        /// once; PlayPlayerAttack and PlayZombieDeath resolve them in the order chainsaw, shotgun,
        /// fire axe.
        /// </summary>
        void DetermineWeaponsInUse(){
            usingChainsaw = false;
            usingFireAxe = false;
            usingShotgun = false;
            foreach ( var modifier in Player.Modifiers ){
                switch ( modifier.Card.Key ){
                    case "chainsaw": usingChainsaw = true; break;
                    case "hey_look_a_shotgun": usingShotgun = true; break;
                    case "fire_axe": usingFireAxe = true; break;
                }
            }
        }
        /// <summary>
        /// Must run before PlayZombieDeath, which reads the flags set here.
        /// </summary>
        void PlayPlayerAttack( Action callback ){
            DetermineWeaponsInUse();

            string animation;
            if (usingChainsaw){
              animation = "attack_chainsaw";
              // Each chainsaw attack adds a new smoke emitter; Update tracks it and SideView_Ended
              // destroys it.
              chainsawEmitter = gameScreen.SideView.ParticleEngine.CreateEmitter( chainsawSmokeEmitterParams );
              gameScreen.SideView.ParticleEngine.Emitters.Add( chainsawEmitter );
              ZombiesGame.PlaySoundEvent(animation);
            } else if (usingShotgun) {
              animation = "attack_shotgun";
              // Restarts the delayed blast, so the particles come from the timer callback instead
              // of right away.
              shotgunBlastTimer.Reset();
              ZombiesGame.PlaySoundEvent(animation);
            } else if (usingFireAxe) {
              animation = "attack_axe";
              ZombiesGame.PlaySoundEvent(animation);
            } else {
              animation = "attack";
              pistolBlastTimer.Reset();
              // The plain attack plays the sound event player_attack, not one named after the
              // animation.
              ZombiesGame.PlaySoundEvent("player_attack");
            }
            playerCombatant.SetAnimation( animation, AnimationStyle.Once, callback );
        }

        void PlayPlayerDeath( Action callback ){
            playerCombatant.SetAnimation( HumanProp.Animation.Death, AnimationStyle.Once, callback );
            ZombiesGame.PlaySoundEvent( "player_death" );
        }
        void PlayPlayerHit( Action callback ){
            playerCombatant.SetAnimation( HumanProp.Animation.HitReact, AnimationStyle.Once, callback );
            XnaGame.Vibrate( TimeSpan.FromMilliseconds( 100 ) );
        }
        void PlayZombieAttack( Action callback ){
            zombieCombatant.SetAnimation( ZombieProp.Animation.Attack, AnimationStyle.Once, callback );
            ZombiesGame.PlaySoundEvent( "zombie_attack" );
        }
        void PlayZombieDeath( Action callback ){
            int death = Belvefen.Zombies.Game.ZombiesGame.Random.Next( 100 );

            string animation;
            if ( usingChainsaw ){
                animation = "death_chainsaw";
                ZombiesGame.PlaySoundEvent( "death_chainsaw" );
            } else if ( usingShotgun ){
                animation = "death_shotgun";
                ZombiesGame.PlaySoundEvent( "death_shotgun" );
            } else if ( usingFireAxe ){
                animation = "death_axe";
                ZombiesGame.PlaySoundEvent( "death_axe" );
            } else if ( Belvefen.Zombies.Game.ZombiesGame.Random.Next( 2 ) == 0 ){
                animation = ZombieProp.Animation.Death;
                ZombiesGame.PlaySoundEvent( "zombie_death" );
            } else{
                animation = ZombieProp.Animation.AlternateDeath;
                ZombiesGame.PlaySoundEvent( "zombie_death2" );
            }
            zombieCombatant.SetAnimation( animation, AnimationStyle.Once, callback );
        }

        #region Delegates
        /// <summary>
        /// Called through resumeAction after hit and card animations, to bring the player back to
        /// the looping idle.
        /// </summary>
        void Player_BackToIdle(){
            playerCombatant.SetAnimation( HumanProp.Animation.Idle, AnimationStyle.Loop );
        }
        /// <summary>
        /// Losing a heart plays a hit reaction and a zombie attack. The player's callback resumes
        /// and replays anything queued, while the zombie returns to idle through its own
        /// IdleDelegate. If the player is busy, this handler queues itself.
        /// </summary>
        void Player_UsedHeart( object sender, EventArgs e ){
            if ( playerCombatant.IsIdling ){
                PlayPlayerHit( resumeAction );
                PlayZombieAttack( zombieCombatant.IdleDelegate );
            } else{
                queuedAction = Player_UsedHeartDelegate;
            }
        }
        /// <summary>
        /// Spending bullets kills the zombie. The attack runs with no callback, and the end of the
        /// zombie's death animation closes combat through transitionOut; a busy player queues the
        /// event.
        /// </summary>
        void Player_UsedBullets( object sender, EventArgs e ){
            if ( playerCombatant.IsIdling ){
                PlayPlayerAttack( null );
                PlayZombieDeath( transitionOut );
            } else{
                queuedAction = Player_UsedBulletsDelegate;
            }
        }
        /// <summary>
        /// Handled exactly like Player_UsedBullets.
        /// </summary>
        void Player_FlawlessVictory( object sender, EventArgs e ){
            if ( playerCombatant.IsIdling ){
                PlayPlayerAttack( null );
                PlayZombieDeath( transitionOut );
            } else{
                queuedAction = Player_FlawlessVictoryDelegate;
            }
        }
        /// <summary>
        /// Card animations finish through resumeAction, so a queued event still plays afterwards.
        /// The molotov card only sets the zombie alight, and other keys do nothing. Unlike the
        /// other handlers, these run without the idle check.
        /// </summary>
        void Player_CardActivated( object sender, ActivatedCardEventArgs e ){
            switch ( e.Card.Key ){
                case "all_the_marbles":
                    playerCombatant.SetAnimation( HumanProp.Animation.ThrowAllTheMarbles, AnimationStyle.Once, resumeAction ); break;
                case "first_aid_kit":
                    playerCombatant.SetAnimation( HumanProp.Animation.Bandage, AnimationStyle.Once, resumeAction ); break;
                case "lots_of_ammo":
                    playerCombatant.SetAnimation( HumanProp.Animation.Reload, AnimationStyle.Once, resumeAction ); break;
                case "molotov_cocktail":
                    zombieCombatant.AddFireEmitter( gameScreen.SideView.ParticleEngine ); break;
            }
        }
        /// <summary>
        /// There is no idle check or queue here: the death plays at once and its end closes combat,
        /// while the zombie attack has no callback.
        /// </summary>
        void Player_Died( object sender, EventArgs e ){
            PlayPlayerDeath( transitionOut );
            PlayZombieAttack( null );
        }
        /// <summary>
        /// The zombie's own death ends combat at once, with no animation here.
        /// </summary>
        void Zombie_Died( object sender, EventArgs e ){
            transitionOut();
        }
        /// <summary>
        /// Detaching itself first makes this cleanup run once per Begin. It then logs the resolved
        /// combat, removes the fire and chainsaw effects, and restores PoiEnabled.
        /// </summary>
        void SideView_Ended( object sender, EventArgs e ){
            sideView.Ended -= SideView_Ended;
            ZombiesGame.Log.Add( Player, new CombatResolvedEvent( Player, Zombie ) );

            // release the fire emitter, if any
            zombieCombatant.RemoveFireEmitter();
            if (chainsawEmitter != null){
              chainsawEmitter.Destroy();
              chainsawEmitter = null;
            }

            gameScreen.PoiEnabled = wasPoiEnabled;
        }
        #endregion Delegates
    }
}
