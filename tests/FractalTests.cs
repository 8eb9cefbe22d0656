using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Fractalus.Tests
{
    public class FractalTests
    {
        static void AssertChanged(Color[] Before, Harness h)
        {
            Assert.False(Before.SequenceEqual(h.Frame()), "the picture changed");
        }

        [Fact]
        public void ArrowsAndTheDPadPanTheWayTheyPoint()
        {
            Harness.Play(PanScript);
        }

        IEnumerable<object> PanScript(Harness h)
        {
            yield return 3;
            Color[] Before = h.Frame();
            Vector2 Pan = h.Get<Vector2>("pan");
            yield return h.Press("Left", 5);
            Assert.True(h.Get<Vector2>("pan").X > Pan.X);
            AssertChanged(Before, h);

            Before = h.Frame();
            Pan = h.Get<Vector2>("pan");
            yield return h.Press(Pad.DPadDown, 5);
            Assert.True(h.Get<Vector2>("pan").Y < Pan.Y);
            AssertChanged(Before, h);
        }

        [Fact]
        public void WAndSAndTheTriggersZoom()
        {
            Harness.Play(ZoomScript);
        }

        IEnumerable<object> ZoomScript(Harness h)
        {
            yield return 3;
            foreach (var (Zoom, In) in new (Func<IEnumerable<object>>, bool)[] {
                (() => h.Press("w", 5), true), (() => h.Press("s", 5), false),
                (() => Trigger(h, Axis.RightTrigger), true), (() => Trigger(h, Axis.LeftTrigger), false) })
            {
                Color[] Before = h.Frame();
                float Was = h.Get<float>("zoom");
                yield return Zoom();
                Assert.Equal(In, h.Get<float>("zoom") < Was);
                AssertChanged(Before, h);
            }
        }

        static IEnumerable<object> Trigger(Harness h, Axis trigger)
        {
            h.Move(trigger, 1);
            yield return 5;
            h.Move(trigger, 0);
            yield return 3;
        }

        [Fact]
        public void FSwitchesToTheJuliaSetAndBack()
        {
            Harness.Play(SwitchScript);
        }

        IEnumerable<object> SwitchScript(Harness h)
        {
            yield return 3;
            Color[] Mandelbrot = h.Frame();
            yield return h.Press("f");
            Assert.False(h.Get<bool>("MandelBrot"));
            AssertChanged(Mandelbrot, h);
            yield return h.Press("f");
            Assert.Equal(Mandelbrot, h.Frame());
        }

        [Fact]
        public void TheJuliaConstantChangesWithJAndLAndWithYAndTheStickOnlyInJuliaMode()
        {
            Harness.Play(JuliaScript);
        }

        IEnumerable<object> JuliaScript(Harness h)
        {
            yield return 3;
            // Y with the stick is ignored while the Mandelbrot set shows.
            h.Button(Pad.Y, true);
            h.Move(Axis.LeftX, 1);
            yield return 5;
            Assert.Equal(new Vector2(-0.8f, 0.156f), h.Get<Vector2>("CCoord"));
            h.Move(Axis.LeftX, 0);
            h.Button(Pad.Y, false);

            yield return h.Press("f");
            foreach (string Key in new[] { "j", "l" })
            {
                Color[] Before = h.Frame();
                yield return h.Press(Key, 5);
                AssertChanged(Before, h);
            }
            Vector2 CCoord = h.Get<Vector2>("CCoord");
            h.Button(Pad.Y, true);
            h.Move(Axis.LeftX, 1);
            yield return h.Until(() => h.Get<Vector2>("CCoord").X > CCoord.X);
            h.Move(Axis.LeftX, 0);
            h.Button(Pad.Y, false);
        }

        [Fact]
        public void CWithTheArrowsAndTheRightStickPickTheBaseColourFromTheWheel()
        {
            Harness.Play(BaseColourScript);
        }

        IEnumerable<object> BaseColourScript(Harness h)
        {
            yield return h.Press(Pad.A);
            h.Key("c", true);
            yield return h.Press("Right", 20);
            Assert.True(h.Get<int>("ColourSwatchDisplayTime") > 0);
            Assert.Contains(h.Frame(), C => C.G > C.R + 50); // the wheel's greens and blues
            h.Key("c", false);
            yield return h.Until(() => h.Get<int>("ColourSwatchDisplayTime") <= 0);
            Vector3 Reddish = h.Get<Vector3>("FractalColour");
            Assert.True(Reddish.X == 1 && Reddish.Y < 1 && Reddish.Z < 1);
            Color[] Frame = h.Frame();
            Assert.DoesNotContain(Frame, C => C.G > C.R);
            Assert.Contains(Frame, C => C.R > C.G);

            // The stick up-left samples the wheel's rim in the blues.
            h.Move(Axis.RightX, -0.7f);
            h.Move(Axis.RightY, -0.7f);
            yield return 5;
            h.Move(Axis.RightX, 0);
            h.Move(Axis.RightY, 0);
            Vector3 Bluish = h.Get<Vector3>("FractalColour");
            Assert.True(Bluish.Z == 1 && Bluish.X < 0.5f);
        }
    }
}
