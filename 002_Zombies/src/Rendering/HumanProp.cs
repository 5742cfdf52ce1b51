/*
 * Draws a player's token as a skinned character on a pedestal, with an optional weapon and effect
 * prop animated in lockstep. The owner's card, respawn and turn events drive the animations. Each
 * clip ends either in a follow-up clip or in the idle chain. When the token shares a cell, it and
 * any zombies there are pushed to opposite sides by an offset that eases in over frames. The
 * offset is added to Position only while drawing and to bone lookups. Name labels fade with two
 * one-second timers.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Framework.Particles;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Game.Events;

namespace Belvefen.Zombies.Rendering
{
    internal class HumanProp : AnimatedProp
    {
        /// <summary>
        /// Null when the prop was built without a token; no events are subscribed and no position
        /// is set in that case.
        /// </summary>
        public PlayerToken Token { get; protected set; }
        /// <summary>
        /// Stored once so AnimateMovement can recognise the idle chain by reference equality
        /// against AnimationPlayer.Callback.
        /// </summary>
        public readonly Action IdleDelegate;
        public string CurrentAnimation { get; protected set; }

        /// <summary>
        /// DrawName draws nothing while EnterCenterOfViewTime is TimeSpan.Zero.
        /// </summary>
        public TimeSpan EnterCenterOfViewTime, ExitCenterOfViewTime;
        public bool WasRendered;

        public bool IsIdling
        {
            get
            {
                return CurrentAnimation == Animation.Idle
                    || CurrentAnimation == Animation.AlternateIdle;
            }
        }

        public bool IsMoving
        {
            get
            {
                // These literals must match the names AnimateMovement picks.
                switch (CurrentAnimation)
                {
                    case "move":
                    case "fast_move_intro":
                    case "fast_move_cycle":
                    case "fast_move_end":
                        return true;

                    default:
                        return false;
                }
            }
        }

        private MapRenderer mapRenderer;
        /// <summary>
        /// offset is what is drawn now; desiredOffset is the target Update eases toward. Both are
        /// zero when the cell is not shared with zombies.
        /// </summary>
        private Vector3 offset, desiredOffset;

        private AnimatedProp pedestal;
        private AnimatedProp weapon;
        private AnimatedProp effect;
        private Dictionary<string, AnimatedProp> weapons;
        private List<AnimatedProp> effects;
        /// <summary>
        /// Zombies set alight by a molotov, kept until the owner's turn ends so their fire emitters
        /// can be removed.
        /// </summary>
        private List<ZombieProp> burningZombies = new List<ZombieProp>(); 
        /// <summary>
        /// Set when a move goes from an outdoor to an interior cell; Token_LocationChanged clears
        /// it along with the tile's PlayerEntering flag.
        /// </summary>
        private bool isEnteringBuilding;

        private Timer hideNameTimer;
        private Timer nameFadeTimer;
        private bool displayName;
        
        public HumanProp(
            PlayerToken token,
            AnimatedProp character, AnimatedProp pedestal,
            Texture2D texture, MapRenderer mapRenderer
        ) : base(character.Model, texture)
        {
            if (character == null) throw new ArgumentNullException("character");
            if (pedestal == null) throw new ArgumentNullException("pedestal");

            this.mapRenderer = mapRenderer;

            if (token != null)
            {
                Token = token;
                Token.LocationChanged += Token_LocationChanged;

                if (Token.Owner != null)
                {
                    Token.Owner.CardPlayed += Player_CardPlayed;
                    Token.Owner.CardActivated += Player_CardActivated;
                    Token.Owner.CardPlayedOn += Player_CardPlayedOn;
                    Token.Owner.Respawned += Player_Respawned;
                }

                // Passing the same cell as both arguments gives a zero direction, which SlideOut
                // turns into (1,1), a diagonal offset.
                SlideTokensOut(Token.Cell, Token.Cell);
                UpdatePosition();
            }

            // Copies of the pedestal, weapon and effect props are made so each human has its own
            // animation state instead of sharing the template's.
            this.pedestal = new AnimatedProp(pedestal.Model, pedestal.Texture);
            weapons = new Dictionary<string, AnimatedProp>();
            effects = new List<AnimatedProp>();

            // IdleDelegate must be assigned before Idle runs, because Idle hands it to the clip as
            // its completion callback.
            IdleDelegate = Idle;
            Idle();

            // Both timers start paused. When the hide timer fires it turns displayName off and
            // restarts the fade timer, so DrawName fades the label out over the next second.
            hideNameTimer = new Timer(TimeSpan.FromSeconds(1)) {
                Repeats = false,
                Paused = true,
                Callback = delegate {
                    displayName = false;
                    nameFadeTimer.Reset();
                },
            };

            nameFadeTimer = new Timer(TimeSpan.FromSeconds(1)) {
                Repeats = false,
                Paused = true,
            };
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            pedestal.Update(gameTime);
            if (weapon != null) weapon.Update(gameTime);
            if (effect != null) effect.Update(gameTime);

            if (offset != desiredOffset)
            {
                // Moves a fraction of the remaining distance each frame, proportional to elapsed
                // milliseconds, so the offset approaches the target smoothly rather than jumping.
                offset = Vector3.Lerp(offset, desiredOffset, MapRenderer.TokenSlideSpeed * (float)gameTime.ElapsedGameTime.TotalMilliseconds);
            }

            hideNameTimer.Update(gameTime);
            nameFadeTimer.Update(gameTime);
        }

        public override void Draw(Camera camera)
        {
            // The slide offset is applied only for this draw, so the pedestal and attachments copy
            // the shifted position; it is subtracted at the end so Position stays on the cell
            // centre.
            Position += offset;
            base.Draw(camera);

            pedestal.CopyPosition(this);
            // The pedestal also takes the body texture; weapon and effect keep their own textures
            // but share colour and alpha so fades apply to the whole figure.
            pedestal.Texture = Texture;
            pedestal.DiffuseColor = DiffuseColor;
            pedestal.Alpha = Alpha;

            pedestal.Draw(camera);

            if (weapon != null)
            {
                weapon.CopyPosition(this);
                weapon.DiffuseColor = DiffuseColor;
                weapon.Alpha = Alpha;
                weapon.Draw(camera);
            }

            if (effect != null)
            {
                effect.CopyPosition(this);
                effect.DiffuseColor = DiffuseColor;
                effect.Alpha = Alpha;
                effect.Draw(camera);
            }

            Position -= offset;
        }

        /// <summary>
        /// Renders the player name above the head, while in center view only.
        /// </summary>
        public void DrawName(Camera camera, SpriteBatch spriteBatch, SpriteFont font)
        {
            if (EnterCenterOfViewTime == TimeSpan.Zero)
            {
                return;
            }
            else if (!WasRendered && !Token.Owner.IsCurrentPlayer)
            {
                return;
            }

            // Anchored to the pedestal root bone, which includes the slide offset, then projected
            // from 10 units above it to screen space.
            var ankle = pedestal.GetBoneWorldPosition("humanPedestal_root");
            var screenVector = GraphicsDevice.Viewport.Project(ankle + new Vector3(0, 10, 0), camera.Projection, camera.View, Matrix.Identity);

            var stringSize = font.MeasureString(Token.Owner.Name);
            // With displayName true the label fades in with the timer's progress; with it false it
            // fades out from 1 to 0.
            float alpha = displayName ? nameFadeTimer.Progress : 1f - nameFadeTimer.Progress;
            float yCoord = screenVector.Y - font.LineSpacing;

            // The current player's label is raised one more line when the figure was not rendered.
            if (Token.Owner.IsCurrentPlayer && !WasRendered)
            {
                yCoord -= font.LineSpacing;
            }

            spriteBatch.DrawStrokedString(
                font,
                Token.Owner.Name,
                new Vector2(screenVector.X - stringSize.X/2f, yCoord),
                Token.Owner.Color * alpha,
                Color.Black * alpha,
                1
            );
        }

        public void EquipWeapon(string name, AnimatedProp weapon)
        {
            // Dictionary.Add throws if a weapon with the same name is already equipped.
            weapons.Add(name, new AnimatedProp(weapon.Model, weapon.Texture));
        }

        public AnimatedProp GetWeapon(string name)
        {
            AnimatedProp prop;
            // Returns null when no weapon has that name.
            weapons.TryGetValue(name, out prop);
            return prop;
        }

        public void AddEffect(AnimatedProp effect)
        {
            effects.Add(new AnimatedProp(effect.Model, effect.Texture));
        }

        public void Idle()
        {
            // Next(5) yields 0 to 4, so the main idle plays four times in five and the alternate
            // once in five. Passing IdleDelegate as the callback makes each idle pick again when
            // it ends.
            var animation = ZombiesGame.Random.Next(5) > 0
                ? Animation.Idle
                : Animation.AlternateIdle;

            SetAnimation(animation, SkinnedModel.AnimationStyle.Normal, IdleDelegate);
        }

        public void SetAnimation(string name, SkinnedModel.AnimationStyle style)
        {
            SetAnimation(name, style, null);
        }

        /// <summary>
        /// Only the body receives the callback. The pedestal, weapon and effect clips are started
        /// and then advanced to the body's current time so all parts stay in sync.
        /// </summary>
        public void SetAnimation(string name, SkinnedModel.AnimationStyle style, Action callback)
        {
            AnimationPlayer.StartClip(name, style, callback);
            CurrentAnimation = name;

            pedestal.AnimationPlayer.StartClip(name, style);
            pedestal.AnimationPlayer.Update(AnimationPlayer.CurrentTime, false);

            // At most one weapon and one effect are shown: the first, in enumeration order, whose
            // skinning data contains a clip of this name. With no match the slot stays null and is
            // neither updated nor drawn.
            weapon = null;

            foreach (var pair in weapons)
            {
                var prop = pair.Value;

                if (prop.SkinningData.AnimationClips.ContainsKey(name))
                {
                    weapon = prop;
                    break;
                }
            }

            if (weapon != null)
            {
                weapon.AnimationPlayer.StartClip(name, style);
                weapon.AnimationPlayer.Update(AnimationPlayer.CurrentTime, false);
            }

            effect = null;

            foreach (var prop in effects)
            {
                if (prop.SkinningData.AnimationClips.ContainsKey(name))
                {
                    effect = prop;
                    break;
                }
            }

            if (effect != null)
            {
                effect.AnimationPlayer.StartClip(name, style);
                effect.AnimationPlayer.Update(AnimationPlayer.CurrentTime, false);
            }
        }

        /// <summary>
        /// Only body and pedestal are moved to the given time; the weapon and effect props are left
        /// where they are.
        /// </summary>
        public void SetAnimationTime(TimeSpan time)
        {
            AnimationPlayer.Update(time, false);
            pedestal.AnimationPlayer.Update(time, false);
        }

        public void AnimateMovement(IList<Location> path, int destinationIndex, Action callback)
        {
            // Must run before the token's location changes: delta, fromCell and the heading are
            // measured from the token's current cell.
            var destination = path[destinationIndex];
            var destPosition = MapRenderer.GetCellPosition(destination);
            var delta = destPosition - MapRenderer.GetPosition(Token);

            var fromCell = Token.Cell;
            var destCell = Token.Map.GetCell(destination);

            // Z movement takes precedence over X: a positive Z delta faces 0, negative Z faces Pi,
            // positive X faces Pi/2, negative X faces 3Pi/2. A zero delta keeps the current
            // heading.
            if (delta.Z > 0)
            {
                Heading = 0;
            }
            else if (delta.Z < 0)
            {
                Heading = MathHelper.Pi;
            }
            else if (delta.X > 0)
            {
                Heading = MathHelper.PiOver2;
            }
            else if (delta.X < 0)
            {
                Heading = 3f * MathHelper.PiOver2;
            }

            string animation;

            // A two-entry path is a single hop. For longer paths, a four-location path played with
            // indices 1, 2, 3 gives intro, cycle, end; reaching a cell with an aggressive zombie
            // ends the run early with the end clip.
            if (path.Count == 2)
            {
                animation = "move";
                ZombiesGame.ActiveGame.PlaySoundEvent("player_short_hop");
            }
            else
            {
                bool isFirstStep = destinationIndex == 1;
                bool isLastStep = destinationIndex == path.Count - 1;
                bool destinationHasZombies = destCell.HasAggressiveZombie;

                animation = (isLastStep || destinationHasZombies)
                    ? "fast_move_end"
                    : isFirstStep
                        ? "fast_move_intro"
                        : "fast_move_cycle";

                // The sound event shares the clip's name.
                ZombiesGame.ActiveGame.PlaySoundEvent(animation);
            }

            // Only the idle chain is cancelled here; any other pending callback is left to the
            // animation player.
            if (AnimationPlayer.Callback == IdleDelegate)
            {
                AnimationPlayer.CancelCallback();
            }

            UpdatePosition();
            SetAnimation(animation, SkinnedModel.AnimationStyle.Normal, callback);

            // Zombies left behind in the old cell re-centre unless another player remains there,
            // and zombies in the destination are pushed aside along the direction of travel.
            SlideTokensIn(fromCell);
            SlideTokensOut(destCell, fromCell);

            if (!fromCell.IsInterior && destCell.IsInterior)
            {
                isEnteringBuilding = true;
                var mapTile = destCell.Tile;
                var prop = mapRenderer.GetProp(mapTile);
                // The flag is OR-ed in and later cleared with AND-NOT, so other disable reasons on
                // the tile prop are preserved.
                prop.DisableStructureReasons |= DisableStructureReasons.PlayerEntering;
            }
        }

        public void SlideIn()
        {
            desiredOffset = Vector3.Zero;
        }

        public Vector3 SlideOut(Cell comingFromCell)
        {
            // Only computed when not already offset, so a zombie that is already pushed aside
            // keeps its side when another human arrives.
            if (desiredOffset == Vector3.Zero)
            {
                var currentLocationVector = Token.Cell.Location.ToVector2();
                var previousLocationVector = comingFromCell.Location.ToVector2();
                var direction = currentLocationVector - previousLocationVector;

                // Zero components become 1. A move of (1,0) gives direction (1,1), and a same-cell
                // call of (0,0) also gives (1,1). Each component is scaled by SharedCellOffset
                // into X and Z.
                if (direction.X == 0) direction.X = 1;
                if (direction.Y == 0) direction.Y = 1;

                desiredOffset = new Vector3(MapRenderer.SharedCellOffset * direction.X, 0, MapRenderer.SharedCellOffset * direction.Y);
            }

            return desiredOffset;
        }

        public void SlideSelfOut(Vector3 othersOffset)
        {
            // The human takes the mirror image of the zombie offset so the two sit on opposite
            // sides of the cell.
            desiredOffset = -othersOffset;
        }

        public override Vector3 GetBoneWorldPosition(string bone)
        {
            // Position holds the cell centre outside Draw, so the slide offset is added here to
            // match where the bone is actually drawn.
            return base.GetBoneWorldPosition(bone) + offset;
        }

        protected override void Dispose(bool disposing)
        {
            // All handlers are removed, including the conditional turn handlers. Removing a
            // delegate that was never added leaves a C# event unchanged.
            if (disposing && Token != null)
            {
                Token.LocationChanged -= Token_LocationChanged;

                if (Token.Owner != null)
                {
                    Token.Owner.CardPlayed -= Player_CardPlayed;
                    Token.Owner.CardActivated -= Player_CardActivated;
                    Token.Owner.CardPlayedOn -= Player_CardPlayedOn;
                    Token.Owner.Respawned -= Player_Respawned;
                    Token.Owner.TurnStarted -= StopResting;
                    Token.Owner.TurnEnded -= StopShaking;
                    Token.Owner.TurnEnded -= Owner_TurnEnded;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Counts only player tokens, giving this token's order among them; returns -1 if the token
        /// is not in its cell's list.
        /// </summary>
        private int GetPlayerIndexOnCell()
        {
            int index = 0;

            foreach (var token in Token.Cell.Tokens)
            {
                var player = token as PlayerToken;

                if (player != null)
                {
                    if (player == Token)
                    {
                        return index;
                    }

                    index++;
                }
            }

            return -1;
        }

        private int CountPlayersOnCell()
        {
            int count = 0;

            foreach (var token in Token.Cell.Tokens)
            {
                var player = token as PlayerToken;

                if (player != null)
                {
                    count++;
                }
            }

            return count;
        }

        private void UpdatePosition()
        {
            Position = MapRenderer.GetPosition(Token);
        }

        private void SlideTokensIn(Cell cell)
        {
            // If any other player token is in the cell, nothing changes, because the zombies there
            // must stay pushed aside for that player.
            foreach (var token in cell.Tokens)
            {
                if (token is PlayerToken)
                {
                    if (token != Token)
                    {
                        return;
                    }
                }
            }

            foreach (var token in cell.Tokens)
            {
                if (token is ZombieToken)
                {
                    var prop = mapRenderer.GetProp((token as ZombieToken).Owner);
                    prop.SlideIn();
                }
            }
        }

        private void SlideTokensOut(Cell cell, Cell comingFromCell)
        {
            bool foundZombie = false;
            Vector3 zombieOffset = Vector3.Zero;

            foreach (var token in cell.Tokens)
            {
                if (token is ZombieToken)
                {
                    var prop = mapRenderer.GetProp((token as ZombieToken).Owner);

                    if (prop != null)
                    {
                        zombieOffset = prop.SlideOut(comingFromCell);
                    }

                    foundZombie = true;
                }
            }

            if (foundZombie)
            {
                SlideSelfOut(zombieOffset);
            }
            else
            {
                SlideIn();
            }
        }

        private void StopResting(object sender, PlayerEventArgs e)
        {
            // One-shot handler: it unsubscribes itself so the end clip plays only on the first
            // turn start after the rest card.
            e.Player.TurnStarted -= StopResting;
            SetAnimation("much_needed_rest_end", SkinnedModel.AnimationStyle.Normal, IdleDelegate);
        }

        private void StopShaking(object sender, PlayerEventArgs e)
        {
            // Same one-shot pattern, ending the shake at the end of the owner's turn.
            e.Player.TurnEnded -= StopShaking;
            SetAnimation("shake_end", SkinnedModel.AnimationStyle.Normal, IdleDelegate);
        }

        private void Player_CardPlayed(object sender, PlayedCardEventArgs e)
        {
            switch (e.Card.Key)
            {
                case "much_needed_rest":
                    // Intro then a continuous cycle; the cycle has no callback, so it loops until
                    // StopResting replaces it.
                    SetAnimation(
                        "much_needed_rest_intro", 
                        SkinnedModel.AnimationStyle.Normal,
                        delegate { SetAnimation("much_needed_rest_cycle", SkinnedModel.AnimationStyle.Continuous); });
                    Token.Owner.TurnStarted += StopResting;
                    break;
            }
        }

        private void Player_CardActivated(object sender, ActivatedCardEventArgs e)
        {
            switch (e.Card.Key)
            {
                case "all_the_marbles":
                    SetAnimation(Animation.ThrowAllTheMarbles, SkinnedModel.AnimationStyle.Normal, IdleDelegate);
                    break;
                case "first_aid_kit":
                    if (!Token.Owner.IsInCombat)
                    {
                        SetAnimation(Animation.Bandage, SkinnedModel.AnimationStyle.Normal, IdleDelegate);
                    }
                    break;
                case "grenade":
                    ZombiesGame.ActiveGame.PlaySoundEvent("use_grenade", AudioEmitter, TimeSpan.Zero);
                    SetAnimation(Animation.ThrowGrenade, SkinnedModel.AnimationStyle.Normal, IdleDelegate);

                    // Only interior cells of the token's tile, scanned as a 3x3 grid, are
                    // affected. Each zombie found there plays its grenade death.
                    var tile = Token.Cell.Tile;

                    for (int x = 0; x < 3; x++)
                    {
                        for (int z = 0; z < 3; z++)
                        {
                            var cell = tile.Cells[x][z];
                            var zombieToken = cell.GetToken<ZombieToken>();
                            
                            if (zombieToken != null && cell.IsInterior)
                            {
                                var zombie = zombieToken.Owner;
                                var prop = mapRenderer.GetProp(zombie);

                                prop.SetAnimation(
                                    "death_grenade", 
                                    SkinnedModel.AnimationStyle.Normal,
                                    delegate
                                    {
                                        // Runs when the death clip finishes: the zombie is flagged
                                        // for removal and a blood explosion is emitted at its root
                                        // bone, which includes any slide offset.
                                        zombie.Remove = true;
                                        var emitter = mapRenderer.ParticleEngine.CreateEmitter(mapRenderer.BloodExplosionEmitterParams);
                                        emitter.Parameters.Position.BaseValue = prop.GetBoneWorldPosition("root");
                                        mapRenderer.ParticleEngine.Emitters.Add(emitter);
                                    });
                            }
                        }
                    }

                    break;
                case "lots_of_ammo":
                    if (!Token.Owner.IsInCombat)
                    {
                        SetAnimation(Animation.Reload, SkinnedModel.AnimationStyle.Normal, IdleDelegate);
                    }
                    break;
                case "molotov_cocktail":
                    // In combat the throw sound and animation are skipped, but the zombies in the
                    // tile's interior cells are still set on fire.
                    if (!Token.Owner.IsInCombat) {
                        ZombiesGame.ActiveGame.PlaySoundEvent("use_molotov", AudioEmitter, TimeSpan.Zero);
                        SetAnimation(Animation.ThrowMolotovCocktail, SkinnedModel.AnimationStyle.Normal, IdleDelegate);                        
                    }
                    var mapTile = Token.Cell.Tile;
                    for(int x = 0; x < 3; ++x) {
                        for(int z = 0; z < 3; ++z) {
                            var mapCell = mapTile.Cells[x][z];
                            var zombieToken = mapCell.GetToken<ZombieToken>();
                            if(zombieToken != null && mapCell.IsInterior) {
                                var zombie = zombieToken.Owner;
                                var zombieProp = mapRenderer.GetProp(zombie);
                                zombieProp.AddFireEmitter(mapRenderer.ParticleEngine);
                                burningZombies.Add(zombieProp);
                                Token.Owner.TurnEnded += Owner_TurnEnded;
                            }
                        }
                    }
                    break;
            }
        }

        void Owner_TurnEnded(object sender, PlayerEventArgs e)
        {
            // Unsubscribes itself and clears the list, so the fires last until the end of the
            // owner's current turn.
            Token.Owner.TurnEnded -= Owner_TurnEnded;
            foreach(var prop in burningZombies) {
                prop.RemoveFireEmitter();
            }
            burningZombies.Clear();
        }

        private void Player_CardPlayedOn(object sender, PlayedCardEventArgs e)
        {
            switch (e.Card.Key)
            {
                case "bad_sense_of_direction":
                    // Handled exactly like a respawn: reset, spawn clip, and re-sliding at the
                    // town square.
                    Player_Respawned(this, EventArgs.Empty);
                    break;
                case "fear":
                case "hysterical_paralysis":
                    // Both cards share the shake intro, which hands off to a looping cycle until
                    // StopShaking runs at the end of the owner's turn.
                    SetAnimation(
                        Animation.ShakeIntro,
                        SkinnedModel.AnimationStyle.Normal,
                        delegate { SetAnimation(Animation.ShakeLoop, SkinnedModel.AnimationStyle.Continuous); });
                    Token.Owner.TurnEnded += StopShaking;
                    break;
            }
        }

        private void Player_Respawned(object sender, EventArgs e)
        {
            Position = Vector3.Zero;
            SetAnimation(Animation.Respawn, SkinnedModel.AnimationStyle.Normal, IdleDelegate);

            var cell = ZombiesGame.ActiveGame.Map.GetCell(Location.TownSquare);
            // Uses the town square as both cells, so the direction becomes (1,1) and any zombies
            // there take the diagonal offset.
            SlideTokensOut(cell, cell);
        }

        private void Token_LocationChanged(object sender, Location previous)
        {
            // The token's tile is now the destination tile, so this clears the flag
            // AnimateMovement set on the building being entered.
            if (isEnteringBuilding)
            {
                var prop = mapRenderer.GetProp(Token.Tile);
                prop.DisableStructureReasons &= ~DisableStructureReasons.PlayerEntering;
                isEnteringBuilding = false;
            }

            // Other players sharing the new cell turn to this human's heading; zombie and other
            // tokens are skipped.
            foreach (var token in Token.Cell.Tokens)
            {
                if (token != Token)
                {
                    if (!(token is PlayerToken))
                    {
                        continue;
                    }

                    var prop = mapRenderer.GetProp((token as PlayerToken).Owner);
                    prop.Heading = Heading;
                }
            }
        }

        /// <summary>
        /// Clip names looked up in the skinned models' animation clip tables.
        /// </summary>
        public static class Animation
        {
            public static string Bandage = "bandage";
            public static string Death = "death";
            public static string HitReact = "hit_react";
            public static string Idle = "idle1";
            public static string AlternateIdle = "idle2";
            public static string Reload = "reload";
            public static string Respawn = "spawn";
            public static string ShakeIntro = "shake_intro";
            public static string ShakeLoop = "shake_cycle";
            public static string ThrowAllTheMarbles = "throw_all_the_marbles";
            public static string ThrowGrenade = "throw_grenade";
            public static string ThrowMolotovCocktail = "throw_molotov_cocktail";
        }
    }
}
