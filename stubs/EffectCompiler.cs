// Stand-in for MonoGame's effect compiler (mgfxc needs Wine and Windows DirectX, which these
// machines cannot have). It packs the trail effect's two GLSL 1.10 shaders and its parameter
// table into the compiled effect (MGFX 10, OpenGL) that MonoGame 3.8.3 loads, and writes it as
// the .xnb that ContentManager.Load<Effect> reads.
// Usage: dotnet run EffectCompiler.cs -- <vertex.glsl> <pixel.glsl> <out.xnb>
using System.Security.Cryptography;

// name, class (0 scalar, 1 vector, 2 matrix, 3 object), type (3 Single, 7 Texture2D), rows,
// columns, constant buffer (-1 none) and byte offset in it
var parameters = new (string Name, byte Class, byte Type, byte Rows, byte Columns, int Buffer, ushort Offset)[]
{
    ("World", 2, 3, 4, 4, 0, 0), ("View", 2, 3, 4, 4, 0, 64), ("Projection", 2, 3, 4, 4, 0, 128),
    ("TrailLength", 0, 3, 1, 1, 0, 192), ("SegmentLength", 0, 3, 1, 1, 0, 196),
    ("LeadDistance", 0, 3, 1, 1, 0, 200), ("UVFlip", 0, 3, 1, 1, 0, 204),
    ("AddColor", 1, 3, 1, 4, 1, 0), ("TrailTexture", 3, 7, 0, 0, -1, 0),
};
var buffers = new (string Name, short Size)[] { ("vs_uniforms_vec4", 208), ("ps_uniforms_vec4", 16) };

var body = new MemoryStream();
var w = new BinaryWriter(body);

w.Write(buffers.Length);
for (int b = 0; b < buffers.Length; b++)
{
    w.Write(buffers[b].Name);
    w.Write(buffers[b].Size);
    var members = Enumerable.Range(0, parameters.Length).Where(i => parameters[i].Buffer == b).ToList();
    w.Write(members.Count);
    foreach (int i in members)
    {
        w.Write(i);
        w.Write(parameters[i].Offset);
    }
}

// shader 0: vertex, constant buffer 0, Position and TextureCoordinate attributes;
// shader 1: pixel, constant buffer 1, sampler ps_s0 on slot 0 from the texture parameter
w.Write(2);
foreach (bool vertex in new[] { true, false })
{
    byte[] glsl = File.ReadAllBytes(args[vertex ? 0 : 1]);
    w.Write(vertex);
    w.Write(glsl.Length);
    w.Write(glsl);
    if (vertex)
    {
        w.Write((byte)0);
        w.Write((byte)1); w.Write((byte)0);
        w.Write((byte)2);
        w.Write("vs_v0"); w.Write((byte)0); w.Write((byte)0); w.Write((short)0);
        w.Write("vs_v1"); w.Write((byte)2); w.Write((byte)0); w.Write((short)1);
    }
    else
    {
        w.Write((byte)1);
        w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); w.Write(false); w.Write("ps_s0"); w.Write((byte)(parameters.Length - 1));
        w.Write((byte)1); w.Write((byte)1);
        w.Write((byte)0);
    }
}

w.Write(parameters.Length);
foreach (var p in parameters)
{
    w.Write(p.Class); w.Write(p.Type); w.Write(p.Name); w.Write(""); w.Write(0);
    w.Write(p.Rows); w.Write(p.Columns); w.Write(0); w.Write(0);
    for (int i = 0; i < p.Rows * p.Columns; i++)
        w.Write(0f);
}

w.Write(1);
w.Write("Trail"); w.Write(0); w.Write(1);
w.Write("P0"); w.Write(0); w.Write(0); w.Write(1);
w.Write(false); w.Write(false); w.Write(false);
w.Write("MGFX"u8);

var mgfx = new MemoryStream();
var m = new BinaryWriter(mgfx);
m.Write("MGFX"u8);
m.Write((byte)10);
m.Write((byte)0);
m.Write(BitConverter.ToInt32(SHA256.HashData(body.ToArray())));
m.Write(body.ToArray());

var xnb = new MemoryStream();
var x = new BinaryWriter(xnb);
x.Write("XNBd"u8);
x.Write((byte)5);
x.Write((byte)0);
x.Write(0);
x.Write7BitEncodedInt(1);
x.Write("Microsoft.Xna.Framework.Content.EffectReader");
x.Write(0);
x.Write7BitEncodedInt(0);
x.Write7BitEncodedInt(1);
x.Write((int)mgfx.Length);
x.Write(mgfx.ToArray());
x.Seek(6, SeekOrigin.Begin);
x.Write((int)xnb.Length);

Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[2]))!);
File.WriteAllBytes(args[2], xnb.ToArray());
