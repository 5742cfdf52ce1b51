using System;
using Belvefen.Zombies.Framework;
using Xunit;

namespace Zombies.Tests
{
    // The framework's timer, which every timed step of the game runs on.
    public class FrameworkTests
    {
        [Fact]
        public void RepeatingTimerFiresAgainAfterAFrameOfSeveralDurations()
        {
            int fired = 0;
            var timer = new Timer(TimeSpan.FromMilliseconds(100)) { Repeats = true, Callback = () => fired++ };

            // Two and a half durations in one frame fire the callback once, not twice. Only 250
            // mod 100 = 50 ms carries over to the next update.
            timer.Update(TimeSpan.FromMilliseconds(250));
            Assert.Equal(1, fired);
            timer.Update(TimeSpan.FromMilliseconds(50));        // the 50 ms carried over and these: the next 100
            Assert.Equal(2, fired);
        }
    }
}
