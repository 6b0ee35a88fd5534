/*
 * Holds a mesh as a list of drawable parts with vertex and index buffers, plus collision
 * triangles, bones, animation clips, locators, rigid-body spheres and a bounding box. One
 * constructor reads all of this from a content stream. Another merges several models, each with
 * its own transform, into fewer parts: it groups parts that can share a buffer, bakes each
 * transform into copied vertices and collision triangles, and rebases indices so every group
 * becomes one vertex buffer and one index buffer. Draw and DrawPart then issue one indexed draw
 * per effect pass for each part.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class SolleviaModel
    {
        /// <summary>
        /// Each entry is drawn with one call for each pass of its effect.
        /// </summary>
        List<ModelPart> modelParts = new List<ModelPart>();
        /// <summary>
        /// Triangles used for simple collision geometry; the merge constructor stores them already
        /// transformed into the merged space.
        /// </summary>
        List<Triangle> worldSimpleGeometry = new List<Triangle>();

        BoundingBox boundingBox;

        List<Bone> bones = new List<Bone>();
        Dictionary<string, AnimationClip> animationClips = new Dictionary<string, AnimationClip>();
        Dictionary<string, Matrix> locators = new Dictionary<string, Matrix>();
        Dictionary<string, BoundingSphere> rigidBodies = new Dictionary<string, BoundingSphere>();

        public List<ModelPart> ModelParts { get { return modelParts; } }
        public List<Triangle> WorldSimpleGeometry { get { return worldSimpleGeometry; } }
        public List<Bone> Bones { get { return bones; } }
        public Dictionary<string, AnimationClip> AnimationClips { get { return animationClips; } }
        public Dictionary<string, Matrix> Locators { get { return locators; } }
        public Dictionary<string, BoundingSphere> RigidBodies { get { return rigidBodies; } }

        public BoundingBox BoundingBox { get { return boundingBox; } }

        internal SolleviaModel()
        {
        }

        /// <summary>
        /// The reads must follow the order in which the content was written: parts, triangles,
        /// bones, animation clips, locators, rigid bodies, then the overall box.
        /// </summary>
        internal SolleviaModel(ContentReader input)
        {
            int modelPartsCount = input.ReadInt32();
            modelParts.Capacity = modelPartsCount;
            for (int i = 0; i < modelPartsCount; ++i)
            {
                ModelPart part = new ModelPart();
                part.VertexBuffer = input.ReadObject<VertexBuffer>();
                part.IndexBuffer = input.ReadObject<IndexBuffer>();
                // Shared resources are resolved later in the load, so the effect is assigned
                // through this callback and part.Effect can still be null right after this line.
                input.ReadSharedResource<Effect>((Effect value) => { part.Effect = value; });
                part.BoundingBox = input.ReadObject<BoundingBox>();
                modelParts.Add(part);
            }

            int worldGeometryCount = input.ReadInt32();
            for (int i = 0; i < worldGeometryCount; ++i)
            {
                Vector3 p1 = input.ReadVector3();
                Vector3 p2 = input.ReadVector3();
                Vector3 p3 = input.ReadVector3();

                worldSimpleGeometry.Add(new Triangle(p1, p2, p3));
            }

            // Each bone keeps both its bind pose and the inverse, and refers to its parent by an
            // index into this list.
            int boneCount = input.ReadInt32();
            bones.Capacity = boneCount;
            for (int i = 0; i < boneCount; ++i)
            {
                Bone bone;
                bone.bindPose = input.ReadMatrix();
                bone.inverseBindPose = input.ReadMatrix();
                bone.parentBone = input.ReadInt32();
                bone.name = input.ReadString();
                
                bones.Add(bone);
            }

            animationClips = input.ReadObject<Dictionary<string, AnimationClip>>();
            locators = input.ReadObject<Dictionary<string, Matrix>>();
            rigidBodies = input.ReadObject<Dictionary<string, BoundingSphere>>();
            boundingBox = input.ReadObject<BoundingBox>();
        }

        /// <summary>
        /// One batch in the merge: a target effect and vertex layout, plus every source part with
        /// the transform it will be drawn with.
        /// </summary>
        struct GroupedModelParts
        {
            public Effect Effect;
            public VertexDeclaration VertexDeclaration;
            public List<Pair<ModelPart, Matrix>> Parts;
        }

        /// <summary>
        /// Bones, animation clips, locators and rigid bodies are not copied, so the merged model
        /// has only parts, collision triangles and a bounding box.
        /// </summary>
        public SolleviaModel(List<Pair<SolleviaModel, Matrix>> modelsWithTransforms, bool preserveTextures)
        {
            List<GroupedModelParts> groupedModelParts = new List<GroupedModelParts>();

            for (int I = 0; I < modelsWithTransforms.Count; ++I)
            {
                SolleviaModel model = modelsWithTransforms[I].First;
                Matrix transform = modelsWithTransforms[I].Second;

                foreach (ModelPart part in model.modelParts)
                {
                    bool placed = false;
                    // The group is a struct copy, but Parts refers to the same list object, so Add
                    // reaches the group stored in groupedModelParts.
                    foreach (GroupedModelParts groupedPart in groupedModelParts)
                    {
                        // With preserveTextures false, every part after the first joins the first
                        // group, so all the geometry is merged into one part.
                        if (!preserveTextures || PartsCanBeBatched(part, groupedPart))
                        {
                            groupedPart.Parts.Add(new Pair<ModelPart,Matrix>(part, transform));
                            placed = true;
                            break;
                        }
                    }

                    if (!placed)
                    {
                        GroupedModelParts groupedPart;
                        // Preserving textures keeps each part's effect and vertex layout.
                        // Otherwise one plain effect is created and the layout is cut down to
                        // position and normal.
                        if (preserveTextures)
                        {
                            groupedPart.Effect = part.Effect.Clone();
                            // MonoGame's Clone drops texture values, so the texture is set again.
                            ((BasicEffect)groupedPart.Effect).Texture = ((BasicEffect)part.Effect).Texture;
                            groupedPart.VertexDeclaration = part.VertexBuffer.VertexDeclaration;
                        }
                        else
                        {
                            groupedPart.Effect = new BasicEffect(Game.Instance.GraphicsDevice);
                            groupedPart.VertexDeclaration = VertexPositionNormal.VertexDeclaration;
                        }

                        List<Pair<ModelPart,Matrix>> newParts = new List<Pair<ModelPart,Matrix>>();
                        newParts.Add(new Pair<ModelPart,Matrix>(part, transform));
                        groupedPart.Parts = newParts;

                        groupedModelParts.Add(groupedPart);
                    }
                }

                // Collision triangles are moved into the merged space with their model's
                // transform, so the merged model needs no further transform for collision.
                foreach (Triangle t in model.WorldSimpleGeometry)
                {
                    Triangle newTriangle = new Triangle(Vector3.Transform(t.P1, transform),
                                                        Vector3.Transform(t.P2, transform),
                                                        Vector3.Transform(t.P3, transform));
                    worldSimpleGeometry.Add(newTriangle);
                }
            }

            foreach (GroupedModelParts g in groupedModelParts)
            {
                BuildPart(g);
            }


            // The box is recomputed from the merged vertex buffers, which already include every
            // transform.
            CalculateBoundingBox();
        }

        /// <summary>
        /// Two parts share a group only when their vertex strides are equal and their effects
        /// reference the same texture object.
        /// </summary>
        private bool PartsCanBeBatched(ModelPart part, GroupedModelParts groupedPart)
        {
            if (part.VertexBuffer.VertexDeclaration.VertexStride != groupedPart.VertexDeclaration.VertexStride)
                return false; // incompatible vertex formats

            if (((BasicEffect)part.Effect).Texture != ((BasicEffect)groupedPart.Effect).Texture)
                return false; // different texturs

            return true;
        }

        private void BuildPart(GroupedModelParts groupedModelParts)
        {
            List<Pair<ModelPart,Matrix>> parts = groupedModelParts.Parts;
            ModelPart newPart = new ModelPart();
            newPart.Effect = groupedModelParts.Effect;

            // Totals across every part in the group set the sizes of the single combined vertex
            // buffer and index buffer.
            int numIndecis = 0;
            int numVertecis = 0;
            for (int i = 0; i < parts.Count; ++i)
            {
                numIndecis += parts[i].First.IndexBuffer.IndexCount;
                numVertecis += parts[i].First.VertexBuffer.VertexCount;
            }

            newPart.VertexBuffer = new VertexBuffer(Game.Instance.GraphicsDevice,
                                                    groupedModelParts.VertexDeclaration,
                                                    numVertecis, BufferUsage.None);

            // Sixteen-bit indices are used only while every vertex can be addressed; for example,
            // two parts of 40000 vertices each total 80000, which exceeds 65535, so 32-bit indices
            // are chosen.
            IndexElementSize indexElementSize = numVertecis > ushort.MaxValue ? 
                                                                IndexElementSize.ThirtyTwoBits :IndexElementSize.SixteenBits;
            
            newPart.IndexBuffer = new IndexBuffer(Game.Instance.GraphicsDevice, indexElementSize, numIndecis, BufferUsage.None);

            // The source and target strides can differ, since the target layout comes from the
            // group and the source layout comes from each part.
            int vertexStride = groupedModelParts.VertexDeclaration.VertexStride;
            int baseVertex = 0;
            int baseIndex = 0;

            for (int i = 0; i < parts.Count; ++i)
            {
                ModelPart part = parts[i].First;
                Matrix transform = parts[i].Second;

                int numPartVerteces = part.VertexBuffer.VertexCount;
                // Position, normal and texture are read from the source by their declared offsets,
                // whatever the source layout is. The 24-byte branch below then keeps only position
                // and normal.
                VertexPositionNormalTexture[] vertices = new VertexPositionNormalTexture[numPartVerteces];
                int sourceStride = part.VertexBuffer.VertexDeclaration.VertexStride;
                Vector3[] sourcePositions = new Vector3[numPartVerteces];
                Vector3[] sourceNormals = new Vector3[numPartVerteces];
                Vector2[] sourceTexCoords = new Vector2[numPartVerteces];
                foreach (VertexElement element in part.VertexBuffer.VertexDeclaration.GetVertexElements())
                {
                    // Only the first set of each usage is read; any element that is not found
                    // leaves its array at zero, for example a zero texture coordinate when the
                    // source has none.
                    if (element.UsageIndex != 0)
                        continue;
                    if (element.VertexElementUsage == VertexElementUsage.Position && element.VertexElementFormat == VertexElementFormat.Vector3)
                        part.VertexBuffer.GetData(element.Offset, sourcePositions, 0, numPartVerteces, sourceStride);
                    else if (element.VertexElementUsage == VertexElementUsage.Normal && element.VertexElementFormat == VertexElementFormat.Vector3)
                        part.VertexBuffer.GetData(element.Offset, sourceNormals, 0, numPartVerteces, sourceStride);
                    else if (element.VertexElementUsage == VertexElementUsage.TextureCoordinate && element.VertexElementFormat == VertexElementFormat.Vector2)
                        part.VertexBuffer.GetData(element.Offset, sourceTexCoords, 0, numPartVerteces, sourceStride);
                }
                for (int j = 0; j < numPartVerteces; ++j)
                {
                    vertices[j] = new VertexPositionNormalTexture(sourcePositions[j], sourceNormals[j], sourceTexCoords[j]);
                }

                // transform data
                for (int j = 0; j < vertices.Length; ++j)
                {
                    // Positions get the full transform, including translation. Normals go through
                    // TransformNormal, which ignores translation, and they are not renormalized
                    // afterwards.
                    vertices[j].Position = Vector3.Transform(vertices[j].Position, transform);
                    vertices[j].Normal = Vector3.TransformNormal(vertices[j].Normal, transform);
                }

                // Only target strides of 32 and 24 bytes have a write path here; baseVertex *
                // vertexStride is the byte offset just past the previous parts.
                if (vertexStride == 32 /*(position, normal, uv)*/)
                {
                    newPart.VertexBuffer.SetData(baseVertex * vertexStride, vertices,
                                                 0, numPartVerteces, vertexStride);
                }
                else if (vertexStride == 24 /*(position, normal)*/)
                {
                    // The 24-byte layout keeps position and normal and drops the texture
                    // coordinate read above.
                    VertexPositionNormal[] positionNormalVertices = new VertexPositionNormal[numPartVerteces];
                    for (int j = 0; j < vertices.Length; ++j)
                    {
                        positionNormalVertices[j].Position = vertices[j].Position;
                        positionNormalVertices[j].Normal = vertices[j].Normal;
                    }

                    newPart.VertexBuffer.SetData(baseVertex * vertexStride, positionNormalVertices, 0, numPartVerteces, vertexStride);
                }

                // The source indices are read into a 16-bit array.
                ushort[] indices = new ushort[part.IndexBuffer.IndexCount];
                part.IndexBuffer.GetData(indices);

                if (indexElementSize == IndexElementSize.SixteenBits)
                {
                    for (int j = 0; j < indices.Length; ++j)
                    {
                        // Indices move up by the number of vertices already written. For example,
                        // if part A has 4 vertices and 6 indices, part B's index 2 becomes 6 and
                        // is written at index slot 6, which is byte offset 12.
                        indices[j] += (ushort)baseVertex;
                    }
                    newPart.IndexBuffer.SetData(baseIndex * 2, indices, 0, indices.Length);
                }
                else
                {
                    uint[] dwIndices = new uint[indices.Length];
                    for (int j = 0; j < indices.Length; ++j)
                    {
                        // In the 32-bit case each slot is 4 bytes, so the byte offset is baseIndex
                        // * 4 and rebased values can go past 65535.
                        dwIndices[j] = (uint)(indices[j] + baseVertex);
                    }
                    newPart.IndexBuffer.SetData(baseIndex * 4, dwIndices, 0, dwIndices.Length);
                }

                // Advancing after each part keeps vertex and index offsets in step for the next
                // part in the group.
                baseVertex += part.VertexBuffer.VertexCount;
                baseIndex += part.IndexBuffer.IndexCount;
            }

            modelParts.Add(newPart);
        }

        public void Draw()
        {
            for (int i = 0; i < modelParts.Count; ++i)
            {
                DrawPart(i);
            }
        }

        /// <summary>
        /// Binds the part's buffers and draws every triangle once per pass. Any effect parameters
        /// such as matrices must be set by the caller beforehand, and the device is taken from the
        /// effect.
        /// </summary>
        public void DrawPart(int partIndex)
        {
            ModelPart part = modelParts[partIndex];
            Effect effect = part.Effect;
            GraphicsDevice device = effect.GraphicsDevice;

            device.SetVertexBuffer(part.VertexBuffer);
            device.Indices = part.IndexBuffer;
            EffectPassCollection passes = effect.CurrentTechnique.Passes;

            for (int j = 0; j < passes.Count; ++j)
            {
                passes[j].Apply();
                // The whole buffers are drawn: IndexCount / 3 triangles, for example 36 indices
                // give 12 triangles.
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 
                    0, part.VertexBuffer.VertexCount, 
                    0, part.IndexBuffer.IndexCount / 3 );
            }
        }

        /// <summary>
        /// A linear search that returns the first bone whose name matches exactly, or -1 when none
        /// does.
        /// </summary>
        public int GetBoneIndexFromName(string BoneName)
        {
            for (int I = 0; I < bones.Count; ++I)
            {
                if (bones[I].name == BoneName)
                {
                    return I;
                }
            }

            return -1;
        }

        public void CalculateBoundingBox()
        {
            // With no parts the overall box stays at its default value, because the loop below
            // never runs.
            boundingBox = new BoundingBox();

            bool first = true;
            foreach (ModelPart part in modelParts)
            {
                part.BoundingBox = new BoundingBox();
                bool firstPoint = true;

                Vector3[] vertices = new Vector3[part.VertexBuffer.VertexCount];
                // Reads the first 12 bytes of each vertex as a position, stepping by the stride,
                // so positions must sit at offset 0.
                part.VertexBuffer.GetData(0, vertices, 0, part.VertexBuffer.VertexCount, part.VertexBuffer.VertexDeclaration.VertexStride);

                foreach (Vector3 point in vertices)
                {
                    Util.Expand(ref part.BoundingBox, point, ref firstPoint);
                }

                // The first part's box seeds the overall box, so the default empty box is never
                // merged in.
                if (first)
                {
                    boundingBox = part.BoundingBox;
                    first = false;
                }
                else
                {
                    boundingBox = BoundingBox.CreateMerged(boundingBox, part.BoundingBox);
                }
            }
        }

        /// <summary>
        /// Calls to this method are compiled in only when DEBUG is defined; it checks only parts
        /// with a 32-byte stride.
        /// </summary>
        [Conditional("DEBUG")]
        public void VerifyNormals()
        {
            float MaxError =0;
            foreach (ModelPart part in modelParts)
            {
                if (part.VertexBuffer.VertexDeclaration.VertexStride == 32)
                {
                    VertexPositionNormalTexture[] vertices = new VertexPositionNormalTexture[part.VertexBuffer.VertexCount];
                    part.VertexBuffer.GetData<VertexPositionNormalTexture>(vertices);
                    foreach (VertexPositionNormalTexture vertex in vertices)
                    {
                        Vector3 normal = vertex.Normal;
                        float error = Math.Abs(normal.Length() - 1.0f);
                        MaxError = Math.Max(error, MaxError);
                    }
                }
            }
        }

        /// <summary>
        /// Draw uses Effect and the buffers; BoundingBox is rewritten by CalculateBoundingBox,
        /// which passes the field by reference.
        /// </summary>
        public class ModelPart
        {
            public VertexBuffer VertexBuffer;
            public IndexBuffer IndexBuffer;
            public Effect Effect;
            public BoundingBox BoundingBox;

            // Preferred shadow-map rendering method
            public string ShadowMapTechniqueName = "CreateShadowMap";
            // Preferred way of rendering the model to normal buffer
            public string NormalDepthTechniqueName = "NormalDepth";
        }

        /// <summary>
        /// parentBone is an index into the model's bone list.
        /// </summary>
        public struct Bone
        {
            public Matrix bindPose;
            public Matrix inverseBindPose;
            public int parentBone;
            public string name;
        }
    }
}
