/*
 * Builds decals as geometry fitted to nearby triangles. AddDecal stores a pending decal under a
 * free integer id and asks the physics manager for the triangles inside a box around it. The
 * callback turns the facing triangles into textured vertices in a shared ring buffer, evicting
 * decals when the buffer or the decal count is full. Pending decals live in queuedDecals until
 * their query answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    internal class MeshedDecalGroup : DecalGroup
    {
        protected const int averageTrianglesPerDecal = 100;
        private OutputCallback<BoxIntersectResult> boxIntersectCallback;

        private Dictionary<int, Decal> queuedDecals = new Dictionary<int, Decal>();

        public MeshedDecalGroup()
        {
            boxIntersectCallback = new OutputCallback<BoxIntersectResult>(BoxIntersectCallback);
        }

        public override void Initialize(string textureName, int maxElements, Vector2 decalSize)
        {
            // Room for 100 triangles per decal on average, e.g. 50 decals give 15000 vertices;
            // always a multiple of 3, so a triangle never straddles the buffer end, and set before
            // base.Initialize runs.
            this.maxVertices = averageTrianglesPerDecal * maxElements * 3;

            base.Initialize(textureName, maxElements, decalSize);
        }

        public override void AddDecal(Vector3 position, Quaternion orientation)
        {
            // Half the larger decal side, e.g. a 2 × 1 decal gives a box from position - 1 to
            // position + 1 on each axis.
            float size = Math.Max(decalSize.X, decalSize.Y) / 2.0f;
            BoundingBox boundingBox = new BoundingBox();
            boundingBox.Min = position - new Vector3(size);
            boundingBox.Max = position + new Vector3(size);

            // save decal instance for later
            Decal newDecal;
            newDecal.creationTime = Game.Instance.LocalLevelTime;
            newDecal.position = position;
            newDecal.orientation = orientation;
            newDecal.startVertex = 0;
            newDecal.numVertices = 0;

            // find userdata id
            int id = 0;
            // Takes the lowest id not in use, so ids freed by the callback are reused.
            while (queuedDecals.ContainsKey(id))
            {
                ++id;
            }

            // register decal
            queuedDecals.Add(id, newDecal);

            // queue request
            ComponentBase<PhysicsManager>.Instance.QueueBoxIntersectionQuery(boundingBox, id, boxIntersectCallback);
            
        }

        private void BoxIntersectCallback(BoxIntersectResult result)
        {
            // retrieve queued decal
            Decal queuedDecal = queuedDecals[result.input.userData];
            queuedDecals.Remove(result.input.userData);

            // local copies for speed
            Quaternion orientation = queuedDecal.orientation;
            Vector3 position = queuedDecal.position;
            float size = Math.Max(decalSize.X, decalSize.Y) / 2.0f;
            List<Triangle> triangles = result.triangles;
            int numTriangles = result.triangles.Count;
            
            // ignore decals with too many intersected triangles
            if (numTriangles >= maxVertices / 3)
            {
                // Too many triangles would not fit in the buffer, so the decal is dropped, already
                // removed from the pending list.
                return;
            }

            // invert orientation for intersection tests
            Quaternion invOrientation = Quaternion.Inverse(orientation);

            // generate decal geometry
            int i, j;
            // New geometry continues right after the current last vertex, wrapping at maxVertices.
            int index = (startVertex + numVertices) % maxVertices;
            queuedDecal.startVertex = index;
            queuedDecal.numVertices = 0;
            for (i = 0; i < numTriangles; ++i)
            {
                // RemoveDecal is called until numVertices is below maxVertices, leaving room for
                // this triangle.
                while (numVertices >= maxVertices)
                {
                    RemoveDecal();
                } // end while

                Vector3 normal = triangles[i].Normal;
                Vector3 normalTransformed = Vector3.Transform(normal, invOrientation);
                // Skips triangles whose normal has a decal-space Z below 0.5, which for a unit
                // normal means more than 60 degrees off the decal's Z axis.
                if (normalTransformed.Z < 0.5f) continue;

                vertices[index].Position = triangles[i].P1;
                vertices[index + 1].Position = triangles[i].P2;
                vertices[index + 2].Position = triangles[i].P3;

                for (j = 0; j < 3; ++j)
                {
                	// calculate distance between decal and vertex plane
                    Vector3 distance = vertices[index + j].Position - position;
                    Vector3 distanceTransformed = Vector3.Transform(distance, invOrientation);

                	// calculate texcoords relative to decal
                    Vector2 texCoords = new Vector2();
                    // Decal-space offset divided by decal size, e.g. 0.5 units along X on a 2-wide
                    // decal gives 0.25, then shifted by decalOrigin.
                    texCoords.X = distanceTransformed.X / decalSize.X;
                    texCoords.Y = distanceTransformed.Y / decalSize.Y;
                    texCoords += decalOrigin;

                	// apply data
                    vertices[index + j].Normal = normal;
                    vertices[index + j].Color = Color.White;
                    vertices[index + j].TextureCoordinate = texCoords;
                } // end for

                // increment
                index = (index + 3) % maxVertices;
                queuedDecal.numVertices += 3;
                numVertices += 3;
            } // end for

            // discard zero sized decals
            if (queuedDecal.numVertices > 0)
            {
                // don't go over the limit
                if (decals.Count >= maxElements)
                {
                    // A decal with no vertices is never enqueued; otherwise one decal is removed
                    // first when maxElements are already queued.
                    RemoveDecal();
                } // end if

                // add decal to queue
                decals.Enqueue(queuedDecal);
            } // end if
        }
    }
}
