/*
 * Runs a single full-screen shader pass. A content-loaded Effect is applied through a SpriteBatch
 * to stretch a source texture over the output render targets, or over the back buffer when none
 * are defined. LoadContent must run before SetEffectTechnique, GetParameter or Draw, because it
 * loads the effect and fills the parameter table those methods read. Before a draw, a caller picks
 * outputs with DefineOutputs, names input textures with AddInput and sets the source with
 * SetSourceTexture. Draw then binds the targets, pushes every named input into the matching effect
 * parameter, optionally clears, and draws one quad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Fractalus
{
    public class EffectRenderer : GameComponent
    {
        protected Texture2D _SourceTexture;
        private BlendState _BlendState;
        private SamplerState _SamplerState;
        private Color? _ClearColour;

        private RenderTarget2D[] _OutputRenderTargets;
        private RenderTargetBinding[] _OutputRenderTargetBindings;
        private Effect _ShaderEffect;
        private string _ShaderEffectLocation;
        private Matrix? _ShaderEffectMatrix;
        private SpriteBatch _SpriteBatch;

        GraphicsDevice _GraphicsDevice { get { return Game.GraphicsDevice; } }
        protected RenderTarget2D[] GetRenderOutputTargets { get { return _OutputRenderTargets; } }

        Dictionary<string, Texture2D> _InputTextures = new Dictionary<string, Texture2D>();
        Dictionary<string, EffectParameter> _EffectParameters = new Dictionary<string, EffectParameter>();

        private void SetRenderTargets()
        {
            _GraphicsDevice.SetRenderTargets(_OutputRenderTargetBindings);
        }

        public EffectRenderer(Game game, string ShaderEffectLocation, SpriteBatch SpriteBatch, BlendState BlendState, SamplerState SamplerState, Matrix? MatrixTransform, Color? ClearColour = null) :
            base(game)
        {
            if (MatrixTransform == null)
            {
                // With no transform given, this maps pixel coordinates to clip space with y
                // pointing down: on an 800 by 600 viewport, (0,0) lands at the top-left (-1,1) and
                // (800,600) at the bottom-right (1,-1).
                Matrix ScreenProjection = Matrix.CreateOrthographicOffCenter(0, game.GraphicsDevice.Viewport.Width, game.GraphicsDevice.Viewport.Height, 0, 0, 1);
                Matrix HalfPixelOffset = Matrix.CreateTranslation(-0.5f, -0.5f, 0);

                // XNA applies the left matrix first, so each vertex is shifted half a pixel up and
                // left before projection, which lines texel centres up with pixel centres.
                MatrixTransform = HalfPixelOffset * ScreenProjection;
            }

            _ShaderEffectMatrix = MatrixTransform;
            _ShaderEffectLocation = ShaderEffectLocation;
            _ClearColour = ClearColour;
            _SpriteBatch = SpriteBatch;
            _BlendState = BlendState;
            _SamplerState = SamplerState;
        }

        public virtual void LoadContent(Microsoft.Xna.Framework.Content.ContentManager Content)
        {
            _ShaderEffect = Content.Load<Effect>(_ShaderEffectLocation);

            // The stored matrix is written only when the shader declares a matrix-class
            // MatrixTransform, so a shader without one still loads.
            if (_ShaderEffect.Parameters["MatrixTransform"] != null && _ShaderEffect.Parameters["MatrixTransform"].ParameterClass == EffectParameterClass.Matrix && _ShaderEffectMatrix != null)
                _ShaderEffect.Parameters["MatrixTransform"].SetValue(_ShaderEffectMatrix.Value);

            // Every parameter is indexed by name for GetParameter. Calling LoadContent a second
            // time without UnloadContent in between would make Add throw on the repeated names.
            foreach (var Param in _ShaderEffect.Parameters)
            {
                _EffectParameters.Add(Param.Name, Param);
            }
        }
        public virtual void UnloadContent()
        {
            _EffectParameters.Clear();
            if (_ShaderEffect != null)
                _ShaderEffect.Dispose();
        }

        public void SetSourceTexture(Texture2D SourceTexture)
        {
            _SourceTexture = SourceTexture;
        }

        public void DefineOutputs(params RenderTarget2D[] RenderTargets)
        {
            _OutputRenderTargets = RenderTargets;

            // A null array or a null first target sends drawing to the back buffer: Draw then
            // unbinds targets and sizes the quad to the viewport.
            if (_OutputRenderTargets == null || _OutputRenderTargets[0] == null)
            {
                _OutputRenderTargets = null;
                _OutputRenderTargetBindings = null;
                return;
            }

            // The bindings are built once here, so Draw can hand them straight to the device.
            _OutputRenderTargetBindings = _OutputRenderTargets.Select(RT => new RenderTargetBinding(RT)).ToArray();
        }

        public void ClearInputTextures()
        {
            _InputTextures.Clear();
        }
        public void AddInput(string InputName, Texture2D Texture)
        {
            // Names must match texture parameters in the effect, because Draw looks them up there.
            // Adding a name twice throws, so call ClearInputTextures before rebinding.
            _InputTextures.Add(InputName, Texture);
        }

        public void SetEffectTechnique(string TechniqueName)
        {
            _ShaderEffect.CurrentTechnique = _ShaderEffect.Techniques[TechniqueName];
        }
        public void SetEffectTechnique(string VariableName, string VariableValue)
        {
            SetEffectTechnique(new[] { new KeyValuePair<string, string>(VariableName, VariableValue) });
        }

        public void SetEffectTechnique(IEnumerable<KeyValuePair<string, string>> VariableNamesAndValues)
        {
            // A technique qualifies only if it carries every given key as a string annotation
            // whose value equals the given value. SingleOrDefault throws when more than one
            // technique qualifies; the case where none qualifies is reported by the exception
            // below.
            EffectTechnique Technique = _ShaderEffect.Techniques.Where(t =>
                VariableNamesAndValues.All(VNAV => t.Annotations[VNAV.Key] != null) &&
                VariableNamesAndValues.All(VNAV => t.Annotations[VNAV.Key].ParameterType == EffectParameterType.String) &&
                VariableNamesAndValues.All(VNAV => t.Annotations[VNAV.Key].GetValueString() == VNAV.Value)
            ).SingleOrDefault();

            if (Technique == null)
                throw new InvalidOperationException("Could not find a technique for the given variable name and variable value");

            _ShaderEffect.CurrentTechnique = Technique;
        }

        /// <summary>
        /// Only plain parameters are handed out. This class writes texture parameters itself from
        /// the AddInput entries during Draw, and writes MatrixTransform during LoadContent.
        /// </summary>
        public virtual EffectParameter GetParameter(string ParameterName)
        {
            if (!_EffectParameters.ContainsKey(ParameterName))
                throw new InvalidOperationException("Parameter doesn't exist.");
            if (_EffectParameters[ParameterName].ParameterType == EffectParameterType.Texture)
                throw new InvalidOperationException("Texture parameters are managed by this class.");
            if (string.Compare(ParameterName, "MatrixTransform") == 0)
                throw new InvalidOperationException("The matrix transform parameter is managed by this class.");

            return _EffectParameters[ParameterName];
        }

        public virtual void Draw(bool SetRenderTarget)
        {
            // With false, drawing goes to whatever target the caller left bound.
            if (SetRenderTarget)
            {
                if (_OutputRenderTargetBindings != null && _OutputRenderTargetBindings.Length > 0)
                    _GraphicsDevice.SetRenderTargets(_OutputRenderTargetBindings);
                else
                    _GraphicsDevice.SetRenderTarget(null);
            }

            foreach (var TextureKey in _InputTextures.Keys)
            {
                _ShaderEffect.Parameters[TextureKey].SetValue(_InputTextures[TextureKey]);
            }

            // The clear hits whichever target is bound at this point, so with SetRenderTarget
            // false it clears the caller's target.
            if (_ClearColour != null)
                _GraphicsDevice.Clear(_ClearColour.Value);

            _SpriteBatch.Begin(SpriteSortMode.Deferred, _BlendState, _SamplerState, DepthStencilState.None, RasterizerState.CullNone, _ShaderEffect);
            // The source is stretched over the first output's full bounds, or over the viewport's
            // bounds, whatever the source's own size, and the effect runs on that one quad.
            _SpriteBatch.Draw(_SourceTexture, _OutputRenderTargets != null ? _OutputRenderTargets[0].Bounds : _GraphicsDevice.Viewport.Bounds, Color.White);
            _SpriteBatch.End();
        }
    }
}
