// API SKELETON (owned by the content builder's author; bodies to be written).
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SolleviaContent
{
    /// <summary>
    /// A part's effect: a BasicEffect (Effect == null) with an optional texture and diffuse colour,
    /// or an EffectMaterial that references an effect asset such as "Shaders/ModelShader", with
    /// its Texture parameter set when Texture is given.
    /// </summary>
    class Material
    {
        public string Effect;
        public string Texture;
        public Vector3 DiffuseColor = Vector3.One;
    }

    /// <summary>
    /// One drawable part. BoneIndices, when set, holds one bone per vertex (rigid skinning).
    /// </summary>
    class MeshPart
    {
        public List<VertexPositionNormalTexture> Vertices = new List<VertexPositionNormalTexture>();
        public List<ushort> Indices = new List<ushort>();
        public List<byte> BoneIndices;
        public Material Material = new Material();
    }

    class BoneData
    {
        public string Name;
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
            throw new NotImplementedException();
        }

        /// <summary>Adds an axis-aligned box (outward normals, UVs 0..1 per face) to a part.</summary>
        public static void AddBox(MeshPart part, Vector3 min, Vector3 max)
        {
            throw new NotImplementedException();
        }
    }

    static class TextureWriter
    {
        /// <summary>Writes Content/&lt;assetName&gt;.xnb as a Texture2D of one flat colour.</summary>
        public static void WriteSolid(string contentDir, string assetName, Color color, int width, int height)
        {
            throw new NotImplementedException();
        }
    }
}
