// Stand-in for XNA's EffectAnnotation.GetValueString, which MonoGame lacks. MonoGame's effect
// loader keeps no annotation values (its techniques come with empty annotations), so there is no
// string to give back: this answers null, and EffectRenderer.SetEffectTechnique(pairs) then finds
// no technique by annotation. SetEffectTechnique(name) does not need it.
namespace Microsoft.Xna.Framework.Graphics
{
    public static class EffectAnnotationExtensions
    {
        public static string GetValueString(this EffectAnnotation annotation)
        {
            return null;
        }
    }
}
