/*
 * Draws a Mandelbrot or Julia fractal into an offscreen render target each frame through a
 * shader-driven renderer, then stretches that buffer over the screen. Update reads all four
 * gamepads and then the keyboard to change pan, zoom, the Julia constant, a base colour picked
 * from a colour-wheel image, and per-channel colour scales; while a song plays with visualization
 * on, its frequency data overwrites those scales. A music chooser is a tree of NarrowingSelection
 * nodes built from the available media sources plus bundled songs. The chooser is walked by moving
 * ChoosingMusicPos sideways to open or close columns, and closing it plays the deepest selected
 * item. Draw pushes the current state into the active renderer and layers the swatch, help text
 * and chooser before the final blit. LoadContent must run before Update or Draw, because it
 * creates the renderers, fonts, render target and colour-wheel pixel array they all read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Fractalus {

    /// <summary>
    /// Most controls act on every frame they are held, so their effect scales with frame rate.
    /// Toggles such as F, V, Back and the chooser keys compare against the previous frame's state
    /// so they fire once per press.
    /// </summary>
    public class FractalusGame : Game {

        // Keyboard Controls
        // Arrow keys          -> Move
        // [W]                 -> Zoom in
        // [S]                 -> Zoom out
        // [I] [K] [J] [L]     -> Change C Coordinate
        // [F]                 -> Toggle Mandelbrot/Julia
        // [V]                 -> Toggle visualization
        // [C] + Arrow keys    -> Choose base colour
        // [Insert] [Delete]   -> Red colour scale up/down
        // [Home] [End]        -> Green colour scale up/down
        // [PageUp] [PageDown] -> Blue colour scale up/down
        // [LeftControl]       -> Choose music / play selection
        // [N]                 -> Next track
        // [ENTER]             -> Display controls window

        public static int ScreenHeight;

        /// <summary>
        /// Countdown timers in milliseconds that Update lowers and Draw uses as fade alphas. The
        /// value int.MaxValue pins a text screen open and is never counted down. The intro
        /// therefore starts pinned and stays until A, B or the left shoulder drops it to
        /// IntroTextDisplayMaxTime, after which it fades out over about 200 ms.
        /// </summary>
        int ControlsDisplayTime = 0,
            ControlsDisplayMaxTime = 200,
            IntroTextDisplayTime = int.MaxValue,
            IntroTextDisplayMaxTime = 200;

        // Shared Resources
        Texture2D ColourWheelTexture;
        /// <summary>
        /// Marker image drawn over the colour wheel at the current sample point.
        /// </summary>
        Texture2D TargetTexture;

        // Fractal Settings
        Vector2 InitialPan = new Vector2(0.25f, 0.0f),
            InitialCCoord = new Vector2(-0.8f, 0.156f),
            pan = new Vector2(0.25f, 0.0f),
            CCoord = new Vector2(-0.8f, 0.156f);
        /// <summary>
        /// Width of the visible region in fractal units: W and the right trigger divide it, zooming
        /// in, while S and the left trigger multiply it. Update clamps it to a small positive
        /// floor, and toggling the fractal restores InitialZoom.
        /// </summary>
        float InitialZoom = 3.0f,
            zoom = 3.0f;
        /// <summary>
        /// Exponent sent to both shaders as ZPower. Nothing in this class changes it after
        /// start-up.
        /// </summary>
        float Power = 2.0f;
        /// <summary>
        /// The wheel's pixels indexed as [x, y], filled once in LoadContent so Update can sample a
        /// colour without reading back from the GPU.
        /// </summary>
        Color[,] ColourWheelData;
        /// <summary>
        /// Vertical scroll in pixels for the intro and controls text. It changes only while one of
        /// them is pinned, and Start resets it to 0.
        /// </summary>
        int TextOffset;
        /// <summary>
        /// FractalColour is the base colour taken from the wheel, with components from 0 to 1.
        /// FractalColourScale holds red, green and blue multipliers; keys, stick and music all
        /// change it, and Update clamps each to at least zero every frame.
        /// </summary>
        Vector3 FractalColour = Vector3.One,
            FractalColourScale = Vector3.One;

        /// <summary>
        /// Left edge of the chooser text: the title-safe left edge plus 10 pixels, set in
        /// LoadContent.
        /// </summary>
        int MusicSelectionIndent;

        /// <summary>
        /// Root of the chooser tree. Its SelectedItems is the chain of selected nodes from the root
        /// down, one drawn column per node, and the last of them is what gets played.
        /// </summary>
        NarrowingSelection<NarrowingSelection<MediaLibrary>> _MediaLibraries;

        Dictionary<MediaLibrary, Func<MediaLibrary, List<object>>> _MediaLibraryToSelection = new Dictionary<MediaLibrary, Func<MediaLibrary, List<object>>>();

        /// <summary>
        /// MandelBrot picks which renderer Draw uses. ChoosingMusic opens the chooser, which takes
        /// over the arrow keys, pad stick panning and the colour-scale buttons.
        /// </summary>
        bool
            MandelBrot = true,
            ChoosingMusic = false;

        /// <summary>
        /// Scroll offset of the chooser in pixels. A more negative X moves deeper into the tree,
        /// and a more negative Y moves further down the current column's list. Update turns these
        /// values into selections by comparing -X with the summed column widths and dividing -Y by
        /// the font's line spacing.
        /// </summary>
        Vector2 ChoosingMusicPos = Vector2.Zero;

        SpriteFont _MenuFont,
            _SmallFontWithGamepad,
            _SmallMenuFont;

        // Swatch settings
        int ColourSwatchDisplayTime = 0,
            ColourSwatchDisplayTimeMax = 200;
        /// <summary>
        /// Point on the colour wheel in a unit disc centred on 0. Y grows downward to match texture
        /// rows, and Update keeps the point within radius 0.98.
        /// </summary>
        Vector2
            ColourSwatchSamplePosition = Vector2.Zero;

        /// <summary>
        /// Maps the unit-disc point to wheel pixels with (1 + v) * Width / 2 on each axis. Both
        /// axes are scaled by the texture width. For example, with a 256-pixel wheel, (0, 0) maps
        /// to (128, 128) and (0.98, 0) maps to (253.44, 128).
        /// </summary>
        Vector2 ColourWheelSamplePosition {
            get {
                return new Vector2((1.0f + ColourSwatchSamplePosition.X) * ColourWheelTexture.Width / 2.0f, (1.0f + ColourSwatchSamplePosition.Y) * ColourWheelTexture.Width / 2.0f);
            }
        }

        GraphicsDeviceManager graphics;
        /// <summary>
        /// Shared by both fractal renderers and by every overlay drawn in Draw.
        /// </summary>
        SpriteBatch spriteBatch;
        /// <summary>
        /// A 1x1 white texture that both renderers draw as their source quad. The shaders compute
        /// the actual colours.
        /// </summary>
        Texture2D blankTexture;

        /// <summary>
        /// Offscreen target that both renderers write into and that Draw stretches over the
        /// viewport at the end.
        /// </summary>
        RenderTarget2D bufferTexture;

        EffectRenderer fractalJuliaRenderer;
        EffectRenderer fractalMandelBrotRenderer;

        /// <summary>
        /// Keyboard state from the previous Update, used to detect new presses of F, V, N and
        /// LeftControl.
        /// </summary>
        KeyboardState PreviousKeyState = new KeyboardState();

        /// <summary>
        /// One previous state per controller, indexed by PlayerIndex, so each pad's presses are
        /// detected independently.
        /// </summary>
        GamePadState[] PreviousGamePadState = new GamePadState[4] { new GamePadState(), new GamePadState(), new GamePadState(), new GamePadState() };
        /// <summary>
        /// Gamepad bindings. Update resolves analogue trigger and stick values by comparing these
        /// fields with LeftTrigger or LeftStick. Some bindings are shared: A both selects in the
        /// chooser and scales green, but every colour-scale branch is skipped while the chooser is
        /// open.
        /// </summary>
        Buttons ButtonShowControls = Buttons.Start,
                ButtonPanUp = Buttons.DPadUp, ButtonPanDown = Buttons.DPadDown, ButtonPanLeft = Buttons.DPadLeft, ButtonPanRight = Buttons.DPadRight, ButtonPanStick = Buttons.LeftStick,
                ButtonZoomIn = Buttons.RightTrigger, ButtonZoomOut = Buttons.LeftTrigger,
                ButtonCCoord = Buttons.Y, ButtonCCoordStick = Buttons.LeftStick,
                ButtonFractalToggle = Buttons.Back,
                ButtonRedColourScale = Buttons.B, ButtonGreenColourScale = Buttons.A, ButtonBlueColourScale = Buttons.X, ButtonColourScaleStick = Buttons.LeftStick,
                ButtonChooseMusic = Buttons.LeftStick, ButtonNextTrack = Buttons.RightShoulder, ButtonChooseMusicTrigger = Buttons.LeftShoulder, ButtonSelectMusic = Buttons.A, ButtonDeSelectMusic = Buttons.B;

        public FractalusGame() {
            // The gamer services component is registered here so the Guide calls in Update (trial
            // mode check and marketplace) can work.
            GamerServicesComponent GamerServices = new GamerServicesComponent(this);
            Components.Add(GamerServices);

            // Visualization starts on, and the V key turns it off and on again.
            MediaPlayer.IsVisualizationEnabled = true;

            graphics = new GraphicsDeviceManager(this);
            // The fixed 1000 x 562 size is replaced straight away by the window's client size
            // before ApplyChanges. The client size is what actually takes effect.
            graphics.PreferredBackBufferWidth = 1000;
            graphics.PreferredBackBufferHeight = 562;
            graphics.PreferredBackBufferWidth = Window.ClientBounds.Width;
            graphics.PreferredBackBufferHeight = Window.ClientBounds.Height;
            graphics.PreferMultiSampling = true; // Anti-aliasing
            graphics.ApplyChanges();
            
            // Every Content.Load name in LoadContent is resolved under this folder.
            Content.RootDirectory = "Content";
        }

        /// <summary>
        /// Builds, in this order: the chooser tree, the textures, the render target, the fonts, and
        /// both renderers with their starting parameters. Last, it copies the colour wheel into a
        /// 2D array. The renderers need spriteBatch and bufferTexture, so those must exist before
        /// the renderers are configured.
        /// </summary>
        protected override void LoadContent() {
            #region MakeMediaLibraries

            // A bundled-song group: one parent node whose child function yields one leaf per
            // loaded song. A leaf's child function returns an empty list, which marks it as having
            // nothing to drill into.
            List<Song> ContentSongsKM = new List<Song>();
            ContentSongsKM.Add(Content.Load<Song>("Cipher"));
            ContentSongsKM.Add(Content.Load<Song>("Sweeter Vermouth"));
            IEnumerable<INarrowingSelection> ContentMusicKM =
                new List<INarrowingSelection> {
                    new NarrowingSelection<object>(null, // Base
                        (object o) => { return "Music by Kevin MacLeod"; },
                        (object o) => { 
                            return (from Song s in ContentSongsKM select
                                new NarrowingSelection<Song>(s, // SongNarrowingSelection
                                        (Song sng) => { return s.Name; },
                                        (Song sng) => { return new List<INarrowingSelection>(); }
                            )).Cast<INarrowingSelection>();
                        }
                    )
                };

            // A second bundled-song group built the same way from three other loaded songs.
            List<Song> ContentSongsCCM = new List<Song>();
            ContentSongsCCM.Add(Content.Load<Song>("Dollheads - Ivan Chew"));
            ContentSongsCCM.Add(Content.Load<Song>("Give it up - donniedrost"));
            ContentSongsCCM.Add(Content.Load<Song>("Squirrel Hunter - Septahelix"));
            IEnumerable<INarrowingSelection> ContentMusicCCM =
                new List<INarrowingSelection> {
                    new NarrowingSelection<object>(null, // Base
                        (object o) => { return "Music from dig.ccmixter.org"; },
                        (object o) => { 
                            return (from Song s in ContentSongsCCM select
                                new NarrowingSelection<Song>(s, // SongNarrowingSelection
                                        (Song sng) => { return s.Name; },
                                        (Song sng) => { return new List<INarrowingSelection>(); }
                            )).Cast<INarrowingSelection>();
                        }
                    )
                };

            // The chooser is indented 10 pixels inside the title-safe area so its first column
            // stays visible on screens that crop their edges.
            MusicSelectionIndent = GraphicsDevice.Viewport.TitleSafeArea.Left + 10;
            // Anything played through MediaPlayer loops, so a chosen album or playlist starts
            // again after its last song.
            MediaPlayer.IsRepeating = true;

            #endregion


            // The root's child function lists every available media source. Each source offers
            // Artists, Genres, Albums, Playlists and Songs branches, and the two bundled groups
            // follow. Because of ToList, every call to this function runs the Select again and
            // builds a new MediaLibrary per source.
            _MediaLibraries = new NarrowingSelection<NarrowingSelection<MediaLibrary>>(null, (NarrowingSelection<MediaLibrary> MediaL) => {
                return "Choose your music";
            }, (NarrowingSelection<MediaLibrary> MediaL) => {
                return
                    MediaSource.GetAvailableMediaSources().Select((MediaSource MS) => {
                        return new NarrowingSelection<MediaLibrary>(new MediaLibrary(MS), (MediaLibrary ML) => {
                            return ML.MediaSource.Name;
                        }, (MediaLibrary ML) => {
                            // Five category nodes that all wrap the same MediaLibrary. Only their
                            // labels and child functions differ.
                            return new List<INarrowingSelection>(){
                                new NarrowingSelection<MediaLibrary>(ML, (MediaLibrary MedL) => { return "Artists"; }, (MediaLibrary MedL) => {
                                    return MedL.Artists.Select((Artist Art) => {
                                        // Each artist node has two children, "Albums" and "Songs".
                                        // The albums branch goes one level deeper, to the songs of
                                        // each album.
                                        return new NarrowingSelection<Artist>(Art, (Artist A) => { return A.Name; }, (Artist A) => {
                                            return new List<INarrowingSelection>(){
                                                new NarrowingSelection<Artist>(A, (Artist ArtA) => { return "Albums"; }, (Artist ArtA) => {
                                                    return ArtA.Albums.Select((Album Alb) => {
                                                        return new NarrowingSelection<Album>(Alb, (Album Albu) => { return Albu.Name; }, (Album Albu) => {
                                                            return Albu.Songs.Select((Song S) => {
                                                                return new NarrowingSelection<Song>(S, (Song Son) => { return Son.Name; }, (Song Son) => { return new List<INarrowingSelection>(); });
                                                            }).Cast<INarrowingSelection>();
                                                        });
                                                    }).Cast<INarrowingSelection>();
                                                }),
                                                new NarrowingSelection<Artist>(A, (Artist ArtA) => { return "Songs"; }, (Artist ArtA) => {
                                                    return ArtA.Songs.Select((Song S) => {
                                                        return new NarrowingSelection<Song>(S, (Song Son) => { return Son.Name; }, (Song Son) => { return new List<INarrowingSelection>(); });
                                                    }).Cast<INarrowingSelection>();
                                                })
                                            };
                                        });
                                    }).Cast<INarrowingSelection>();
                                }),
                                new NarrowingSelection<MediaLibrary>(ML, (MediaLibrary MedL) => { return "Genres"; }, (MediaLibrary MedL) => {
                                    // Genres mirror the artist layout: each genre opens into its
                                    // albums, which open into songs, or straight into its songs.
                                    return MedL.Genres.Select((Genre Gen) => {
                                        return new NarrowingSelection<Genre>(Gen, (Genre G) => { return G.Name; }, (Genre G) => {
                                            return new List<INarrowingSelection>(){
                                                new NarrowingSelection<Genre>(G, (Genre GA) => { return "Albums"; }, (Genre GA) => {
                                                    return G.Albums.Select((Album Alb) => {
                                                        return new NarrowingSelection<Album>(Alb, (Album Albu) => { return Albu.Name; }, (Album Albu) => {
                                                            return Albu.Songs.Select((Song S) => {
                                                                return new NarrowingSelection<Song>(S, (Song Son) => { return Son.Name; }, (Song Son) => { return new List<INarrowingSelection>(); });
                                                            }).Cast<INarrowingSelection>();
                                                        });
                                                    }).Cast<INarrowingSelection>();
                                                }),
                                                new NarrowingSelection<Genre>(G, (Genre GA) => { return "Songs"; }, (Genre GA) => {
                                                     return G.Songs.Select((Song S) => {
                                                        return new NarrowingSelection<Song>(S, (Song Son) => { return Son.Name; }, (Song Son) => { return new List<INarrowingSelection>(); });
                                                    }).Cast<INarrowingSelection>();                                                   
                                                })
                                            };
                                        });
                                    }).Cast<INarrowingSelection>();
                                }),                                
                                new NarrowingSelection<MediaLibrary>(ML, (MediaLibrary MediaA) => { return "Albums"; }, (MediaLibrary MediaA) => {
                                    // Albums list each album's songs as leaves.
                                    return MediaA.Albums.Select((Album Alb) => {
                                        return new NarrowingSelection<Album>(Alb, (Album Albu) => { return Albu.Name; }, (Album Albu) => {
                                            return Albu.Songs.Select((Song S) => {
                                                return new NarrowingSelection<Song>(S, (Song Son) => { return Son.Name; }, (Song Son) => { return new List<INarrowingSelection>(); });
                                            }).Cast<INarrowingSelection>();
                                        });
                                    }).Cast<INarrowingSelection>();
                                }),                                
                                new NarrowingSelection<MediaLibrary>(ML, (MediaLibrary MediaA) => { return "Playlists"; }, (MediaLibrary MediaA) => {
                                    // Playlists list each playlist's songs as leaves.
                                    return MediaA.Playlists.Select((Playlist PL) => {
                                        return new NarrowingSelection<Playlist>(PL, (Playlist PList) => { return PList.Name; }, (Playlist PList) => {
                                            return PList.Songs.Select((Song S) => {
                                                return new NarrowingSelection<Song>(S, (Song Son) => { return Son.Name; }, (Song Son) => { return new List<INarrowingSelection>(); });
                                            }).Cast<INarrowingSelection>();
                                        });
                                    }).Cast<INarrowingSelection>();
                                }),                                
                                new NarrowingSelection<MediaLibrary>(ML, (MediaLibrary MediaA) => { return "Songs"; }, (MediaLibrary MediaA) => {
                                    // A flat list of every song in the library, each as a leaf.
                                    return MediaA.Songs.Select((Song S) => {
                                        return new NarrowingSelection<Song>(S, (Song Son) => { return Son.Name; }, (Song Son) => {
                                            return new List<INarrowingSelection>();
                                        });
                                    }).Cast<INarrowingSelection>();
                                })};
                        });
                    }).Cast<INarrowingSelection>().Union(ContentMusicKM).Union(ContentMusicCCM).ToList();
            });
            ColourWheelTexture = Content.Load<Texture2D>("ColourWheel");
            TargetTexture = Content.Load<Texture2D>("Target");
            // Filled with one opaque white pixel to serve as the renderers' source texture.
            blankTexture = new Texture2D(GraphicsDevice, 1, 1);
            blankTexture.SetData<Color>(new Color[] { new Color(1f, 1f, 1f, 1f) });

            // The buffer is at most 1280 pixels wide, and its height follows the viewport's aspect
            // ratio. For example, a 1920 x 1080 viewport gives 1280 x 720, while an 800 x 450
            // viewport gives 800 x 450. DiscardContents means the target's old contents are not
            // kept once another target is set, which is fine because each frame redraws it fully.
            int RenderTarget2DResolution = Math.Min(1280, GraphicsDevice.Viewport.Width);
            bufferTexture = new RenderTarget2D(GraphicsDevice, RenderTarget2DResolution, (int)(RenderTarget2DResolution / GraphicsDevice.Viewport.AspectRatio), false, SurfaceFormat.Color, DepthFormat.None, 2, RenderTargetUsage.DiscardContents);
            // Shares the buffer height through a static field; Draw places the chooser relative to
            // this height.
            ScreenHeight = bufferTexture.Height;
            // Viewports wider than 800 pixels get the larger font. The menu font and the small
            // font load the same asset in both cases.
            if (GraphicsDevice.Viewport.Width > 800) {
                _MenuFont = Content.Load<SpriteFont>("FontWithGamepad48pt");
                _SmallFontWithGamepad = Content.Load<SpriteFont>("FontWithGamepad48pt");
            } else {
                _MenuFont = Content.Load<SpriteFont>("FontWithGamepad28pt");
                _SmallFontWithGamepad = Content.Load<SpriteFont>("FontWithGamepad28pt");
            }
            // Used for the chooser columns. Its LineSpacing also turns the vertical scroll into a
            // list index in Update.
            _SmallMenuFont = Content.Load<SpriteFont>("smallmenufont");

            // Fix up fractal renderers
            spriteBatch = new SpriteBatch(GraphicsDevice);

            // The projection maps buffer pixels, with the origin at the top left and y growing
            // downward, into clip space. The half-pixel translation is applied first, which lines
            // texels up with pixels under the Direct3D 9 sampling convention.
            Vector2 AdjustPixel = new Vector2(-0.5f, -0.5f);
            int Width = bufferTexture.Width;
            int Height = bufferTexture.Height;
            Matrix full_projection = Matrix.CreateOrthographicOffCenter(0, Width, Height, 0, 0, 1);
            Matrix half_pixel_offset = Matrix.CreateTranslation(AdjustPixel.X, AdjustPixel.Y, 0);
            // The Julia renderer starts with the same parameters as the Mandelbrot renderer plus
            // the complex constant CCoord. Draw pushes fresh values every frame, so these first
            // values only cover start-up.
            fractalJuliaRenderer = new EffectRenderer(this, "FractalJulia", spriteBatch, BlendState.Opaque, SamplerState.AnisotropicClamp, half_pixel_offset * full_projection);
            fractalJuliaRenderer.SetSourceTexture(blankTexture);
            fractalJuliaRenderer.LoadContent(Content);
            fractalJuliaRenderer.GetParameter("ZPower").SetValue(Power);
            fractalJuliaRenderer.GetParameter("CCoord").SetValue(CCoord);
            fractalJuliaRenderer.GetParameter("Colour").SetValue(FractalColour);
            fractalJuliaRenderer.GetParameter("ColourScale").SetValue(FractalColourScale);
            // Sends this renderer's output to bufferTexture rather than to the back buffer.
            fractalJuliaRenderer.DefineOutputs(bufferTexture);

            fractalMandelBrotRenderer = new EffectRenderer(this, "FractalMandelBrot", spriteBatch, BlendState.Opaque, SamplerState.AnisotropicClamp, half_pixel_offset * full_projection);
            fractalMandelBrotRenderer.SetSourceTexture(blankTexture);
            fractalMandelBrotRenderer.LoadContent(Content);
            fractalMandelBrotRenderer.GetParameter("ZPower").SetValue(Power);
            fractalMandelBrotRenderer.GetParameter("Colour").SetValue(FractalColour);
            fractalMandelBrotRenderer.GetParameter("ColourScale").SetValue(FractalColourScale);
            fractalMandelBrotRenderer.DefineOutputs(bufferTexture);

            // GetData returns the pixels row by row. Index i therefore goes to x = i % Width and y
            // = i / Width; for example, with width 256, i = 513 lands at (1, 2).
            Color[] ArrayColourWheelData = new Color[ColourWheelTexture.Width * ColourWheelTexture.Height];
            ColourWheelTexture.GetData<Color>(ArrayColourWheelData);
            ColourWheelData = new Color[ColourWheelTexture.Width, ColourWheelTexture.Height];
            for (int i = 0; i < ArrayColourWheelData.Length; i++) {
                ColourWheelData[i % ColourWheelTexture.Width, i / ColourWheelTexture.Width] = ArrayColourWheelData[i];
            }
        }

        /// <summary>
        /// Disposes the textures and renderers created in LoadContent, checking each for null, and
        /// stops any music the game started.
        /// </summary>
        protected override void UnloadContent() {
            if (blankTexture != null) {
                blankTexture.Dispose();
            }
            if (fractalJuliaRenderer != null) {
                fractalJuliaRenderer.Dispose();
            }
            if (fractalMandelBrotRenderer != null) {
                fractalMandelBrotRenderer.Dispose();
            }
            if (ColourWheelTexture != null) {
                ColourWheelTexture.Dispose();
            }
            if (TargetTexture != null) {
                TargetTexture.Dispose();
            }
            if (MediaPlayer.State != MediaState.Stopped) {
                MediaPlayer.Stop();
            }            
        }

        /// <summary>
        /// Per frame, Update counts down the timers, applies each gamepad in turn and then the
        /// keyboard, and lets music overwrite the colour scales. It then clamps the colour scales,
        /// the swatch position and the zoom. Last, it samples the base colour and moves the chooser
        /// selection. Because the colour clamps come after all input, a value pushed below zero by
        /// a key or stick ends the frame at 0.
        /// </summary>
        protected override void Update(GameTime gameTime) {
            
            // Count down the display timers
            if (ColourSwatchDisplayTime > 0) {
                // ElapsedGameTime.Milliseconds is only the milliseconds part of the elapsed time,
                // which is enough for per-frame steps. The swatch timer can go negative, and every
                // reader tests for a value above 0.
                ColourSwatchDisplayTime -= gameTime.ElapsedGameTime.Milliseconds;
            }
            // A pinned screen (int.MaxValue) is skipped here, so it stays up until a dismiss
            // button turns it into a normal fading countdown.
            if (ControlsDisplayTime > 0 && ControlsDisplayTime != int.MaxValue) {
                ControlsDisplayTime -= gameTime.ElapsedGameTime.Milliseconds;
            }
            if (IntroTextDisplayTime > 0 && IntroTextDisplayTime != int.MaxValue) {
                IntroTextDisplayTime -= gameTime.ElapsedGameTime.Milliseconds;
            }
            
            // Pan speed shrinks as you zoom in, keeping motion steady on screen. At zoom 3 the
            // step is 0.01 * ln 4, about 0.0139. At zoom 0.01 it is 0.01 * ln 1.01, about 0.0001.
            float panStep = 0.01f * (float)Math.Log(zoom + 1);
            // Each connected pad applies its changes on its own, so two pads pushing the same way
            // add up within one frame.
            for (PlayerIndex i = PlayerIndex.One; i <= PlayerIndex.Four; i++) { //for each gamepad
                // The circular dead zone is applied to the whole stick vector, so small drifts in
                // any direction read as zero.
                GamePadState gamePadState = GamePad.GetState(i, GamePadDeadZone.Circular);
                // Uses the analogue value of whichever trigger is bound, so the zoom speed follows
                // how far it is pressed.
                float ZoomInValue = ButtonZoomIn == Buttons.LeftTrigger ? gamePadState.Triggers.Left : gamePadState.Triggers.Right;
                float ZoomOutValue = ButtonZoomOut == Buttons.LeftTrigger ? gamePadState.Triggers.Left : gamePadState.Triggers.Right;
                Vector2 PanStickValue = (ButtonPanStick == Buttons.LeftStick ? gamePadState.ThumbSticks.Left : gamePadState.ThumbSticks.Right);
                Vector2 CCoordStickValue = (ButtonCCoordStick == Buttons.LeftStick ? gamePadState.ThumbSticks.Left : gamePadState.ThumbSticks.Right);
                Vector2 ChooseMusicStickValue = (ButtonChooseMusic == Buttons.LeftStick ? gamePadState.ThumbSticks.Left : gamePadState.ThumbSticks.Right);
                Vector2 ColourScaleStickValue = (ButtonColourScaleStick == Buttons.LeftStick ? gamePadState.ThumbSticks.Left : gamePadState.ThumbSticks.Right);
                
                // Start pins the controls screen open, removes the intro at once and scrolls the
                // text back to the top.
                if (gamePadState.IsButtonDown(ButtonShowControls)) {
                    ControlsDisplayTime = int.MaxValue;
                    IntroTextDisplayTime = 0;
                    TextOffset = 0;
                }
                // The D-pad moves pan by exactly one panStep per frame. Up raises pan.Y and left
                // raises pan.X, the same signs the arrow keys use.
                if (gamePadState.IsButtonDown(ButtonPanDown )) { 
                    pan -= new Vector2(0, panStep);
                }
                if (gamePadState.IsButtonDown(ButtonPanUp )) {
                    pan += new Vector2(0, panStep);
                }
                if (gamePadState.IsButtonDown(ButtonPanLeft )) {
                    pan += new Vector2(panStep, 0);
                }
                if (gamePadState.IsButtonDown(ButtonPanRight )) {
                    pan -= new Vector2(panStep, 0);
                }
                // The left stick pans only when no text screen is pinned, Y is not held, the
                // chooser is closed and no colour-scale button is held, because each of those uses
                // the same stick. X is negated to match the D-pad: a stick at (1, 0) at zoom 3
                // lowers pan.X by about 0.0139, just as DPadRight does.
                if (IntroTextDisplayTime != int.MaxValue && ControlsDisplayTime != int.MaxValue && !gamePadState.IsButtonDown(ButtonCCoord) && !ChoosingMusic && !gamePadState.IsButtonDown(ButtonRedColourScale) && !gamePadState.IsButtonDown(ButtonGreenColourScale) && !gamePadState.IsButtonDown(ButtonBlueColourScale)) {
                    pan += PanStickValue * new Vector2(-panStep, panStep);
                }
                // While a text screen is pinned, the stick scrolls it instead: a stick fully down
                // (Y = -1) adds 5 pixels to TextOffset each frame.
                if (IntroTextDisplayTime == int.MaxValue || ControlsDisplayTime == int.MaxValue) {
                    TextOffset += (int)(PanStickValue.Y * -5.0f);
                }
                if (gamePadState.IsButtonDown(ButtonZoomIn )) {
                    // With the trigger fully pressed, zoom is divided by 1.05 each frame, and a
                    // half-pressed trigger divides it by 1.025. The trigger only counts as down
                    // past the library's button threshold, so a light touch does nothing.
                    zoom /= 1.0f + 0.05f * ZoomInValue;
                }
                if (gamePadState.IsButtonDown(ButtonZoomOut )) {
                    zoom *= 1.0f + 0.05f * ZoomOutValue;
                }
                // Y plus the stick moves the Julia constant by 0.005 per unit of deflection per
                // frame. The stick's Y is negated so that pushing up raises CCoord.Y. The constant
                // only changes in Julia mode.
                if (gamePadState.IsButtonDown(ButtonCCoord ) && !ChoosingMusic && !MandelBrot) {
                    CCoord += CCoordStickValue * new Vector2(0.005f, -0.005f);
                }
                // Only a new press counts. In trial mode the press opens the marketplace instead,
                // and only when the Guide is not already showing. Otherwise the view resets to its
                // starting zoom, pan and constant before the fractal switches, so each fractal
                // opens at a known framing.
                if (gamePadState.IsButtonDown(ButtonFractalToggle ) && PreviousGamePadState[(int)i].IsButtonUp(ButtonFractalToggle)) {
                    if (Guide.IsTrialMode && !Guide.IsVisible) {
                        try { // avoid exceptions of multiple threads accessing the Guide
                            Guide.ShowMarketplace(i);
                        } catch (Exception) {
                            // don't mind if we don't have control of it
                        }
                    } else {
                        zoom = InitialZoom;
                        pan = InitialPan;
                        CCoord = InitialCCoord;
                        if (MandelBrot) {
                            MandelBrot = false;
                        } else {
                            MandelBrot = true;
                        }
                    }
                }
                if (!ChoosingMusic && !gamePadState.IsButtonDown(ButtonRedColourScale) && !gamePadState.IsButtonDown(ButtonGreenColourScale) && !gamePadState.IsButtonDown(ButtonBlueColourScale)) {
                    // The right stick picks the base colour whenever it is pushed beyond a squared
                    // length of 0.05, that is, past about 0.22. Its Y is flipped because a stick
                    // pushed up reads positive while the wheel's rows grow downward. Each such
                    // push also restarts the swatch fade.
                    if (gamePadState.ThumbSticks.Right.LengthSquared() > 0.05f) {
                        ColourSwatchDisplayTime = ColourSwatchDisplayTimeMax;
                        ColourSwatchSamplePosition = gamePadState.ThumbSticks.Right * new Vector2(1, -1);
                    }
                }
                // Holding B, A or X while tilting the stick changes the red, green or blue scale
                // by 0.1 per frame at full tilt. A later step may overwrite these scales with
                // music data.
                if (gamePadState.IsButtonDown(ButtonRedColourScale) && !ChoosingMusic) {
                    FractalColourScale.X += ColourScaleStickValue.Y * 0.1f;
                }
                if (gamePadState.IsButtonDown(ButtonGreenColourScale) && !ChoosingMusic) {
                    FractalColourScale.Y += ColourScaleStickValue.Y * 0.1f;
                }
                if (gamePadState.IsButtonDown(ButtonBlueColourScale) && !ChoosingMusic) {
                    FractalColourScale.Z += ColourScaleStickValue.Y * 0.1f;
                }
            
                // Because && binds tighter than ||, the left-shoulder press is accepted even when
                // the game does not control the media player. The stick-click press needs
                // GameHasControl.
                if(MediaPlayer.GameHasControl && gamePadState.IsButtonDown(ButtonChooseMusic) && PreviousGamePadState[(int)i].IsButtonUp (ButtonChooseMusic) || gamePadState.IsButtonDown(ButtonChooseMusicTrigger) && PreviousGamePadState[(int)i].IsButtonUp(ButtonChooseMusicTrigger)) {
                    // Closing the chooser plays the deepest selected node, choosing the call by
                    // the type of object it wraps. Collections with no songs are skipped, and a
                    // label node such as "Artists" wraps its parent's object, so it plays that
                    // whole collection.
                    if (ChoosingMusic) {
                        ChoosingMusic = false;
                        INarrowingSelection SelectionToPlay = _MediaLibraries.SelectedItems.Last();
                        if (SelectionToPlay.SelectionObject is MediaLibrary) {
                            MediaLibrary ML = (SelectionToPlay.SelectionObject as MediaLibrary);
                            // MediaPlayer.Play with an empty collection is skipped.
                            if (ML.Songs.Count != 0) {
                                MediaPlayer.Play(ML.Songs);
                            }
                        } else if (SelectionToPlay.SelectionObject is Playlist) {
                            Playlist PL = (SelectionToPlay.SelectionObject as Playlist);
                            if (PL.Songs.Count != 0) {
                                MediaPlayer.Play(PL.Songs);
                            }
                        } else if (SelectionToPlay.SelectionObject is Artist) {
                            Artist Art = (SelectionToPlay.SelectionObject as Artist);
                            if (Art.Songs.Count != 0) {
                                MediaPlayer.Play(Art.Songs);
                            }
                        } else if (SelectionToPlay.SelectionObject is Album) {
                            Album Alb = (SelectionToPlay.SelectionObject as Album);
                            if (Alb.Songs.Count != 0) {
                                MediaPlayer.Play(Alb.Songs);
                            }
                        } else if (SelectionToPlay.SelectionObject is Song) {
                            Song S = (SelectionToPlay.SelectionObject as Song);
                            MediaPlayer.Play(S);
                        }
                    } else {
                        // Opening the chooser clears the previous path, selects only the root and
                        // scrolls back to the first column's top.
                        _MediaLibraries.ClearSelected();
                        _MediaLibraries.Selected = true;
                        ChoosingMusicPos = Vector2.Zero;
                        ChoosingMusic = true;
                    }
                }
                // Skips to the next track once per press, and only while music is playing or
                // paused.
                if (MediaPlayer.GameHasControl && gamePadState.IsButtonDown(ButtonNextTrack ) && PreviousGamePadState[(int)i].IsButtonUp (ButtonNextTrack ) 
                && MediaPlayer.State != MediaState.Stopped) {
                    MediaPlayer.MoveNext();
                }
                if (MediaPlayer.GameHasControl && ChoosingMusic) {
                    // The horizontal factor starts at 0, so the stick only scrolls the list up and
                    // down. Moving between columns happens through A and B below. Each axis also
                    // ignores deflection under 0.3. For example, a stick at Y = 1 lowers
                    // ChoosingMusicPos.Y by 2.5 per frame.
                    Vector2 AdjustmentVector = new Vector2(0f, -2.5f);
                    if (Math.Abs(ChooseMusicStickValue.X) < 0.3f) {
                        AdjustmentVector.X = 0;
                    }
                    if (Math.Abs(ChooseMusicStickValue.Y) < 0.3f) {
                        AdjustmentVector.Y = 0;
                    }
                    ChoosingMusicPos += ChooseMusicStickValue * AdjustmentVector;
                    if (gamePadState.IsButtonDown(ButtonSelectMusic) && PreviousGamePadState[(int)i].IsButtonUp(ButtonSelectMusic)) {
                        // When the current node has children, A sets X to minus the sum of all
                        // selected column widths, minus 1. That puts -X just past the total, which
                        // the right-align step further down treats as a request to select the
                        // child under the current Y.
                        if (_MediaLibraries.SelectedItems.Last().Children.Count() > 0) {
                            float DifferenceBetweenWidthAndActual = -ChoosingMusicPos.X - _MediaLibraries.SelectedItems.Select((INarrowingSelection CS) => { return CS.Dimensions(_SmallMenuFont).X; }).Aggregate((float a, float n) => a + n);
                            ChoosingMusicPos += new Vector2(DifferenceBetweenWidthAndActual - 1.0f, 0.0f);
                        }
                    }
                    if (gamePadState.IsButtonDown(ButtonDeSelectMusic ) && PreviousGamePadState[(int)i].IsButtonUp(ButtonDeSelectMusic )) {
                        // B with only the root selected closes the chooser without playing
                        // anything. Otherwise it shifts X back by the width of the column before
                        // the last, minus 1, and the left-align step further down pops the last
                        // selection once -X falls under the width of every column but the last.
                        if (_MediaLibraries.SelectedItems.Count() == 1) {
                            ChoosingMusic = false;
                        } else {
                            float GoBackWidth = _MediaLibraries.SelectedItems.Reverse().Skip(1).First().Dimensions(_SmallMenuFont).X;
                            ChoosingMusicPos += new Vector2(GoBackWidth - 1.0f, 0.0f);
                        }
                    }
                }
                // A, B or the left shoulder end whichever text screen is pinned, the intro first,
                // by starting its 200 ms fade instead of removing it at once.
                if (gamePadState.IsButtonDown(Buttons.A) || gamePadState.IsButtonDown(Buttons.B) || gamePadState.IsButtonDown(ButtonChooseMusicTrigger)) {
                    if (IntroTextDisplayTime == int.MaxValue)
                        IntroTextDisplayTime = IntroTextDisplayMaxTime;
                    else if (ControlsDisplayTime == int.MaxValue)
                        ControlsDisplayTime = ControlsDisplayMaxTime;
                }
                
                // Saved so the next frame can tell new presses from held buttons on this pad.
                PreviousGamePadState[(int)i] = gamePadState;
            }
            KeyboardState CurrentKeyState = Microsoft.Xna.Framework.Input.Keyboard.GetState();
            // Enter starts a fading controls screen rather than pinning it. Holding the key keeps
            // resetting the timer, so the screen stays fully visible until Enter is released.
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Enter)) {
                ControlsDisplayTime = ControlsDisplayMaxTime;
            }
            // Arrow keys pan only when C is up and the chooser is closed, because both of those
            // reuse the arrows.
            if (!CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.C) && !ChoosingMusic) {
                if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up)) {
                    pan += new Vector2(0, panStep);
                }
                if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down)) {
                    pan -= new Vector2(0, panStep);
                }
                if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Left)) {
                    pan += new Vector2(panStep, 0);
                }
                if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Right)) {
                    pan -= new Vector2(panStep, 0);
                }
            }
            // W and S zoom by 5% per frame. The floor near the end of Update stops W from pushing
            // zoom toward zero.
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.W)) {
                zoom /= 1.05f;
            }
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.S)) {
                zoom *= 1.05f;
            }
            // I, K, J and L move the Julia constant by 0.01 per frame in any mode, but only the
            // Julia renderer reads it, and a fractal toggle resets it.
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.I)) {
                CCoord.Y += 0.01f;
            }
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.K)) {
                CCoord.Y -= 0.01f;
            }
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.J)) {
                CCoord.X -= 0.01f;
            }
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.L)) {
                CCoord.X += 0.01f;
            }
            // F does the same toggle and view reset as the Back button, without the trial-mode
            // check.
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.F) && PreviousKeyState.IsKeyUp(Microsoft.Xna.Framework.Input.Keys.F)) {
                zoom = InitialZoom;
                pan = InitialPan;
                CCoord = InitialCCoord;
                if (MandelBrot) {
                    MandelBrot = false;
                } else {
                    MandelBrot = true;   
                }
            }
            // V turns music visualization off or on. While it is off, the manual colour scales are
            // no longer overwritten.
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.V) && PreviousKeyState.IsKeyUp(Microsoft.Xna.Framework.Input.Keys.V)) {
                if (MediaPlayer.IsVisualizationEnabled) {
                    MediaPlayer.IsVisualizationEnabled = false;
                } else {
                    MediaPlayer.IsVisualizationEnabled = true;
                }
            }
            // Holding C keeps the swatch visible and lets the arrows move the sample point by 0.01
            // per frame. Up lowers Y because wheel rows grow downward.
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.C)) {
                ColourSwatchDisplayTime = ColourSwatchDisplayTimeMax;
                if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up)) {
                    ColourSwatchSamplePosition.Y -= 0.01f;
                }
                if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down)) {
                    ColourSwatchSamplePosition.Y += 0.01f;
                }
                if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Left)) {
                    ColourSwatchSamplePosition.X -= 0.01f;
                }
                if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Right)) {
                    ColourSwatchSamplePosition.X += 0.01f;
                }
            }
            // Each key changes its scale by 0.1 per frame. A negative result is clamped to 0
            // further down.
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Insert)) {
                FractalColourScale.X += 0.1f;
            }
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Delete)) {
                FractalColourScale.X -= 0.1f;
            }
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Home)) {
                FractalColourScale.Y += 0.1f;
            }
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.End)) {
                FractalColourScale.Y -= 0.1f;
            }
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.PageUp)) {
                FractalColourScale.Z += 0.1f;
            }
            if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.PageDown)) {
                FractalColourScale.Z -= 0.1f;
            }
            if (!ChoosingMusic) {
                // Frequency data drives the colour scales while a song is playing, unless the V
                // key has turned visualization off.
                if (MediaPlayer.IsVisualizationEnabled && MediaPlayer.State == MediaState.Playing) {
                    VisualizationData vd = new VisualizationData();
                    MediaPlayer.GetVisualizationData(vd);
                    // The frequency bins are split into thirds: low for red, middle for green, and
                    // the rest, including any leftover bins, for blue. Each third's sum is divided
                    // by 5. For example, 256 bins give Third = 85, so red sums bins 0 to 84, green
                    // sums 85 to 169 and blue sums 170 to 255.
                    int Third = vd.Frequencies.Count / 3;
                    // This overwrites any manual colour scale set earlier in the frame by keys or
                    // stick, so the manual scale only holds while no music is playing, the chooser
                    // is open or visualization is off.
                    FractalColourScale.X = vd.Frequencies.Take(Third).Sum() / 5.0f;
                    FractalColourScale.Y = vd.Frequencies.Skip(Third).Take(Third).Sum() / 5.0f;
                    FractalColourScale.Z = vd.Frequencies.Skip(Third * 2).Sum() / 5.0f;
                    
                }
            }
            // No channel scale may go negative, whether keys, stick or music set it.
            FractalColourScale.X = Math.Max(FractalColourScale.X, 0f);
            FractalColourScale.Y = Math.Max(FractalColourScale.Y, 0f);
            FractalColourScale.Z = Math.Max(FractalColourScale.Z, 0f);
            // Keeps the sample point within radius 0.98 so the pixel lookup stays inside the
            // wheel's array. For example, (1, 1), with length about 1.414, is scaled to about
            // (0.693, 0.693).
            if (ColourSwatchSamplePosition.LengthSquared() > 0.98f * 0.98f) {
                ColourSwatchSamplePosition = ColourSwatchSamplePosition / ColourSwatchSamplePosition.Length() * 0.98f;
            }
            
            // While the colour swatch is shown, sample the colour wheel
            if (ColourSwatchDisplayTime > 0f) {
                // The wheel position is truncated to whole pixels. Within radius 0.98 each
                // coordinate stays between 0.02 and 1.98 times half the width, so the index never
                // reaches the array's edge. The pixel's bytes are then divided by 255 to give
                // components from 0 to 1.
                Point Sample = new Point((int)ColourWheelSamplePosition.X, (int)ColourWheelSamplePosition.Y);
                FractalColour = new Vector3((float)ColourWheelData[Sample.X, Sample.Y].R / 255, (float)ColourWheelData[Sample.X, Sample.Y].G / 255, (float)ColourWheelData[Sample.X, Sample.Y].B / 255);
            }

            // This mirrors the gamepad chooser toggle.
            if (MediaPlayer.GameHasControl && CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftControl) && PreviousKeyState.IsKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftControl)) {
                if (ChoosingMusic) {
                    ChoosingMusic = false;
                    INarrowingSelection SelectionToPlay = _MediaLibraries.SelectedItems.Last();
                    if (SelectionToPlay.SelectionObject is MediaLibrary) {
                        MediaLibrary ML = (SelectionToPlay.SelectionObject as MediaLibrary);
                        if (ML.Songs.Count != 0) {
                            MediaPlayer.Play(ML.Songs);
                        }

                    } else if (SelectionToPlay.SelectionObject is Playlist) {
                        Playlist PL = (SelectionToPlay.SelectionObject as Playlist);
                        if (PL.Songs.Count != 0) {
                            MediaPlayer.Play(PL.Songs);
                        }

                    } else if (SelectionToPlay.SelectionObject is Artist) {
                        Artist Art = (SelectionToPlay.SelectionObject as Artist);
                        if (Art.Songs.Count != 0) {
                            MediaPlayer.Play(Art.Songs);
                        }

                    } else if (SelectionToPlay.SelectionObject is Album) {
                        Album Alb = (SelectionToPlay.SelectionObject as Album);
                        if (Alb.Songs.Count != 0) {
                            MediaPlayer.Play(Alb.Songs);
                        }
                    } else if (SelectionToPlay.SelectionObject is Song) {
                        Song S = (SelectionToPlay.SelectionObject as Song);
                        MediaPlayer.Play(S);
                    }
                    
                } else {
                    // The path is cleared only when the root is already marked selected, and then
                    // the root is selected again, so the chooser always reopens at the first
                    // column.
                    if (_MediaLibraries.Selected){
                        _MediaLibraries.ClearSelected();
                    }
                    _MediaLibraries.Selected = true;
                    ChoosingMusicPos = Vector2.Zero;
                    ChoosingMusic = true;
                }
                
                
            }
            // N skips to the next track once per press, and only while music is not stopped.
            if (MediaPlayer.GameHasControl && CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.N) && PreviousKeyState.IsKeyUp(Microsoft.Xna.Framework.Input.Keys.N) 
                && MediaPlayer.State != MediaState.Stopped) {
                MediaPlayer.MoveNext();
            }
            if (MediaPlayer.GameHasControl && ChoosingMusic) {
                // Arrows scroll the chooser by 5 pixels per frame on either axis. Right makes X
                // more negative, which moves deeper into the tree.
                if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up)) {
                    ChoosingMusicPos.Y += 5f;
                }
                if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down)) {
                    ChoosingMusicPos.Y -= 5f;
                }
                if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Left)) {
                    ChoosingMusicPos.X += 5f;
                }
                if (CurrentKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Right)) {
                    ChoosingMusicPos.X -= 5f;
                }

                // Align masked area to the left
                if (-ChoosingMusicPos.X < _MediaLibraries.SelectedItems.Select((INarrowingSelection CS) => { return CS.Dimensions(_SmallMenuFont).X; }).Aggregate((float a, float n) => a + n) - _MediaLibraries.SelectedItems.Last().Dimensions(_SmallMenuFont).X && _MediaLibraries.SelectedItems.Count() > 1) {    
                    ChoosingMusicPos.Y = _MediaLibraries.SelectedItems.Reverse().Skip(1).First().Children.TakeWhile((INarrowingSelection NS) => { return !NS.Selected; }).Count() * -_SmallMenuFont.LineSpacing;
                    _MediaLibraries.SelectedItems.Last().Selected = false;
                    _MediaLibraries.SelectedItems.Last().SelectedChild = null;
                }
                // Align masked area to the right
                if (-ChoosingMusicPos.X > _MediaLibraries.SelectedItems.Select((INarrowingSelection CS) => { return CS.Dimensions(_SmallMenuFont).X; }).Aggregate((float a, float n) => a + n)) {
                    INarrowingSelection LastSelected = _MediaLibraries.SelectedItems.Last();
                    if (LastSelected.Children != null) {
                        int SelectionIndex = Math.Min(LastSelected.Children.Count() - 1, Math.Max((int)(-ChoosingMusicPos.Y / _SmallMenuFont.LineSpacing + 0.5f), 0));
                        if (LastSelected.Children.Count() > 0) {
                            LastSelected.SelectedChild = LastSelected.Children.Skip(SelectionIndex).First();
                            LastSelected.Children.Skip(SelectionIndex).First().Selected = true;
                            ChoosingMusicPos.Y = 0f;
                        }
                    }
                }
            }                
            // Keeps zoom above a fixed positive floor, whichever input tried to shrink it this
            // frame.
            zoom = Math.Max(zoom, 4.003967e-005f);
            
            // Saved after all keyboard checks so the next frame can detect new presses.
            PreviousKeyState = CurrentKeyState;
            
            base.Update(gameTime);
        }

        /// <summary>
        /// Draws the fractal into the buffer, then the swatch, help text and chooser on top. It
        /// then resets to the back buffer and stretches the buffer over the viewport. Every overlay
        /// is drawn before the render-target reset, so it is scaled together with the fractal.
        /// </summary>
        protected override void Draw(GameTime gameTime) {
            // Height over width, so a 1000 x 562 viewport gives 0.562. The shaders receive it as
            // Aspect.
            float Aspect = (float)GraphicsDevice.Viewport.Height / GraphicsDevice.Viewport.Width;

            if (MandelBrot) {
                // All parameters are pushed every frame because Update may have changed any of
                // them. The Mandelbrot renderer is not given CCoord.
                fractalMandelBrotRenderer.GetParameter("Colour").SetValue(FractalColour);
                fractalMandelBrotRenderer.GetParameter("ColourScale").SetValue(FractalColourScale);
                fractalMandelBrotRenderer.GetParameter("Pan").SetValue(pan);
                fractalMandelBrotRenderer.GetParameter("Zoom").SetValue(zoom);
                fractalMandelBrotRenderer.GetParameter("Aspect").SetValue(Aspect);
                fractalMandelBrotRenderer.GetParameter("ZPower").SetValue(Power);
                
                fractalMandelBrotRenderer.Draw(true); //draw to RenderBuffer not screen
            } else {
                // The Julia renderer also needs CCoord, the constant that I, J, K, L and Y plus
                // the stick move.
                fractalJuliaRenderer.GetParameter("Colour").SetValue(FractalColour);
                fractalJuliaRenderer.GetParameter("ColourScale").SetValue(FractalColourScale);

                fractalJuliaRenderer.GetParameter("Pan").SetValue(pan);
                fractalJuliaRenderer.GetParameter("Zoom").SetValue(zoom);
                fractalJuliaRenderer.GetParameter("Aspect").SetValue(Aspect);
                fractalJuliaRenderer.GetParameter("ZPower").SetValue(Power);
                fractalJuliaRenderer.GetParameter("CCoord").SetValue(CCoord);
                
                fractalJuliaRenderer.Draw(true); //draw to RenderBuffer not screen
            }



            // The wheel is centred in the viewport using integer division and fades with the
            // swatch timer: 100 ms remaining out of 200 gives half opacity. The target image is
            // centred on the sampled pixel.
            if (ColourSwatchDisplayTime > 0) {
                Vector2 TheDrawPositionOfWheel = new Vector2((GraphicsDevice.Viewport.Width - ColourWheelTexture.Width) / 2, (GraphicsDevice.Viewport.Height - ColourWheelTexture.Height) / 2);
                spriteBatch.Begin();
                spriteBatch.Draw(ColourWheelTexture, TheDrawPositionOfWheel, Color.White * ((float)ColourSwatchDisplayTime / ColourSwatchDisplayTimeMax));
                spriteBatch.Draw(TargetTexture, TheDrawPositionOfWheel + ColourWheelSamplePosition - new Vector2(TargetTexture.Width / 2, TargetTexture.Height / 2), Color.White * ((float)ColourSwatchDisplayTime / ColourSwatchDisplayTimeMax));
                spriteBatch.End();
            }
            // Shows the gamepad controls, with button glyphs taken from Program.GetButtonString.
            // Two lines add a note in trial mode. Each line is centred horizontally, placed one
            // small-font line below the previous one, starting half a header line below the
            // header. It is drawn as a black copy 2 pixels down and right with a white copy on
            // top, both faded by the controls timer.
            if (ControlsDisplayTime > 0) {
                string Header = "Fractalus";
                string[] ControlsToDisplayArray = new string[] { 
                    Program.GetButtonString(_SmallFontWithGamepad, ButtonShowControls) + " = Show This Screen",
                    Program.GetButtonString(_SmallFontWithGamepad, ButtonPanStick) + " = Move",
                    Program.GetButtonString(_SmallFontWithGamepad, ButtonZoomIn) + "/" + Program.GetButtonString(_SmallFontWithGamepad, ButtonZoomOut) + " = Zoom In/Out",
                    Program.GetButtonString(_SmallFontWithGamepad, ButtonCCoord) + " + " + Program.GetButtonString(_SmallFontWithGamepad, ButtonCCoordStick) + " = Change Julia Set Coordinate" + (Guide.IsTrialMode ? " (Full Game Only)" : ""),
                    Program.GetButtonString(_SmallFontWithGamepad, ButtonFractalToggle) + " = Switch Fractals" + (Guide.IsTrialMode ? " (Full Game Only)" : ""),
                    Program.GetButtonString(_SmallFontWithGamepad, ButtonChooseMusicTrigger) + " = Choose Music",
                    Program.GetButtonString(_SmallFontWithGamepad, ButtonNextTrack) + " = Next Track",
                    Program.GetButtonString(_SmallFontWithGamepad, Buttons.RightStick ) + " = Choose Base Color",
                    Program.GetButtonString(_SmallFontWithGamepad, ButtonRedColourScale ) + "/" + Program.GetButtonString(_SmallFontWithGamepad, ButtonGreenColourScale ) + "/" + Program.GetButtonString(_SmallFontWithGamepad, ButtonBlueColourScale ) + " + " + Program.GetButtonString(_SmallFontWithGamepad, ButtonColourScaleStick ) + " = Change R/G/B Coloring"
                };

                // The header is centred and shifted by TextOffset, so it scrolls together with the
                // lines below it.
                Vector2 HeaderBounds = _MenuFont.MeasureString(Header);
                Vector2 HeaderPosition = new Vector2((GraphicsDevice.Viewport.Width - HeaderBounds.X) / 2, GraphicsDevice.Viewport.TitleSafeArea.Top + TextOffset);
                
                spriteBatch.Begin();
                spriteBatch.DrawString(_MenuFont, Header, new Vector2(HeaderPosition.X, HeaderPosition.Y), Color.Black);
                spriteBatch.DrawString(_MenuFont, Header, HeaderPosition, Color.White);
                float height = HeaderPosition.Y + _MenuFont.LineSpacing / 2;
                
                foreach (string s in ControlsToDisplayArray) {
                    height += _SmallFontWithGamepad.LineSpacing;
                    Vector2 Bounds = _SmallFontWithGamepad.MeasureString(s);
                    Vector2 b = new Vector2((GraphicsDevice.Viewport.Width - Bounds.X) / 2, height);
                    spriteBatch.DrawString(_SmallFontWithGamepad, s, new Vector2(b.X + 2, b.Y + 2), Color.Black * ((float)ControlsDisplayTime / ControlsDisplayMaxTime));
                    spriteBatch.DrawString(_SmallFontWithGamepad, s, b, Color.White * ((float)ControlsDisplayTime / ControlsDisplayMaxTime));
                }
                spriteBatch.End();
            }
            // The intro screen uses the same layout, shadowing and fade as the controls screen,
            // driven by its own timer and line list. Both share TextOffset.
            if (IntroTextDisplayTime > 0) {
                string Header = "Fractalus";
                string[] ControlsToDisplayArray = new string[]{
                    "Press " + Program.GetButtonString(_SmallFontWithGamepad, ButtonShowControls) + " to show the controls",
                    "Scroll this and the controls screen with " + Program.GetButtonString(_SmallFontWithGamepad, ButtonPanStick),
                    "Fractalus will react to music you play",
                    "within this game, but not from music",
                    "started from the Xbox Guide.",
                    "Use " + Program.GetButtonString(_SmallFontWithGamepad, ButtonChooseMusicTrigger) + " to show your", 
                    "music library and to select your music.",
                    "Move your selection with " + Program.GetButtonString(_SmallFontWithGamepad, ButtonChooseMusic),
                    "You can choose to play individual songs,",
                    "albums, playlists etc. just press " + Program.GetButtonString(_SmallFontWithGamepad, ButtonChooseMusicTrigger) + " again.",
                    "Note: Loading your music library can take while;",
                    "several minutes if you have a large collection",
                    "of music on your network."
                };

                Vector2 HeaderBounds = _MenuFont.MeasureString(Header);
                Vector2 HeaderPosition = new Vector2((GraphicsDevice.Viewport.Width - HeaderBounds.X) / 2, GraphicsDevice.Viewport.TitleSafeArea.Top + TextOffset);

                spriteBatch.Begin();
                spriteBatch.DrawString(_MenuFont, Header, new Vector2(HeaderPosition.X, HeaderPosition.Y), Color.Black);
                spriteBatch.DrawString(_MenuFont, Header, HeaderPosition, Color.White);
                float height = HeaderPosition.Y + _MenuFont.LineSpacing / 2;

                foreach (string s in ControlsToDisplayArray) {
                    height += _SmallFontWithGamepad.LineSpacing;
                    Vector2 Bounds = _SmallFontWithGamepad.MeasureString(s);
                    Vector2 b = new Vector2((GraphicsDevice.Viewport.Width - Bounds.X) / 2, height);
                    spriteBatch.DrawString(_SmallFontWithGamepad, s, new Vector2(b.X + 2, b.Y + 2), Color.Black * ((float)IntroTextDisplayTime / IntroTextDisplayMaxTime));
                    spriteBatch.DrawString(_SmallFontWithGamepad, s, b, Color.White * ((float)IntroTextDisplayTime / IntroTextDisplayMaxTime));
                }
                spriteBatch.End();
            }

            // Instruction lines start at one sixth of the buffer height. The chooser tree is drawn
            // from half the height, shifted sideways by ChoosingMusicPos.X, with
            // ChoosingMusicPos.Y passed on as the vertical scroll of its lists.
            if (ChoosingMusic) {
                spriteBatch.Begin();

                DrawShadowedString(spriteBatch, _SmallFontWithGamepad, "Use " + Program.GetButtonString(_SmallFontWithGamepad, ButtonSelectMusic) + "and " + Program.GetButtonString(_SmallFontWithGamepad, ButtonDeSelectMusic) + "to navigate forward and back", new Vector2(MusicSelectionIndent, bufferTexture.Height / 6), 1f);
                DrawShadowedString(spriteBatch, _SmallFontWithGamepad, "and " + Program.GetButtonString(_SmallFontWithGamepad, ButtonChooseMusicTrigger) + " to play music.", new Vector2(MusicSelectionIndent, bufferTexture.Height / 6 + _SmallFontWithGamepad.LineSpacing + 5), 1f);

                _MediaLibraries.Draw(spriteBatch, _SmallMenuFont, new Vector2(MusicSelectionIndent + ChoosingMusicPos.X, bufferTexture.Height / 2), ChoosingMusicPos.Y);

                spriteBatch.End();
            }

            // Reset to screen rendering, then do a fullscreen blit
            GraphicsDevice.SetRenderTarget(null);
            spriteBatch.Begin();

            spriteBatch.Draw(bufferTexture, GraphicsDevice.Viewport.Bounds, Color.White);

            spriteBatch.End();

            base.Draw(gameTime);
        }




        /// <summary>
        /// Draws text twice: a black copy 2 pixels down and to the right, then a white copy on top.
        /// Both are scaled by alpha, where 1 means fully opaque.
        /// </summary>
        void DrawShadowedString(SpriteBatch spriteBatch, SpriteFont spriteFont, string text, Vector2 position, float alpha) {
            spriteBatch.DrawString(spriteFont, text, new Vector2(position.X + 2, position.Y + 2), Color.Black * alpha);
            spriteBatch.DrawString(spriteFont, text, position, Color.White * alpha);
        }

    }
}
