/*
 * Exercises rendering pieces against the shared running game: a GameScreen's stack of views, a
 * ParticleEngine dropping spent emitters, and animated props built from the game's content. Tests
 * that touch the graphics device or content put their body in RunningGame.Instance.Do or
 * RunningGame.AtMainMenu().Do. They advance time themselves with GameTime values whose elapsed
 * part carries the frame length, so clip and emitter times can be traced exactly. The class
 * belongs to xUnit's "Game" collection, whose tests are not run in parallel with each other,
 * because they share one running game.
 */
using System;
using System.Reflection;
using Belvefen.Zombies;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Framework.Particles;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkinnedModel;
using Xunit;

namespace Zombies.Tests
{
    // Render: the view stack of the game screen, the particle engine's emitter lifetime, animated props of the built models.
    [Collection("Game")]
    public class RenderTests
    {
        /// <summary>
        /// View that counts its own Ended raises and Resume calls, so the test can see how often
        /// the screen's stack touched it.
        /// </summary>
        class TestView : View
        {
            public int EndedCount;
            public int ResumedCount;

            public TestView()
            {
                // Subscribed in the constructor, before the view joins a screen, so every Ended
                // raise is counted, including any caused by a repeated End.
                Ended += (sender, e) => EndedCount++;
            }

            public override void Resume()
            {
                ResumedCount++;
            }
        }

        [Fact]
        public void EndingTheTopViewRaisesEndedOnceAndResumesTheViewBelow()
        {
            var screen = new GameScreen(null);
            var below = new TestView();
            var top = new TestView();

            // Each AddView stacks a view on the previous one; the test expects only the latest,
            // top, to be active.
            screen.AddView(below);
            screen.AddView(top);
            Assert.True(top.IsActive);

            // A second End on a view that has already ended must change nothing: the test expects
            // one Ended raise and one Resume of the view below, not two.
            top.End();
            top.End();

            Assert.False(top.IsActive);
            Assert.Equal(1, top.EndedCount);
            Assert.Equal(1, below.ResumedCount);
            Assert.True(below.IsActive);

            // The screen no longer listens to the ended view: beginning and ending it alone resumes nothing.
            top.Begin();
            top.End();
            Assert.Equal(1, below.ResumedCount);
        }

        /// <summary>
        /// Do runs the lambda through the running game and returns its result, here the game's
        /// GraphicsDevice, which the particle engine is built on.
        /// </summary>
        static GraphicsDevice CreateDevice()
        {
            return RunningGame.Instance.Do(() => RunningGame.Instance.Game.GraphicsDevice);
        }

        /// <summary>
        /// Settings shared by both emitters of the test, differing only in Duration: 0.05 s for the
        /// burst, and zero for the one the test expects to keep emitting. Each particle lives 0.2
        /// s.
        /// </summary>
        static EmitterParameters Burst(TimeSpan duration)
        {
            return new EmitterParameters
            {
                MaxParticles = 10,
                Duration = duration,
                EmitRate = 5,
                Lifespan = TimeSpan.FromSeconds(0.2),
                StartSize = 1f,
                EndSize = 0f,
                BlendState = BlendState.Additive
            };
        }

        [Fact]
        public void SpentEmitterIsDroppedOnceItsParticlesDieWhileAContinuousOneStays()
        {
            var engine = new ParticleEngine(CreateDevice());
            var burst = engine.CreateEmitter(Burst(TimeSpan.FromSeconds(0.05)));
            var smoke = engine.CreateEmitter(Burst(TimeSpan.Zero));

            // Created emitters start only once their owner adds them.
            Assert.Empty(engine.Emitters);
            engine.Emitters.Add(burst);
            engine.Emitters.Add(smoke);

            // One frame is 1/30 s. After two frames, about 0.067 s, the burst's 0.05 s is over but
            // its particles, at most 0.067 s old against a 0.2 s lifespan, still live, so it stays
            // in Emitters.
            var frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 30.0));
            engine.Update(frame);
            engine.Update(frame);
            Assert.Contains(burst, engine.Emitters);

            // Fifteen more frames make 17/30 s, about 0.57 s, well past 0.05 s plus 0.2 s of
            // lifespan: the burst is inactive and removed, while the zero-Duration emitter stays
            // active and listed.
            for (int i = 0; i < 15; i++)
            {
                engine.Update(frame);
            }

