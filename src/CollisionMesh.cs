/*
 * Wraps a quadtree of world-space triangles as a collision shape. Ray casts go straight to the
 * quadtree. GetIntersection moves each capsule or sphere of a rigid body into world space, asks
 * the quadtree for candidate triangles inside that shape's bounding box, and keeps the single
 * deepest contact across all of the body's shapes. The static builders go from model to mesh:
 * ExtractData gathers vertices and index triples from every model part, ExtractTriangles resolves
 * them into triangles, and CreateFromTriangles fits a bounding box around all vertices and fills a
 * new quadtree with them.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Sollevia
{
    public class CollisionMesh : ICollisionShape
    {
        /// <summary>
        /// One triangle stored as three indices into the combined vertex list that ExtractData
        /// builds across all model parts.
        /// </summary>
        private struct TriangleVertexIndices
        {
            public int I0;
            public int I1;
            public int I2;
        }

        /// <summary>
        /// Owns every triangle of the mesh; all queries in this class go through it.
        /// </summary>
        private Quadtree quadtree;
        public Quadtree Quadtree { get { return quadtree; } }

        public CollisionMesh(Quadtree quadtree)
        {
            this.quadtree = quadtree;
        }

        #region ICollisionShape Members
        public bool RayCast(Ray ray, float maxDist, out float hitDist, out Vector3 normal)
        {
            return quadtree.RayCast(ray, maxDist, out hitDist, out normal);
        }

        /// <summary>
        /// Only capsule and sphere shapes are tested; any other shape type throws. A contact
        /// replaces the stored one only when it is strictly deeper, so depths of 0.2, 0.5 and 0.3
        /// leave 0.5 as the result.
        /// </summary>
        public bool GetIntersection(Matrix shapeTransform, RigidBody rigidBody, out ContactInfo contactInfo)
        {
            contactInfo = new ContactInfo();

            float depth;
            Vector3 normal, contactPos;

            foreach (ICollisionShape shape in rigidBody.Shapes)
            {
                if (shape is CollisionCapsule)
                {
                    // The shape is rebuilt with the body's world matrix so it lives in the same
                    // space as the quadtree's triangles.
                    CollisionCapsule worldSpaceCapsule = new CollisionCapsule((CollisionCapsule)shape, rigidBody.WorldMatrix);
                    // This call fills quadtree.IntersectingTriangles, which the loop below reads
                    // straight away; the next query overwrites it.
                    quadtree.GetIntersectingTriangles(worldSpaceCapsule.GetBoundingBox());

                    // check each triangle and save the closest (greatest depth)
                    foreach (int index in quadtree.IntersectingTriangles)
                    {
                        Triangle worldSpaceTri = quadtree.Triangles[index];

                        if (Intersection.TriangleCapsuleIntesection(worldSpaceTri, worldSpaceCapsule, out depth, out normal, out contactPos)
                                && depth > contactInfo.Depth)
                        {
                            contactInfo.Depth = depth;
                            contactInfo.Normal = normal;
                            contactInfo.ContactPos = contactPos;
                        }
                    }
                }
                else if (shape is CollisionSphere)
                {
                    CollisionSphere worldSpaceSphere = new CollisionSphere((CollisionSphere)shape, rigidBody.WorldMatrix);
                    quadtree.GetIntersectingTriangles(worldSpaceSphere.GetBoundingBox());

                    // check each triangle and save the closest (greatest depth)
                    foreach (int index in quadtree.IntersectingTriangles)
                    {
                        Triangle worldSpaceTri = quadtree.Triangles[index];

                        if (Intersection.TriangleSphereIntesection(worldSpaceTri, worldSpaceSphere, out depth, out normal, out contactPos)
                                && depth > contactInfo.Depth)
                        {
                            contactInfo.Depth = depth;
                            contactInfo.Normal = normal;
                            contactInfo.ContactPos = contactPos;
                        }
                    }
                }
                else
                    throw new System.NotImplementedException();
            }

            // The mesh reports a hit only when some tested triangle gave a depth above zero.
            return contactInfo.Depth > 0;
        }


        /// <summary>
        /// Creates a collision mesh from the triangles of a model
        /// </summary>
        public static CollisionMesh CreateFromModel(SolleviaModel model)
        {
            return CreateFromTriangles(ExtractTriangles(model));
        }

        /// <summary>
        /// Creates a collision mesh from a list of Triangles
        /// </summary>
        /// <returns>A CollisionMesh built from the specified triangles, or null if the list is empty</returns>
        public static CollisionMesh CreateFromTriangles(List<Triangle> triangles)
        {
            // With no triangles there is no first point to seed the bounding box, so no mesh is
            // built.
            if (triangles.Count == 0)
                return null;

            // Extract vertices from triangles and build quadtree
            BoundingBox box = new BoundingBox(triangles[0].P1, triangles[0].P1);

            foreach (Triangle t in triangles)
            {
                Util.Expand(ref box, t.P1);
                Util.Expand(ref box, t.P2);
                Util.Expand(ref box, t.P3);
            }

            // The quadtree is built only after the box is final, so every triangle added next lies
            // inside its bounds.
            Quadtree quadtree = new Quadtree(box, 8, 50);

            foreach (Triangle t in triangles)
                quadtree.AddTriangle(t);

            return new CollisionMesh(quadtree);
        }

        /// <summary>
        /// Creates a list of all the triangles in a model composed of Vector3s
        /// </summary>
        public static List<Triangle> ExtractTriangles(SolleviaModel model)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<TriangleVertexIndices> indices = new List<TriangleVertexIndices>();

            ExtractData(model, vertices, indices);

            List<Triangle> triangles = new List<Triangle>();

            // Each index triple is resolved against the shared vertex list, so triangles from
            // different model parts all index into one list.
            foreach (var i in indices)
                triangles.Add(new Triangle(vertices[i.I0], vertices[i.I1], vertices[i.I2]));

            return triangles;
        }

        /// <summary>
        /// Extracts a list of vertices and a list of TriangleVertexIndices from a model composed of Vector3s
        /// </summary>
        private static void ExtractData(SolleviaModel model, List<Vector3> vertices, List<TriangleVertexIndices> indices)
        {
            foreach (var modelPart in model.ModelParts)
            {
                // Indices in each part's index buffer count from that part's first vertex; adding
                // the number of vertices already collected shifts them into the combined list, so
                // index 5 in a part that follows 100 vertices becomes 105.
                var offset = vertices.Count;

                // Get the vertices
                var verts = new Vector3[modelPart.VertexBuffer.VertexCount];
                // The vertex stride makes the read step one whole vertex at a time, so each
                // Vector3 comes from the first three floats of a vertex.
                modelPart.VertexBuffer.GetData(0, verts, 0, verts.Length, modelPart.VertexBuffer.VertexDeclaration.VertexStride);
                vertices.AddRange(verts);

                // Get the indices
                ushort[] indexData = new ushort[modelPart.IndexBuffer.IndexCount];
                modelPart.IndexBuffer.GetData(indexData);
                // Every three consecutive 16-bit indices form one triangle.
                TriangleVertexIndices[] indexDataMapped = new TriangleVertexIndices[indexData.Length / 3];

                for (int i = 0; i != indexDataMapped.Length; i++)
                {
                    // The three indices are stored in reverse order, which flips the winding of
                    // each triangle relative to the index buffer.
                    indexDataMapped[i].I0 = indexData[i * 3 + 2] + offset;
                    indexDataMapped[i].I1 = indexData[i * 3 + 1] + offset;
                    indexDataMapped[i].I2 = indexData[i * 3] + offset;
                }

                indices.AddRange(indexDataMapped);
            }
        }
        #endregion

        public void GetMassProperties(float density, out float mass, out Vector3 centreOfMass, out Matrix inertiaTensor)
        {
            throw new System.NotImplementedException();
        }
    }
}
