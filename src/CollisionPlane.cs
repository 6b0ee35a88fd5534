#region Using Directives
using System;
using Microsoft.Xna.Framework;
#endregion

namespace Sollevia
{
    /// <summary>
    /// This struct describes a plane, an infinitely large, infinitely thin 2d plane
    /// occupying every 3d point that is less than or equal to normal.dot(p - pointOffset)
    /// </summary>
    struct CollisionPlane : ICollisionShape
    {
        /// <summary>
        /// An unbounded collision shape. Bodies are tested against its signed distance (DotCoordinate)
        /// and pushed out along its normal.
        /// </summary>
        Plane plane;

        public CollisionPlane(Plane plane)
        {
            this.plane = plane;
        }

        #region ICollisionShape Implementation

        public bool RayCast(Ray ray, float maxDist, out float hitDist, out Vector3 normal)
        {
            float? hitDistFloat = ray.Intersects(plane);

            // A null hit from Ray.Intersects (parallel or facing away) and hits beyond maxDist
            // both count as a miss.
            if (hitDistFloat.HasValue && hitDistFloat <= maxDist)
            {
                hitDist = hitDistFloat.Value;
                normal = plane.Normal;
                return true;
            }

            hitDist = 0.0f;
            normal = Vector3.Zero;
            return false;
        }

        public bool GetIntersection(Matrix shapeTransform, RigidBody rigidBody, out ContactInfo contactInfo)
        {
            // Depth starts at zero. The deepest penetration of all the body's shapes wins, and a
            // contact is reported only when the depth ends up positive.
            contactInfo = new ContactInfo();

            foreach (ICollisionShape shape in rigidBody.Shapes)
            {
                float penDepth;

                if (shape is CollisionCapsule)
                {
                    CollisionCapsule capsule = (CollisionCapsule)shape;
                    Vector3 p1 = Vector3.Transform(capsule.P1, rigidBody.WorldMatrix);
                    Vector3 p2 = Vector3.Transform(capsule.P2, rigidBody.WorldMatrix);

                    // DotCoordinate gives the height above the plane along the normal. The end point
                    // nearer the plane decides the capsule's penetration.
                    float dist1 = plane.DotCoordinate(p1);
                    float dist2 = plane.DotCoordinate(p2);

                    // A capsule only touches when at least one of its end spheres is within radius
                    // of the plane or behind it.
                    if (!(dist1 > capsule.Radius && dist2 > capsule.Radius))
                    {
                        penDepth = capsule.Radius - MathHelper.Min(dist1, dist2);

                        if (penDepth > contactInfo.Depth)
                        {
                            contactInfo.Depth = penDepth;
                            contactInfo.Normal = plane.Normal;
                            if (dist1 < dist2)
                            {
                                // The contact point is the capsule end point projected onto the
                                // plane surface.
                                contactInfo.ContactPos = p1 - dist1 * plane.Normal;
                            }
                            else
                            {
                                contactInfo.ContactPos = p2 - dist2 * plane.Normal;
                            }
                        }
                    }
                }
                else if (shape is CollisionSphere)
                {
                    CollisionSphere sphere = (CollisionSphere)shape;
                    Vector3 pos = Vector3.Transform(sphere.Position, rigidBody.WorldMatrix);
                    float dist = plane.DotCoordinate(pos);

                    if (!(dist > sphere.Radius))
                    {
                        penDepth = sphere.Radius - dist;

                        if (penDepth > contactInfo.Depth)
                        {
                            contactInfo.Depth = penDepth;
                            contactInfo.Normal = plane.Normal;
                            contactInfo.ContactPos = pos - sphere.Radius * plane.Normal;
                        }
                    }
                }
                else
                {
                    // Any shape other than a capsule or a sphere throws, so bodies that collide
                    // with a plane must be built only from those two shapes.
                    throw new NotSupportedException("Unsupported collision shape for a plane intersection.");
                }
            }

            // Return if the plane was intersected or not.
            return contactInfo.Depth > 0.0f;
        }

        // This can't be solved as it has infinite mass
        public void GetMassProperties(float density, out float mass, out Vector3 centreOfMass,
            out Matrix inertiaTensor)
        {
            // Planes cannot be dynamic bodies. Calling this always throws.
            throw new NotSupportedException("A plane has infinite mass.");
        }

        #endregion
    }
}
