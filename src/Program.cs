/*
 * Starts the game and disposes it when Run returns. It also adds a SpriteFont extension that turns
 * a gamepad button into a single character from that font, so the button can be drawn as text.
 */
#region Using Statements
using System;
#endregion

namespace Fractalus
{
    /// <summary>
    /// The main class.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // The using block disposes the game after Run returns, whether the loop ends normally
            // or by an exception.
            using (FractalusGame game = new FractalusGame())
            {
                game.Run();
            }
        }

        /// <summary>
        /// Each button maps to a fixed position counted back from the end of the font's character
        /// list, so the font must end with these glyphs in this order. Back is 14th from last and
        /// Start is last. For example, in a font of 100 characters, A reads index 87.
        /// </summary>
        public static string GetButtonString(this Microsoft.Xna.Framework.Graphics.SpriteFont SpriteFont, Microsoft.Xna.Framework.Input.Buttons Button)
        {
            switch (Button)
            {
                case Microsoft.Xna.Framework.Input.Buttons.Start:
                    return SpriteFont.Characters[SpriteFont.Characters.Count - 1].ToString();
                case Microsoft.Xna.Framework.Input.Buttons.RightTrigger:
                    return SpriteFont.Characters[SpriteFont.Characters.Count - 2].ToString();
                case Microsoft.Xna.Framework.Input.Buttons.RightStick:
                // Every right-stick direction and the stick press share one glyph, and so do the
                // left-stick cases and the four D-pad directions below.
                case Microsoft.Xna.Framework.Input.Buttons.RightThumbstickUp:
                case Microsoft.Xna.Framework.Input.Buttons.RightThumbstickDown:
                case Microsoft.Xna.Framework.Input.Buttons.RightThumbstickRight:
                case Microsoft.Xna.Framework.Input.Buttons.RightThumbstickLeft:
                    return SpriteFont.Characters[SpriteFont.Characters.Count - 3].ToString();
                case Microsoft.Xna.Framework.Input.Buttons.RightShoulder:
                    return SpriteFont.Characters[SpriteFont.Characters.Count - 4].ToString();
                case Microsoft.Xna.Framework.Input.Buttons.LeftTrigger:
                    return SpriteFont.Characters[SpriteFont.Characters.Count - 5].ToString();
                case Microsoft.Xna.Framework.Input.Buttons.LeftStick:
                case Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickLeft:
                case Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickUp:
                case Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickDown:
                case Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickRight:
                    return SpriteFont.Characters[SpriteFont.Characters.Count - 6].ToString();
                case Microsoft.Xna.Framework.Input.Buttons.LeftShoulder:
                    return SpriteFont.Characters[SpriteFont.Characters.Count - 7].ToString();
                case Microsoft.Xna.Framework.Input.Buttons.DPadUp:
                case Microsoft.Xna.Framework.Input.Buttons.DPadDown:
                case Microsoft.Xna.Framework.Input.Buttons.DPadLeft:
                case Microsoft.Xna.Framework.Input.Buttons.DPadRight:
                    return SpriteFont.Characters[SpriteFont.Characters.Count - 8].ToString();
                case Microsoft.Xna.Framework.Input.Buttons.Y:
                    return SpriteFont.Characters[SpriteFont.Characters.Count - 9].ToString();
                case Microsoft.Xna.Framework.Input.Buttons.X:
                    return SpriteFont.Characters[SpriteFont.Characters.Count - 10].ToString();
                case Microsoft.Xna.Framework.Input.Buttons.BigButton:
                    return SpriteFont.Characters[SpriteFont.Characters.Count - 11].ToString();
                case Microsoft.Xna.Framework.Input.Buttons.B:
                    return SpriteFont.Characters[SpriteFont.Characters.Count - 12].ToString();
                case Microsoft.Xna.Framework.Input.Buttons.A:
                    return SpriteFont.Characters[SpriteFont.Characters.Count - 13].ToString();
                case Microsoft.Xna.Framework.Input.Buttons.Back:
                    return SpriteFont.Characters[SpriteFont.Characters.Count - 14].ToString();
                default:
                    // Any button not listed above throws InvalidOperationException with an empty
                    // message, so callers must pass only mapped buttons.
                    throw new InvalidOperationException(string.Empty);
            }
        }
    }
}