            Assert.False(burst.IsActive);
            Assert.DoesNotContain(burst, engine.Emitters);
            Assert.True(smoke.IsActive);
            Assert.Contains(smoke, engine.Emitters);
        }

        /// <summary>
        /// Builds a frame of the given length in seconds, with total time left at zero.
        /// </summary>
        static GameTime Frame(double seconds)
        {
            return new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds));
        }

        [Fact]
        public void ClipPlayedOnceEndsWithItsCompletionWhileALoopingOneWraps()
        {
            // Five frames of 0.6 s make 3 s: the once-played 1 s clip completes a single time, and
            // the 2 s looping clip wraps once and stands 1 s into its second pass.
            RunningGame.Instance.Do(() =>
            {
                // The built heart as MapRenderer uses it: a lost heart plays "lose" (1 s) once and goes when it completes;
                // the heart on the map loops its default clip, "idle" (2 s).
                Model heart = RunningGame.Instance.Game.Content.Load<Model>("tokens/heart/heart");
                var lost = new AnimatedProp(heart, null, "lose", AnimationStyle.Once);
                var token = new TokenProp(heart, null);
                int completed = 0, looped = 0;
                lost.AnimationCompleted += (sender, e) => completed++;
                // Both props feed the same counter, so an expected total of one also shows that
                // the looping token raises AnimationLooped, not AnimationCompleted.
                token.AnimationCompleted += (sender, e) => completed++;
                token.AnimationLooped += (sender, e) => looped++;

                for (int i = 0; i < 5; i++)
                {
                    lost.Update(Frame(0.6));
                    token.Update(Frame(0.6));
                    // World transforms are fetched after every update, so the test also covers
                    // reading a player whose clip has ended or wrapped.
                    lost.AnimationPlayer.GetWorldTransforms();
                    token.AnimationPlayer.GetWorldTransforms();
                }

                Assert.Equal(1, completed);
                // A finished once-played clip is held one tick short of its Duration, keeping its
                // time inside the clip rather than at its end.
                Assert.Equal(lost.AnimationPlayer.CurrentClip.Duration - TimeSpan.FromTicks(1), lost.AnimationPlayer.CurrentTime);
                Assert.Equal(1, looped);
                Assert.Equal(TimeSpan.FromSeconds(1), token.AnimationPlayer.CurrentTime);
            });
        }

        [Fact]
        public void TemporaryBuildingTileOnScreenLandsWithoutAParticleEngine()
        {
            RunningGame.AtMainMenu().Do(() =>
            {
                // As the map shows the tile being placed: MapRenderer makes its prop with no particle engine.
                TileData hospital = RunningGame.Instance.Game.Content.Load<TileSet>("data/z1_tiles").Tiles["hospital"];
                MapTileProp prop = XnaGame.MapRenderer.CreateTileProp(new MapTile(hospital), false, null);
                try
                {
                    // Marking the prop as on screen and then forcing the landing timer to expire
                    // runs the landing step with no particle engine at hand; the test passes if
                    // that raises no exception and the timer reports HasExpired.
                    prop.IsOnScreen = true;
                    // The timer is private, so it is read by reflection; renaming
                    // buildingLandEffectTimer breaks this test.
                    var landing = (Timer)typeof(MapTileProp).GetField("buildingLandEffectTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(prop);
                    landing.Expire();
                    Assert.True(landing.HasExpired);
                }
                finally
                {
                    // Disposed in finally so the prop is released even when an assertion fails.
                    prop.Dispose();
                }
            });
        }

        [Fact]
        public void SurvivorPlaysAClipThenIdlesAgainAndFindsItsHeadBone()
        {
            RunningGame.AtMainMenu().Do(() =>
            {
                // As the menu's scout and the cutscenes get it, from the built tokens/player/character and pedestal.
                HumanProp survivor = XnaGame.MapRenderer.CreateHumanProp((Texture2D)null);
                // A new survivor starts out idling.
                Assert.True(survivor.IsIdling);

                // IdleDelegate is handed over as what runs when the clip ends, which the test
                // expects to bring the survivor back to idle.
                survivor.SetAnimation(HumanProp.Animation.Reload, AnimationStyle.Normal, survivor.IdleDelegate);   // 1 s
                Assert.False(survivor.IsIdling);    // CombatView waits for the survivor to idle before the next blow
                // 0.6 s into the 1 s clip Reload is still current; another 0.6 s, 1.2 s in all,
                // passes its end and the survivor idles again.
                survivor.Update(Frame(0.6));
                Assert.Equal(HumanProp.Animation.Reload, survivor.CurrentAnimation);
                survivor.Update(Frame(0.6));
                Assert.True(survivor.IsIdling);

                // With the prop at (10, 0, -5), the test expects the head bone 3.5 units above it,
                // with x and z unchanged.
                survivor.Position = new Vector3(10, 0, -5);
                Assert.Equal(new Vector3(10, 3.5f, -5), survivor.GetBoneWorldPosition("head"));
            });
        }
    }
}
