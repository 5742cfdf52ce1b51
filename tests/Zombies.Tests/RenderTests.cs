using System;
using Belvefen.Zombies;
using Belvefen.Zombies.Framework.Particles;
using Belvefen.Zombies.Game;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Zombies.Tests
{
    // Render: the view stack of the game screen, and the particle engine's emitter lifetime.
    [Collection("Game")]
    public class RenderTests
    {
        class TestView : View
        {
            public int EndedCount;
            public int ResumedCount;

            public TestView()
            {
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

            screen.AddView(below);
            screen.AddView(top);
            Assert.True(top.IsActive);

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

        static GraphicsDevice CreateDevice()
        {
            return RunningGame.Instance.Do(() => RunningGame.Instance.Game.GraphicsDevice);
        }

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

            var frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 30.0));
            engine.Update(frame);
            engine.Update(frame);
            Assert.Contains(burst, engine.Emitters);

            for (int i = 0; i < 15; i++)
            {
                engine.Update(frame);
            }

            Assert.False(burst.IsActive);
            Assert.DoesNotContain(burst, engine.Emitters);
            Assert.True(smoke.IsActive);
            Assert.Contains(smoke, engine.Emitters);
        }
    }
}
