using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace Fractalus.Tests
{
    public class GameTests
    {
        [Fact]
        public void StartShowsTheFractalWithTheIntroText()
        {
            Harness.Play(StartScript);
        }

        IEnumerable<object> StartScript(Harness h)
        {
            yield return 5;
            Color[] Frame = h.Frame();
            Assert.Equal(800 * 480, Frame.Length);
            Assert.True(Frame.Distinct().Count() > 20, "the fractal shows shades, not one flat colour");
            Assert.Equal(int.MaxValue, h.Get<int>("IntroTextDisplayTime"));
            Assert.True(Frame.Count(C => C == Color.White) > 1000, "the intro text is drawn in white");
        }
    }
}
