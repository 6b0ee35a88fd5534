/*
 * Represents an oriented box by one corner (Position), its edge lengths and a rotation about that
 * corner, and tests it against a rigid body's capsules and spheres. The test moves the box into
 * world space and measures each shape's squared distance to it. It keeps only the deepest
 * penetration as the contact, with the normal pointing from the box toward the shape.
 */
using System;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public partial struct CollisionBox : ICollisionShape
    {
        private Vector3 position;
        private Vector3 sideLengths;
        private Quaternion rotation;
        public Vector3 Position { get { return position; } set { position = value; } }
        public Vector3 SideLengths { get { return sideLengths; } set { sideLengths = value; } }
        public Quaternion Rotation { get { return rotation; } set { rotation = value; } }

        public CollisionBox(Vector3 position, Vector3 sideLengths, Quaternion rotation)
        {
            this.position = position;
            this.sideLengths = sideLengths;
            this.rotation = rotation;
        }

        /// <summary>
        /// Position is the minimum corner, so an axis-aligned box from (0,0,0) to (2,4,6) gets side
        /// lengths (2,4,6) and centre (1,2,3).
        /// </summary>
        public CollisionBox(BoundingBox box)
        {
            position = box.Min;
            sideLengths = box.Max - box.Min;
            rotation = Quaternion.Identity;
        }

        /// <summary>
        /// The transform moves the minimum corner and supplies the rotation, but side lengths come
        /// from the untransformed box.
        /// </summary>
        public CollisionBox(BoundingBox box, Matrix transform)
        {
            position = Vector3.Transform(box.Min, transform);
            rotation = Quaternion.CreateFromRotationMatrix(transform);
            sideLengths = box.Max - box.Min;
        }

        public CollisionBox(CollisionBox box, Matrix transform)
        {
            position = Vector3.Transform(box.position, transform);
            // The transform's rotation is composed on top of the box's existing rotation.
            rotation = Quaternion.CreateFromRotationMatrix(transform) * box.rotation;
            sideLengths = box.sideLengths;
        }

        public Vector3 GetCentre()
        {
            // Rotating the half-diagonal about the corner and adding the corner gives the centre
            // even when the box is rotated.
            Vector3 centre = new Vector3(sideLengths.X * 0.5f, sideLengths.Y * 0.5f, sideLengths.Z * 0.5f);
            Vector3.Transform(ref centre, ref rotation, out centre);
            Vector3.Add(ref centre, ref position, out centre);
            return centre;
        }

        public Vector3 GetHalfSideLengths()
        {
            Vector3 halfSideLengths = new Vector3(sideLengths.X * 0.5f, sideLengths.Y * 0.5f, sideLengths.Z * 0.5f);
            return halfSideLengths;
        }

        public bool GetIntersection(Matrix shapeTransform, RigidBody rigidBody, out ContactInfo contactInfo)
        {
            // Collision is tested in world space, so the stored box is first moved by the owner's
            // transform.
            CollisionBox thisBox = new CollisionBox(this, shapeTransform);
            contactInfo = new ContactInfo();

            foreach (ICollisionShape shape in rigidBody.Shapes)
            {
                if (shape is CollisionCapsule)
                {
                    CollisionCapsule capsule = new CollisionCapsule((CollisionCapsule)shape, rigidBody.WorldMatrix);
                    Segment seg = new Segment(capsule.P1, capsule.P2 - capsule.P1);

                    float segParameter, u, v, w;
                    float distSq = Distance.SegmentBoxDistanceSq(out segParameter, out u, out v, out w, seg, thisBox);
                    float radiusSq = capsule.Radius * capsule.Radius;

                    if (distSq < radiusSq)
                    {
                        // Depth is radius minus true distance: a capsule of radius 1 whose axis is
                        // 0.5 from the box has distSq 0.25 and depth 0.5.
                        float depth = capsule.Radius - (float)Math.Sqrt(distSq);

                        // A contact replaces the stored one only when deeper, so with several
                        // shapes the result describes the deepest.
                        if (depth > contactInfo.Depth)
                        {
                            Vector3 closestSegmentPoint = seg.GetPoint(segParameter);

                            // The code treats u, v and w as a point in the box's rotated frame
                            // measured from its centre, which is why it is rotated and added to
                            // the centre.
                            Vector3 closestPoint = new Vector3(u, v, w);
                            Vector3 transformedPoint = thisBox.GetCentre() + Vector3.Transform(closestPoint, thisBox.Rotation);

                            Vector3 normal = closestSegmentPoint - transformedPoint;
                            // When the difference cannot be normalized, such as a zero vector, Up
                            // is used as the normal.
                            if (!Util.SafeNormalize(ref normal)) normal = Vector3.Up;
                            
                            contactInfo.Depth = depth;
                            contactInfo.Normal = normal;
                            // The contact point lies on the capsule's surface, one radius back
                            // from the axis point along the normal.
                            contactInfo.ContactPos = closestSegmentPoint - capsule.Radius * contactInfo.Normal;
                        }
                    }
                }
                else if (shape is CollisionSphere)
                {
                    CollisionSphere sphere = new CollisionSphere((CollisionSphere)shape, rigidBody.WorldMatrix);

                    float distSq = Distance.PointBoxDistanceSq(sphere.Position, thisBox, out float x, out float y, out float z);
                    float radiusSq = sphere.Radius * sphere.Radius;

                    if (distSq < radiusSq)
                    {
                        float depth = sphere.Radius - (float)Math.Sqrt(distSq);

                        if (depth > contactInfo.Depth)
                        {
                            Vector3 closestPoint = new Vector3(x, y, z);
                            Vector3 transformedPoint = thisBox.GetCentre() + Vector3.Transform(closestPoint, thisBox.Rotation);

                            Vector3 normal = sphere.Position - transformedPoint;
                            if (!Util.SafeNormalize(ref normal)) normal = Vector3.Up;

                            contactInfo.Depth = depth;
                            contactInfo.Normal = normal;
                            contactInfo.ContactPos = sphere.Position - sphere.Radius * contactInfo.Normal;
                        }
                    }
                }
                else
                {
                    // Only capsules and spheres are handled; any other shape type throws.
                    throw new NotSupportedException();
                }
            }

            return contactInfo.Depth > 0.0f;
        }
    }
}
