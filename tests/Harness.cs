using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Fractalus;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fractalus.Tests
{
    /// <summary>The axes of SDL's virtual game controller, in the order of its mapping.</summary>
    public enum Axis { LeftX, LeftY, RightX, RightY, LeftTrigger, RightTrigger }

    /// <summary>
    /// Runs the real FractalusGame (under the display that ./run.sh gives) and a script beside it.
    /// The script runs after each drawn frame, once the game has drawn to the back buffer: it
    /// yields a number of frames to wait, or another script to run first. Keys go to the window
    /// through xdotool; the gamepad is SDL's virtual game controller.
    /// </summary>
    public class Harness : DrawableGameComponent
    {
        const string Sdl = "libSDL2-2.0.so.0";
        /// <summary>The buttons of SDL's virtual game controller, in the order of its mapping.</summary>
        static readonly Buttons[] PadButtons = { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Back, Buttons.BigButton, Buttons.Start, Buttons.LeftStick, Buttons.RightStick, Buttons.LeftShoulder, Buttons.RightShoulder, Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight };
        [DllImport(Sdl)] static extern bool SDL_SetHint(string name, string value);
        [DllImport(Sdl)] static extern int SDL_JoystickAttachVirtual(int type, int axes, int buttons, int hats);
        [DllImport(Sdl)] static extern int SDL_JoystickDetachVirtual(int index);
        [DllImport(Sdl)] static extern void SDL_JoystickClose(IntPtr joystick);
        [DllImport(Sdl)] static extern Guid SDL_JoystickGetDeviceGUID(int index);
        [DllImport(Sdl)] static extern void SDL_JoystickGetGUIDString(Guid guid, byte[] text, int length);
        [DllImport(Sdl)] static extern int SDL_GameControllerAddMapping(string mapping);
        [DllImport(Sdl)] static extern IntPtr SDL_JoystickOpen(int index);
        [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
        [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);

        public readonly FractalusGame Fractalus;
        readonly Stack<IEnumerator<object>> _Scripts = new Stack<IEnumerator<object>>();
        readonly IntPtr _Joystick;
        readonly int _JoystickIndex;
        int _Wait, _Frames;
        string _Window;

        Harness(FractalusGame game) : base(game)
        {
            Fractalus = game;
            // SDL drops pad presses while the window lacks keyboard focus, as it may at the start
            // under a display without a window manager.
            SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
            int Index = _JoystickIndex = SDL_JoystickAttachVirtual(2, 6, 15, 0);
            byte[] Guid = new byte[33];
            SDL_JoystickGetGUIDString(SDL_JoystickGetDeviceGUID(Index), Guid, Guid.Length);
            SDL_GameControllerAddMapping(System.Text.Encoding.ASCII.GetString(Guid, 0, 32) + ",Virtual Pad,a:b0,b:b1,x:b2,y:b3,back:b4,guide:b5,start:b6,leftstick:b7,rightstick:b8,leftshoulder:b9,rightshoulder:b10,dpup:b11,dpdown:b12,dpleft:b13,dpright:b14,leftx:a0,lefty:a1,rightx:a2,righty:a3,lefttrigger:a4,righttrigger:a5,");
            _Joystick = SDL_JoystickOpen(Index);
        }

        class PadNotSeenException : Exception { }

        /// <summary>Runs a game until the script ends; the script's failures fail the test.</summary>
        public static void Play(Func<Harness, IEnumerable<object>> script)
        {
            // Now and then the game opens a pad that is not the virtual one; a new game is tried.
            for (int Try = 1; ; Try++)
            {
                try
                {
                    PlayOnce(script);
                    return;
                }
                catch (PadNotSeenException) when (Try < 3)
                {
                }
            }
        }

        static void PlayOnce(Func<Harness, IEnumerable<object>> script)
        {
            using (var Game = new FractalusGame())
            {
                // One Update a frame, so that a key held for a frame acts once.
                Game.IsFixedTimeStep = false;
                var Harness = new Harness(Game);
                Harness._Scripts.Push(script(Harness).GetEnumerator());
                Harness._Scripts.Push(Harness.PadCheck().GetEnumerator());
                Game.Components.Add(Harness);
                try
                {
                    Game.Run();
                }
                finally
                {
                    // SDL keeps a virtual pad from one game to the next, with its last state.
                    SDL_JoystickClose(Harness._Joystick);
                    SDL_JoystickDetachVirtual(Harness._JoystickIndex);
                    // MonoGame deletes a disposed device's GL context in the next game's loop,
                    // after SDL has been restarted, which breaks later games: it is deleted here,
                    // while this game's window is still up. Its list of gamepads outlives the game
                    // too, and would hand this game's closed pad to the next as PlayerIndex.One.
                    ((IDisposable)Game.Services.GetService(typeof(IGraphicsDeviceManager))).Dispose();
                    typeof(Microsoft.Xna.Framework.Graphics.GraphicsDevice).GetMethod("DisposeContexts", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                    foreach (string Field in new[] { "Gamepads", "_translationTable" })
                        ((System.Collections.IDictionary)typeof(GamePad).GetField(Field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
                }
            }
        }

        public override void Draw(GameTime gameTime)
        {
            if (++_Frames > 3000)
                throw new TimeoutException("The script ran for 3000 frames.");
            for (; _Wait <= 0 && _Scripts.Count > 0;)
            {
                if (!_Scripts.Peek().MoveNext())
                    _Scripts.Pop();
                else if (_Scripts.Peek().Current is int Frames)
                    _Wait = Frames;
                else
                    _Scripts.Push(((IEnumerable<object>)_Scripts.Peek().Current).GetEnumerator());
            }
            if (_Scripts.Count == 0)
                Game.Exit();
            _Wait--;
        }

        public T Get<T>(string field)
        {
            return (T)typeof(FractalusGame).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Fractalus);
        }

        /// <summary>The back buffer as the game has drawn it this frame.</summary>
        public Color[] Frame()
        {
            var Pixels = new Color[GraphicsDevice.PresentationParameters.BackBufferWidth * GraphicsDevice.PresentationParameters.BackBufferHeight];
            GraphicsDevice.GetBackBufferData(Pixels);
            return Pixels;
        }

        /// <summary>A key goes down or up in the game's window.</summary>
        public void Key(Keys key, bool down)
        {
            if (_Window == null)
                _Window = Xdotool("search --pid " + Environment.ProcessId).Split('\n', StringSplitOptions.RemoveEmptyEntries).Last();
            string Name = key switch
            {
                Keys.Enter => "Return",
                Keys.LeftControl => "Control_L",
                Keys.PageUp => "Prior",
                Keys.PageDown => "Next",
                >= Keys.A and <= Keys.Z => key.ToString().ToLower(),
                _ => key.ToString()
            };
            Xdotool((down ? "keydown" : "keyup") + " --window " + _Window + " " + Name);
        }

        public void Button(Buttons button, bool down)
        {
            SDL_JoystickSetVirtualButton(_Joystick, Array.IndexOf(PadButtons, button), (byte)(down ? 1 : 0));
        }

        /// <summary>Sets an axis from -1 to 1 (a trigger from 0 to 1); on a stick, -1 is left or up.</summary>
        public void Move(Axis axis, float value)
        {
            SDL_JoystickSetVirtualAxis(_Joystick, (int)axis, (short)((axis >= Axis.LeftTrigger ? value * 2 - 1 : value) * 32767));
        }

        /// <summary>Holds a key until the game has seen it for some frames, then lets it go.</summary>
        public IEnumerable<object> Press(Keys key, int frames = 2)
        {
            Key(key, true);
            yield return Until(() => Keyboard.GetState().IsKeyDown(key));
            yield return frames;
            Key(key, false);
            yield return Until(() => Keyboard.GetState().IsKeyUp(key));
        }

        public IEnumerable<object> Press(Buttons button, int frames = 2)
        {
            Button(button, true);
            yield return Until(() => GamePad.GetState(PlayerIndex.One).IsButtonDown(button));
            yield return frames;
            Button(button, false);
            yield return Until(() => GamePad.GetState(PlayerIndex.One).IsButtonUp(button));
        }

        /// <summary>Before the script: the Guide button, which the game does not use, must reach it.</summary>
        IEnumerable<object> PadCheck()
        {
            Button(Buttons.BigButton, true);
            for (int i = 0; !GamePad.GetState(PlayerIndex.One).IsButtonDown(Buttons.BigButton); i++)
            {
                if (i == 60)
                    throw new PadNotSeenException();
                yield return 1;
            }
            Button(Buttons.BigButton, false);
            yield return Until(() => GamePad.GetState(PlayerIndex.One).IsButtonUp(Buttons.BigButton));
        }

        /// <summary>Waits, a frame at a time, until the condition holds.</summary>
        public IEnumerable<object> Until(Func<bool> condition, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            for (int i = 0; !condition(); i++)
            {
                if (i == 600)
                    throw new TimeoutException("The condition on line " + line + " did not hold within 600 frames.");
                yield return 1;
            }
        }

        static string Xdotool(string arguments)
        {
            using (var Process = System.Diagnostics.Process.Start(new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true }))
            {
                string Output = Process.StandardOutput.ReadToEnd();
                Process.WaitForExit();
                return Output;
            }
        }
    }
}
