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

        [Fact]
        public void TheColourScaleKeysAndButtonsTakeEachChannelOutOfThePictureAndBack()
        {
            Harness.Play(ColourScaleScript);
        }

        IEnumerable<object> ColourScaleScript(Harness h)
        {
            // The intro's white text fades first, so that only the fractal shows.
            yield return h.Press(Pad.A);
            yield return h.Until(() => h.Get<int>("IntroTextDisplayTime") <= 0);
            string[] Lower = { "Delete", "End", "Next" }, Raise = { "Insert", "Home", "Prior" };
            Pad[] Buttons = { Pad.B, Pad.A, Pad.X };
            for (int i = 0; i < 3; i++)
            {
                int Channel = i;
                Func<float> Scale = () => { Vector3 S = h.Get<Vector3>("FractalColourScale"); return new[] { S.X, S.Y, S.Z }[Channel]; };
                Func<Color, byte> Value = C => new[] { C.R, C.G, C.B }[Channel];

                h.Key(Lower[i], true);
                yield return h.Until(() => Scale() == 0);
                h.Key(Lower[i], false);
                Assert.DoesNotContain(h.Frame(), C => Value(C) > 0);
                h.Key(Raise[i], true);
                yield return h.Until(() => Scale() >= 1);
                h.Key(Raise[i], false);
                Assert.Contains(h.Frame(), C => Value(C) > 0);

                // The left stick down lowers the button's channel, up raises it.
                h.Button(Buttons[i], true);
                h.Move(Axis.LeftY, 1);
                yield return h.Until(() => Scale() == 0);
                Assert.DoesNotContain(h.Frame(), C => Value(C) > 0);
                h.Move(Axis.LeftY, -1);
                yield return h.Until(() => Scale() >= 1);
                h.Move(Axis.LeftY, 0);
                h.Button(Buttons[i], false);
            }
        }

        class OneEffect : ContentManager
        {
            readonly Effect _Effect;

            public OneEffect(IServiceProvider services, Effect effect) : base(services)
            {
                _Effect = effect;
            }

            public override T Load<T>(string assetName)
            {
                return (T)(object)_Effect;
            }
        }

        [Fact]
        public void GetParameterRefusesUnknownNamesTexturesAndTheMatrixTransform()
        {
            Harness.Play(ParameterScript);
        }

        IEnumerable<object> ParameterScript(Harness h)
        {
            Assert.Throws<InvalidOperationException>(() => h.Get<EffectRenderer>("fractalMandelBrotRenderer").GetParameter("Nope"));

            // MonoGame's sprite effect has MatrixTransform and a texture, here typed as XNA types a
            // `texture` declaration.
            var Sprite = new SpriteEffect(h.GraphicsDevice);
            typeof(EffectParameter).GetProperty("ParameterType").SetValue(Sprite.Parameters["Texture"], EffectParameterType.Texture);
            var Renderer = new EffectRenderer(h.Fractalus, "Sprite", new SpriteBatch(h.GraphicsDevice), BlendState.Opaque, SamplerState.PointClamp, null);
            Renderer.LoadContent(new OneEffect(h.Fractalus.Services, Sprite));
            Assert.Throws<InvalidOperationException>(() => Renderer.GetParameter("Texture"));
            Assert.Throws<InvalidOperationException>(() => Renderer.GetParameter("MatrixTransform"));
            yield break;
        }
    }
}
