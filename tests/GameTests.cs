/*
 * Checks the start-up screen, the controls overlay and the trial gate through Harness scripts that
 * read the game's private fields by name. Guide.IsTrialMode is a static property shared by every
 * game in the process, so the trial script puts it back to true.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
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
            // After five frames the back buffer must be 800 by 480 and show shades, while the
            // intro stays pinned at int.MaxValue with over a thousand white pixels.
            yield return 5;
            Color[] Frame = h.Frame();
            Assert.Equal(800 * 480, Frame.Length);
            Assert.True(Frame.Distinct().Count() > 20, "the fractal shows shades, not one flat colour");
            Assert.Equal(int.MaxValue, h.Get<int>("IntroTextDisplayTime"));
            Assert.True(Frame.Count(C => C == Color.White) > 1000, "the intro text is drawn in white");
        }

        [Fact]
        public void EnterShowsTheControlsUntilReleasedAndTheGamepadPinsAndDismissesThem()
        {
            Harness.Play(ControlsScript);
        }

        IEnumerable<object> ControlsScript(Harness h)
        {
            // A on the pinned intro starts its fade.
            yield return h.Press(Buttons.A);
            yield return h.Until(() => h.Get<int>("IntroTextDisplayTime") <= 0);

            h.Key(Keys.Enter, true);
            // Waits until the game's keyboard state has Enter down, then three frames, while the
            // timer holds at 200.
            yield return h.Until(() => Keyboard.GetState().IsKeyDown(Keys.Enter));
            yield return 3;
            Assert.Equal(200, h.Get<int>("ControlsDisplayTime"));
            h.Key(Keys.Enter, false);
            // After Enter is released, the timer must count down to zero.
            yield return h.Until(() => h.Get<int>("ControlsDisplayTime") <= 0);

            // Start pins the controls until A, B or LeftShoulder starts their fade.
            foreach (Buttons Dismiss in new[] { Buttons.A, Buttons.B, Buttons.LeftShoulder })
            {
                yield return h.Press(Buttons.Start);
                yield return 10;
                // Ten frames after Start the timer must still be pinned at int.MaxValue.
                Assert.Equal(int.MaxValue, h.Get<int>("ControlsDisplayTime"));
                yield return h.Press(Dismiss);
                yield return h.Until(() => h.Get<int>("ControlsDisplayTime") <= 0);
            }
        }

        [Fact]
        public void TheTrialGateKeepsBackFromSwitchingFractalsUntilTheGameIsBought()
        {
            Harness.Play(TrialScript);
        }

        IEnumerable<object> TrialScript(Harness h)
        {
            Assert.True(Guide.IsTrialMode);
            // In trial mode, Back must leave the Mandelbrot set showing.
            yield return h.Press(Buttons.Back);
            Assert.True(h.Get<bool>("MandelBrot"));
            Guide.IsTrialMode = false;
            // The finally restores trial mode even when the assertion fails, so later tests start
            // from the first assertion's state.
            try
            {
                yield return h.Press(Buttons.Back);
                Assert.False(h.Get<bool>("MandelBrot"));
            }
            finally
            {
                Guide.IsTrialMode = true;
            }
        }
    }
}
