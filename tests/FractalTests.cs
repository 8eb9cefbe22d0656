/*
 * Drives the running game with Harness scripts: each Fact hands a script to Harness.Play, which
 * steps it once per drawn frame. A script holds keys, pad buttons and axes, waits with Until or a
 * frame count, then reads the game's private fields by name through Get and compares back-buffer
 * pixels from Frame. The field names (pan, zoom, MandelBrot, CCoord, FractalColour,
 * FractalColourScale and the display timers) must match FractalusGame's instance fields, since Get
 * finds them by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Fractalus.Tests
{
    public class FractalTests
    {
        /// <summary>
        /// Fails only when every pixel of the snapshot equals the current back buffer, so any
        /// visible change passes.
        /// </summary>
        static void AssertChanged(Color[] Before, Harness h)
        {
            Assert.False(Before.SequenceEqual(h.Frame()), "the picture changed");
        }

        [Fact]
        public void ArrowsAndTheDPadPanTheWayTheyPoint()
        {
            Harness.Play(PanScript);
        }

        /// <summary>
        /// Each pair is how to hold one input and what that input must do to pan: Left must raise
        /// pan.X and DPadDown must lower pan.Y.
        /// </summary>
        IEnumerable<object> PanScript(Harness h)
        {
            foreach (var (Hold, Moved) in new (Action<bool>, Func<Vector2, Vector2, bool>)[] {
                (Down => h.Key(Keys.Left, Down), (Was, Pan) => Pan.X > Was.X),
                (Down => h.Button(Buttons.DPadDown, Down), (Was, Pan) => Pan.Y < Was.Y) })
            {
                Color[] Before = h.Frame();
                Vector2 Was = h.Get<Vector2>("pan");
                Hold(true);
                // Until gives up after 600 frames with a TimeoutException that names the line of
                // this call.
                yield return h.Until(() => Moved(Was, h.Get<Vector2>("pan")));
                Hold(false);
                AssertChanged(Before, h);
            }
        }

        [Fact]
        public void WAndSAndTheTriggersZoom()
        {
            Harness.Play(ZoomScript);
        }

        /// <summary>
        /// In marks the inputs that must shrink zoom (W, the right trigger); the others (S, the
        /// left trigger) must grow it.
        /// </summary>
        IEnumerable<object> ZoomScript(Harness h)
        {
            foreach (var (Hold, In) in new (Action<bool>, bool)[] {
                (Down => h.Key(Keys.W, Down), true), (Down => h.Key(Keys.S, Down), false),
                (Down => h.Move(Axis.RightTrigger, Down ? 1 : 0), true), (Down => h.Move(Axis.LeftTrigger, Down ? 1 : 0), false) })
            {
                Color[] Before = h.Frame();
                float Was = h.Get<float>("zoom");
                Hold(true);
                yield return h.Until(() => In ? h.Get<float>("zoom") < Was : h.Get<float>("zoom") > Was);
                Hold(false);
                AssertChanged(Before, h);
            }
        }

        [Fact]
        public void FSwitchesToTheJuliaSetAndBack()
        {
            Harness.Play(SwitchScript);
        }

        IEnumerable<object> SwitchScript(Harness h)
        {
            // Lets the first frames draw before the Mandelbrot picture is kept as the reference.
            yield return 3;
            Color[] Mandelbrot = h.Frame();
            yield return h.Press(Keys.F);
            Assert.False(h.Get<bool>("MandelBrot"));
            AssertChanged(Mandelbrot, h);
            yield return h.Press(Keys.F);
            // The second F must bring back the Mandelbrot picture pixel for pixel.
            Assert.Equal(Mandelbrot, h.Frame());
        }

        [Fact]
        public void TheJuliaConstantChangesWithJAndLAndWithYAndTheStickOnlyInJuliaMode()
        {
            Harness.Play(JuliaScript);
        }

        IEnumerable<object> JuliaScript(Harness h)
        {
            // Y with the stick is ignored while the Mandelbrot set shows.
            h.Button(Buttons.Y, true);
            h.Move(Axis.LeftX, 1);
            // Waits until the game's own pad state reports both Y and the stick, so the three
            // frames that follow really see the input before CCoord is checked against its
            // starting value.
            yield return h.Until(() => GamePad.GetState(PlayerIndex.One).IsButtonDown(Buttons.Y) && GamePad.GetState(PlayerIndex.One).ThumbSticks.Left.X > 0.5f);
            yield return 3;
            Assert.Equal(new Vector2(-0.8f, 0.156f), h.Get<Vector2>("CCoord"));
            h.Move(Axis.LeftX, 0);
            h.Button(Buttons.Y, false);

            yield return h.Press(Keys.F);
            foreach (Keys Key in new[] { Keys.J, Keys.L })
            {
                Color[] Before = h.Frame();
                // Each key is held for five frames after the game first sees it down.
                yield return h.Press(Key, 5);
                AssertChanged(Before, h);
            }
            Vector2 CCoord = h.Get<Vector2>("CCoord");
            h.Button(Buttons.Y, true);
            h.Move(Axis.LeftX, 1);
            // In Julia mode, Y with the stick pushed right must raise CCoord.X.
            yield return h.Until(() => h.Get<Vector2>("CCoord").X > CCoord.X);
            h.Move(Axis.LeftX, 0);
            h.Button(Buttons.Y, false);
        }

        [Fact]
        public void CWithTheArrowsAndTheRightStickPickTheBaseColourFromTheWheel()
        {
            Harness.Play(BaseColourScript);
        }

        IEnumerable<object> BaseColourScript(Harness h)
        {
            // A first, which, as in the controls test, starts the intro text fading.
            yield return h.Press(Buttons.A);
            h.Key(Keys.C, true);
            // C is held down while Right is pressed for 20 frames; meanwhile the swatch timer must
            // run and the wheel's green pixels show.
            yield return h.Press(Keys.Right, 20);
            Assert.True(h.Get<int>("ColourSwatchDisplayTime") > 0);
            Assert.Contains(h.Frame(), C => C.G > C.R + 50); // the wheel's greens and blues
            h.Key(Keys.C, false);
            // Once C is up the swatch fades, and the picked colour must be full red with weaker
            // green and blue, with no pixel greener than red.
            yield return h.Until(() => h.Get<int>("ColourSwatchDisplayTime") <= 0);
            Vector3 Reddish = h.Get<Vector3>("FractalColour");
            Assert.True(Reddish.X == 1 && Reddish.Y < 1 && Reddish.Z < 1);
            Color[] Frame = h.Frame();
            Assert.DoesNotContain(Frame, C => C.G > C.R);
            Assert.Contains(Frame, C => C.R > C.G);

            // The stick up-left samples the wheel's rim in the blues.
            h.Move(Axis.RightX, -0.7f);
            h.Move(Axis.RightY, -0.7f);
            yield return h.Until(() => h.Get<Vector3>("FractalColour").Z == 1 && h.Get<Vector3>("FractalColour").X < 0.5f);
            h.Move(Axis.RightX, 0);
            h.Move(Axis.RightY, 0);
        }

        [Fact]
        public void TheColourScaleKeysAndButtonsTakeEachChannelOutOfThePictureAndBack()
        {
            Harness.Play(ColourScaleScript);
        }

        IEnumerable<object> ColourScaleScript(Harness h)
        {
            // The intro's white text fades first, so that only the fractal shows.
            yield return h.Press(Buttons.A);
            yield return h.Until(() => h.Get<int>("IntroTextDisplayTime") <= 0);
            // Index i pairs one lowering key, one raising key and one pad button with channel i: 0
            // red, 1 green, 2 blue.
            Keys[] Lower = { Keys.Delete, Keys.End, Keys.PageDown }, Raise = { Keys.Insert, Keys.Home, Keys.PageUp };
            Buttons[] Pads = { Buttons.B, Buttons.A, Buttons.X };
            for (int i = 0; i < 3; i++)
            {
                // The for variable i is a single variable for the whole loop, so the lambdas below
                // capture this per-iteration copy instead.
                int Channel = i;
                Func<float> Scale = () => { Vector3 S = h.Get<Vector3>("FractalColourScale"); return new[] { S.X, S.Y, S.Z }[Channel]; };
                Func<Color, byte> Value = C => new[] { C.R, C.G, C.B }[Channel];

                h.Key(Lower[i], true);
                // A scale of exactly 0 must leave that channel at 0 in every pixel.
                yield return h.Until(() => Scale() == 0);
                h.Key(Lower[i], false);
                Assert.DoesNotContain(h.Frame(), C => Value(C) > 0);
                h.Key(Raise[i], true);
                yield return h.Until(() => Scale() >= 1);
                h.Key(Raise[i], false);
                Assert.Contains(h.Frame(), C => Value(C) > 0);

                // The left stick down lowers the button's channel, up raises it.
                h.Button(Pads[i], true);
                h.Move(Axis.LeftY, 1);
                yield return h.Until(() => Scale() == 0);
                Assert.DoesNotContain(h.Frame(), C => Value(C) > 0);
                h.Move(Axis.LeftY, -1);
                yield return h.Until(() => Scale() >= 1);
                h.Move(Axis.LeftY, 0);
                h.Button(Pads[i], false);
            }
        }

        /// <summary>
        /// Hands back the one given effect for any asset name and type, so a renderer's LoadContent
        /// gets the sprite effect without reading a file.
        /// </summary>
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
        public void TheRendererRefusesUnknownTextureAndMatrixParametersAndDrawsANullTargetToTheBackBuffer()
        {
            Harness.Play(ParameterScript);
        }

        IEnumerable<object> ParameterScript(Harness h)
        {
            // A parameter name the effect lacks must throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => h.Get<EffectRenderer>("fractalMandelBrotRenderer").GetParameter("Nope"));

            // MonoGame's sprite effect has MatrixTransform and a texture, here typed as XNA types a
            // `texture` declaration.
            var Sprite = new SpriteEffect(h.GraphicsDevice);
            typeof(EffectParameter).GetProperty("ParameterType").SetValue(Sprite.Parameters["Texture"], EffectParameterType.Texture);
            var Renderer = new EffectRenderer(h.Fractalus, "Sprite", new SpriteBatch(h.GraphicsDevice), BlendState.Opaque, SamplerState.PointClamp, null);
            Renderer.LoadContent(new OneEffect(h.Fractalus.Services, Sprite));
            Assert.Throws<InvalidOperationException>(() => Renderer.GetParameter("Texture"));
            Assert.Throws<InvalidOperationException>(() => Renderer.GetParameter("MatrixTransform"));

            // With a null target the draw goes to the back buffer; the test passes as long as Draw
            // does not throw.
            Renderer.DefineOutputs((RenderTarget2D)null);
            Renderer.SetSourceTexture(new Texture2D(h.GraphicsDevice, 1, 1));
            Renderer.Draw(true);
            // Ends the script without waiting; once no script is left, Harness exits the game.
            yield break;
        }
    }
}
