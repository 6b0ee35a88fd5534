/*
 * Holds a model in memory (parts with their materials, collision triangles, bones, animation
 * clips, locators and rigid-body spheres) and writes it for the game's SolleviaModelReader.
 * Builders such as Blocks fill a ModelData, often through AddBox, and then call ModelWriter.Write,
 * which writes each part's vertex buffer, index buffer, effect and bounds, then the remaining
 * model data, in one fixed order. TextureWriter turns an Image into a Texture2D asset, either on
 * its own or embedded inside another asset through WriteData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SolleviaContent
{
    /// <summary>
    /// A part's effect: a BasicEffect (Effect == null) with an optional texture and diffuse colour,
    /// or an EffectMaterial that references an effect asset such as "Shaders/ModelShader", with
    /// its Texture parameter set to the Texture asset, or else to one texel of DiffuseColor.
    /// </summary>
    class Material
    {
        public string Effect;
        public string Texture;
        /// <summary>
        /// White by default, so a textured BasicEffect part shows its texture unchanged and an
        /// EffectMaterial part without a texture gets a white texel.
        /// </summary>
        public Vector3 DiffuseColor = Vector3.One;
    }

    /// <summary>
    /// One drawable part. BoneIndices, when set, holds one bone per vertex (rigid skinning).
    /// </summary>
    class MeshPart
    {
        public List<VertexPositionNormalTexture> Vertices = new List<VertexPositionNormalTexture>();
        public List<ushort> Indices = new List<ushort>();
        /// <summary>
        /// When not null it must hold exactly one entry per vertex; AddBox appends to it in step
        /// with Vertices.
        /// </summary>
        public List<byte> BoneIndices;
        public Material Material = new Material();
    }

    class BoneData
    {
        public string Name;
        /// <summary>
        /// -1 marks a root; otherwise this is the parent's index, which must be lower than this
        /// bone's, since Write builds absolute poses in list order.
        /// </summary>
        public int Parent = -1;
        public Matrix BindPose = Matrix.Identity;
    }

    class ClipData
    {
        public TimeSpan Duration;
        /// <summary>Keyframes per bone index; a missing or empty list leaves the bone in its bind pose.</summary>
        public List<List<KeyValuePair<TimeSpan, Matrix>>> Channels = new List<List<KeyValuePair<TimeSpan, Matrix>>>();
        public List<KeyValuePair<TimeSpan, Matrix>> Movement = new List<KeyValuePair<TimeSpan, Matrix>>();
    }

    class ModelData
    {
        public List<MeshPart> Parts = new List<MeshPart>();
        /// <summary>World collision triangles, three points each.</summary>
        public List<Vector3> CollisionTriangles = new List<Vector3>();
        public List<BoneData> Bones = new List<BoneData>();
        public Dictionary<string, ClipData> Clips = new Dictionary<string, ClipData>();
        public Dictionary<string, Matrix> Locators = new Dictionary<string, Matrix>();
        public Dictionary<string, BoundingSphere> RigidBodies = new Dictionary<string, BoundingSphere>();
    }

    static class ModelWriter
    {
        /// <summary>Writes Content/&lt;assetName&gt;.xnb for the game's SolleviaModelReader.</summary>
        public static void Write(string contentDir, string assetName, ModelData model)
        {
            var xnb = new Xnb("Sollevia.SolleviaModelReader, Sollevia");
            BinaryWriter w = xnb.W;
            BoundingBox? modelBox = null;

            w.Write(model.Parts.Count);
            foreach (MeshPart part in model.Parts)
            {
                bool skinned = part.BoneIndices != null;
                // 32 bytes hold position, normal and UV; skinned vertices add 4 bytes of blend
                // indices and 16 of weights, making 52.
                int stride = skinned ? 52 : 32;
                xnb.Type(Xnb.Reader + "VertexBufferReader");
                xnb.Id(Xnb.Reader + "VertexDeclarationReader");
                w.Write(stride);
                w.Write(skinned ? 5 : 3);
                WriteElement(w, 0, 2, 0);   // Vector3 Position
                WriteElement(w, 12, 2, 3);  // Vector3 Normal
                WriteElement(w, 24, 1, 2);  // Vector2 TextureCoordinate
                if (skinned)
                {
                    WriteElement(w, 32, 5, 6);  // Byte4 BlendIndices
                    WriteElement(w, 36, 3, 7);  // Vector4 BlendWeight
                }
                w.Write((uint)part.Vertices.Count);
                for (int i = 0; i < part.Vertices.Count; i++)
                {
                    VertexPositionNormalTexture v = part.Vertices[i];
                    xnb.Write(v.Position);
                    xnb.Write(v.Normal);
                    w.Write(v.TextureCoordinate.X);
                    w.Write(v.TextureCoordinate.Y);
                    if (skinned)
                    {
                        // Only the first blend index is used and its weight is 1, so every vertex
                        // follows its one bone fully.
                        w.Write(new byte[] { part.BoneIndices[i], 0, 0, 0 });
                        w.Write(1f); w.Write(0f); w.Write(0f); w.Write(0f);
                    }
                }

                xnb.Type(Xnb.Reader + "IndexBufferReader");
                // true marks 16-bit indices; the size is in bytes, two per index.
                w.Write(true);
                w.Write(part.Indices.Count * 2);
                foreach (ushort index in part.Indices)
                    w.Write(index);

                Material material = part.Material;
                string relative = "";
                // References resolve from the referencing asset's folder, so one "../" is added
                // per folder level: "Blocks/Desert/ground" has three segments and gets "../../",
                // reaching the content root.
                for (int i = assetName.Split('/').Length; i > 1; i--)
                    relative += "../";
                if (material.Effect == null)
                {
                    xnb.Shared(Xnb.Reader + "BasicEffectReader", x =>
                    {
                        x.W.Write(material.Texture == null ? "" : relative + material.Texture);
                        x.Write(material.DiffuseColor);
                        // Emissive and specular are black, specular power 16, alpha 1, and vertex
                        // colours are off.
                        x.Write(Vector3.Zero);
                        x.Write(Vector3.Zero);
                        x.W.Write(16f);
                        x.W.Write(1f);
                        x.W.Write(false);
                    });
                }
                else
                {
                    xnb.Shared(Xnb.Reader + "EffectMaterialReader", x =>
                    {
                        x.W.Write(relative + material.Effect);
                        // The dictionary holds one entry; without a texture asset the texel is
                        // embedded in this file instead of referenced.
                        x.Type(Xnb.Reader + "DictionaryReader`2[[System.String, mscorlib],[System.Object, mscorlib]]");
                        x.W.Write(1);
                        x.Type(Xnb.Reader + "StringReader");
                        x.W.Write("Texture");
                        if (material.Texture != null)
                        {
                            x.Type(Xnb.Reader + "ExternalReferenceReader");
                            x.W.Write(relative + material.Texture);
                        }
                        else
                        {
                            x.Type(Xnb.Reader + "Texture2DReader");
                            TextureWriter.WriteData(x.W, new Image(1, 1, new Color(material.DiffuseColor)));
                        }
                    });
                }

                // The part box comes from the final vertex positions, and the merged box over all
                // parts is written at the end; a model with no parts gets a zero box there.
                BoundingBox box = BoundingBox.CreateFromPoints(part.Vertices.ConvertAll(v => v.Position));
                modelBox = modelBox.HasValue ? BoundingBox.CreateMerged(modelBox.Value, box) : box;
                xnb.Type(Xnb.Reader + "BoundingBoxReader");
                xnb.Write(box.Min);
                xnb.Write(box.Max);
            }

            // Triangle count, then every point, so CollisionTriangles must hold a multiple of
            // three points.
            w.Write(model.CollisionTriangles.Count / 3);
            foreach (Vector3 point in model.CollisionTriangles)
                xnb.Write(point);

            w.Write(model.Bones.Count);
            Matrix[] absolute = new Matrix[model.Bones.Count];
            for (int i = 0; i < model.Bones.Count; i++)
            {
                BoneData bone = model.Bones[i];
                // The absolute pose is local times parent absolute, XNA's row-vector order: a
                // child at (0, 2, 0) under a parent at (1, 0, 0) ends at (1, 2, 0). Its inverse,
                // written after the bind pose, takes model space back to bone space.
                absolute[i] = bone.Parent < 0 ? bone.BindPose : bone.BindPose * absolute[bone.Parent];
                xnb.Write(bone.BindPose);
                xnb.Write(Matrix.Invert(absolute[i]));
                w.Write(bone.Parent);
                w.Write(bone.Name);
            }

            xnb.Type(Xnb.Reader + "DictionaryReader`2[[System.String, mscorlib],[Sollevia.AnimationClip, Sollevia]]");
            w.Write(model.Clips.Count);
            foreach (var clip in model.Clips)
            {
                xnb.Type(Xnb.Reader + "StringReader");
                w.Write(clip.Key);
                xnb.Type("Sollevia.AnimationClipReader, Sollevia");
                xnb.Type(Xnb.Reader + "TimeSpanReader");
                w.Write(clip.Value.Duration.Ticks);
                xnb.Type(Xnb.Reader + "ListReader`1[[System.Collections.Generic.List`1[[Sollevia.Keyframe, Sollevia]], mscorlib]]");
                w.Write(clip.Value.Channels.Count);
                foreach (var channel in clip.Value.Channels)
                    WriteKeyframes(xnb, channel ?? new List<KeyValuePair<TimeSpan, Matrix>>());
                WriteKeyframes(xnb, clip.Value.Movement);
            }

            // Locators and then rigid bodies follow as string-keyed dictionaries, of matrices and
            // of centre-radius spheres.
            xnb.Type(Xnb.Reader + "DictionaryReader`2[[System.String, mscorlib],[Microsoft.Xna.Framework.Matrix" + Xnb.Xna);
            xnb.Id(Xnb.Reader + "MatrixReader");
            w.Write(model.Locators.Count);
            foreach (var locator in model.Locators)
            {
                xnb.Type(Xnb.Reader + "StringReader");
                w.Write(locator.Key);
                xnb.Write(locator.Value);
            }

            xnb.Type(Xnb.Reader + "DictionaryReader`2[[System.String, mscorlib],[Microsoft.Xna.Framework.BoundingSphere" + Xnb.Xna);
            xnb.Id(Xnb.Reader + "BoundingSphereReader");
            w.Write(model.RigidBodies.Count);
            foreach (var body in model.RigidBodies)
            {
                xnb.Type(Xnb.Reader + "StringReader");
                w.Write(body.Key);
                xnb.Write(body.Value.Center);
                w.Write(body.Value.Radius);
            }

            xnb.Type(Xnb.Reader + "BoundingBoxReader");
            xnb.Write(modelBox.HasValue ? modelBox.Value.Min : Vector3.Zero);
            xnb.Write(modelBox.HasValue ? modelBox.Value.Max : Vector3.Zero);
            xnb.Save(contentDir, assetName);
        }

        static void WriteElement(BinaryWriter w, int offset, int format, int usage)
        {
            w.Write(offset);
            w.Write(format);
            w.Write(usage);
            w.Write(0);
        }

        static void WriteKeyframes(Xnb xnb, List<KeyValuePair<TimeSpan, Matrix>> keyframes)
        {
            xnb.Type(Xnb.Reader + "ListReader`1[[Sollevia.Keyframe, Sollevia]]");
            // Each keyframe is its time in ticks followed by its matrix.
            xnb.Id("Sollevia.KeyframeReader, Sollevia");
            xnb.W.Write(keyframes.Count);
            foreach (var keyframe in keyframes)
            {
                xnb.Type(Xnb.Reader + "TimeSpanReader");
                xnb.W.Write(keyframe.Key.Ticks);
                xnb.Type(Xnb.Reader + "MatrixReader");
                xnb.Write(keyframe.Value);
            }
        }

        /// <summary>Adds an axis-aligned box (outward normals, UVs 0..1 per face) to a part.</summary>
        public static void AddBox(MeshPart part, Vector3 min, Vector3 max)
        {
            AddBox(part, min, max, Matrix.Identity, 0);
        }

        /// <summary>Adds a box placed by transform; with BoneIndices set, its vertices follow bone.</summary>
        public static void AddBox(MeshPart part, Vector3 min, Vector3 max, Matrix transform, byte bone)
        {
            // Every face gets its own four vertices, so normals and UVs stay per face and corners
            // are never shared between faces.
            Vector3[] normals = { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ };
            foreach (Vector3 n in normals)
            {
                // Two axes across the face, chosen so that u x v points along the normal.
                Vector3 u = new Vector3(n.Y, n.Z, n.X);
                // u is a cyclic shuffle of n's components and so lies along another axis: for n =
                // +X, u = +Z and v = n × u = -Y, giving u × v = +X.
                Vector3 v = Vector3.Cross(n, u);
                // The face centre is the box centre pushed out along n by half the extent;
                // multiplying by half component-wise below scales u and v to the box's half size
                // on their axes.
                Vector3 centre = (min + max) / 2 + (max - min) / 2 * n;
                Vector3 half = (max - min) / 2;
                // Indices are 16-bit, so a part has to stay under 65536 vertices.
                ushort first = (ushort)part.Vertices.Count;
                for (int corner = 0; corner < 4; corner++)
                {
                    // In (a, b) corners 0 to 3 are (-1,-1), (1,-1), (1,1), (-1,1),
                    // counter-clockwise about n; the UVs map a = -1 and b = 1 to 0, so corner 0
                    // gets (0, 1) and corner 2 gets (1, 0).
                    float a = corner == 1 || corner == 2 ? 1 : -1;
                    float b = corner >= 2 ? 1 : -1;
                    Vector3 p = centre + a * u * half + b * v * half;
                    // Positions take the full transform and normals only its rotation and scale,
                    // then are renormalised.
                    part.Vertices.Add(new VertexPositionNormalTexture(Vector3.Transform(p, transform),
                        Vector3.Normalize(Vector3.TransformNormal(n, transform)), new Vector2((a + 1) / 2, (1 - b) / 2)));
                    // The bone index is recorded only for skinned parts; otherwise bone has no
                    // effect.
                    if (part.BoneIndices != null)
                        part.BoneIndices.Add(bone);
                }
                // Triangles (0, 2, 1) and (0, 3, 2) reverse the corners' order, so seen from
                // outside they wind clockwise, the front-facing order Blocks.AddFace also keeps.
                part.Indices.AddRange(new ushort[] { first, (ushort)(first + 2), (ushort)(first + 1), first, (ushort)(first + 3), (ushort)(first + 2) });
            }
        }
    }

    static class TextureWriter
    {
        /// <summary>Writes Content/&lt;assetName&gt;.xnb as a Texture2D of one flat colour.</summary>
        public static void WriteSolid(string contentDir, string assetName, Color color, int width, int height)
        {
            Write(contentDir, assetName, new Image(width, height, color));
        }

        public static void Write(string contentDir, string assetName, Image image)
        {
            var xnb = new Xnb(Xnb.Reader + "Texture2DReader");
            WriteData(xnb.W, image);
            xnb.Save(contentDir, assetName);
        }

        /// <summary>One mip level of SurfaceFormat.Color, as Texture2DReader reads it.</summary>
        public static void WriteData(BinaryWriter w, Image image)
        {
            // Surface format 0 (Color), then width, height, one mip level and its size in bytes,
            // four per pixel.
            w.Write(0);
            w.Write(image.Width);
            w.Write(image.Height);
            w.Write(1);
            w.Write(image.Pixels.Length * 4);
            foreach (Color c in image.Pixels)
                w.Write(c.PackedValue);
        }
    }
}
