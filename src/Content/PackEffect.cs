// A build step (an MSBuild inline task, see Fractalus.csproj): packs GLSL pixel shaders into the
// .xnb effects that MonoGame's OpenGL runtime loads with Content.Load<Effect>, each named by its
// item's EffectName, with its Define (if any) defined at the top of the shader. MonoGame's own
// effect compiler needs DirectX's HLSL compiler, which only Windows has, so the effects are written
// in GLSL and packed here. Each parameter is a line `#define Name ps_uniforms_vec4[slot].xyz`: its
// name, its 16-byte slot in the uniform array, and its size (the swizzle's length, 1 to 4 floats).
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

public class PackEffect : Task
{
    [Required]
    public ITaskItem[] Shaders { get; set; }

    [Required]
    public string OutputDirectory { get; set; }

    public override bool Execute()
    {
        foreach (ITaskItem Shader in Shaders)
        {
            string Name = Shader.GetMetadata("EffectName");
            string Define = Shader.GetMetadata("Define");
            string Glsl = (Define == string.Empty ? string.Empty : "#define " + Define + "\n") + File.ReadAllText(Shader.ItemSpec);
            MatchCollection Parameters = Regex.Matches(Glsl, @"^#define\s+(\w+)\s+ps_uniforms_vec4\[(\d+)\]\.([xyzw]+)", RegexOptions.Multiline);
            int Slots = int.Parse(Regex.Match(Glsl, @"uniform\s+vec4\s+ps_uniforms_vec4\[(\d+)\]").Groups[1].Value);

            var Effect = new MemoryStream();
            var W = new BinaryWriter(Effect);
            W.Write(Encoding.ASCII.GetBytes("MGFX"));
            W.Write((byte)10); // version
            W.Write((byte)0); // OpenGL
            W.Write(Fnv1a(Glsl)); // the runtime caches effects by this key

            // One constant buffer, the uniform array.
            W.Write(1);
            W.Write("ps_uniforms_vec4");
            W.Write((short)(Slots * 16));
            W.Write(Parameters.Count);
            for (int i = 0; i < Parameters.Count; i++)
            {
                W.Write(i);
                W.Write((ushort)(int.Parse(Parameters[i].Groups[2].Value) * 16));
            }

            // One pixel shader, with no samplers and no attributes, reading constant buffer 0.
            W.Write(1);
            W.Write(false);
            byte[] Source = Encoding.UTF8.GetBytes(Glsl);
            W.Write(Source.Length);
            W.Write(Source);
            W.Write((byte)0);
            W.Write((byte)1);
            W.Write((byte)0);
            W.Write((byte)0);

            W.Write(Parameters.Count);
            foreach (Match Parameter in Parameters)
            {
                int Columns = Parameter.Groups[3].Value.Length;
                W.Write((byte)(Columns == 1 ? 0 : 1)); // scalar or vector
                W.Write((byte)3); // single
                W.Write(Parameter.Groups[1].Value);
                W.Write(string.Empty); // semantic
                W.Write(0); // annotations
                W.Write((byte)1); // rows
                W.Write((byte)Columns);
                W.Write(0); // elements
                W.Write(0); // struct members
                for (int i = 0; i < Columns; i++)
                    W.Write(0f);
            }

            // One technique with one pass; vertex shader -1 keeps SpriteBatch's own.
            W.Write(1);
            W.Write(Name);
            W.Write(0);
            W.Write(1);
            W.Write("P0");
            W.Write(0);
            W.Write(-1);
            W.Write(0);
            W.Write(false); // no blend state
            W.Write(false); // no depth-stencil state
            W.Write(false); // no rasterizer state
            W.Write(Encoding.ASCII.GetBytes("MGFX"));
            W.Flush();

            var Xnb = new MemoryStream();
            var X = new BinaryWriter(Xnb);
            X.Write(Encoding.ASCII.GetBytes("XNBd"));
            X.Write((byte)5); // format version
            X.Write((byte)0); // not compressed
            X.Write(0); // file length, set below
            X.Write((byte)1); // one type reader
            X.Write("Microsoft.Xna.Framework.Content.EffectReader, MonoGame.Framework");
            X.Write(0);
            X.Write((byte)0); // no shared resources
            X.Write((byte)1); // the object, read by reader 1
            X.Write((int)Effect.Length);
            X.Write(Effect.ToArray());
            X.Seek(6, SeekOrigin.Begin);
            X.Write((int)Xnb.Length);

            Directory.CreateDirectory(OutputDirectory);
            File.WriteAllBytes(Path.Combine(OutputDirectory, Name + ".xnb"), Xnb.ToArray());
            Log.LogMessage(MessageImportance.Normal, "Packed effect " + Name);
        }
        return true;
    }

    private static int Fnv1a(string Text)
    {
        uint Hash = 2166136261;
        foreach (char C in Text)
            Hash = (Hash ^ C) * 16777619;
        return (int)Hash;
    }
}
