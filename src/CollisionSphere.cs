/*
 * Provides a sphere collision shape with a local centre and radius that answers bounding-box,
 * ray-cast, overlap and mass queries. GetIntersection first moves the sphere by the shape
 * transform. It then moves each capsule of the rigid body by the body's world matrix and keeps the
 * deepest contact. RayCast and GetBoundingBox use the stored position as is, so their inputs must
 * be in the same space as the sphere.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Sollevia {
    public struct CollisionSphere : ICollisionShape {
        Vector3 position;
        float radius;

        public Vector3 Position {
            get { return position; }
        }

        public float Radius {
            get { return radius; }
        }

        public CollisionSphere(Vector3 position, float radius) {
            this.position = position;
            this.radius = radius;
        }

        /// <summary>
        /// Only the centre is transformed and the radius is copied, so a scale in the matrix does
        /// not resize the sphere.
        /// </summary>
        public CollisionSphere(CollisionSphere sphere, Matrix transform) {
            position = Vector3.Transform(sphere.Position, transform);
            radius = sphere.radius;
        }

        /// <summary>
        /// The box is an axis-aligned cube of side 2 × radius around the centre; radius 2 at
        /// (1,0,0) gives corners (-1,-2,-2) and (3,2,2).
        /// </summary>
        public BoundingBox GetBoundingBox() {
            Vector3 v = new Vector3(radius);
            BoundingBox box = new BoundingBox(position - v, position + v);
            return box;
        }

        public bool RayCast(Ray ray, float maxDist, out float hitDist, out Vector3 normal) {
            // The projection, and so hitDist, is measured in units of ray.Direction's length,
            // which equals world distance only for a unit direction.
            Vector3 toSphere = position - ray.Position;

            // Project the vector onto the ray
            float maxProjection = Vector3.Dot(ray.Direction, toSphere);

            // Check if it lies in the range we're interested in
            if(maxProjection + radius >= 0 && maxProjection - radius <= maxDist) {
                // Find the point closest to the sphere centre
                Vector3 closestPoint = Util.GetPosition(ray, maxProjection);
                toSphere = closestPoint - position;

                // Find the shortest distance
                float shortestDist = toSphere.LengthSquared();

                // Find the radius of the sphere squared
                float radiusSq = radius * radius;

                // Check if our shortest distance is within the sphere.
                if(shortestDist <= radiusSq
                    && maxProjection + (float)Math.Sqrt(radiusSq - shortestDist) >= 0
                    && maxProjection - (float)Math.Sqrt(radiusSq - shortestDist) <= maxDist) {
                    // Work out the distance from the intersection to the closest point
                    float distToClosest = (float)Math.Sqrt(radiusSq - shortestDist);
                    // Stepping back √(r² − d²) from the nearest point gives the entry distance:
                    // projection 5, squared gap 1 and radius 2 give √3 ≈ 1.73 and hitDist ≈ 3.27.
                    maxProjection -= distToClosest;
                    // A ray starting inside the sphere gives a negative entry distance, which is
                    // clamped so the hit is reported at the ray origin.
                    if(maxProjection < 0) {
                        maxProjection = 0;
                    }

                    hitDist = maxProjection;
                    normal = Util.GetPosition(ray, maxProjection) - position;
                    // The normal points from the centre to the hit point, and Up stands in when
                    // SafeNormalize returns false.
                    if(!Util.SafeNormalize(ref normal)) {
                        normal = Vector3.Up;
                    }
                    return true;
                }
            }

            hitDist = 0;
            normal = Vector3.Zero;
            return false;
        }

        public bool GetIntersection(Matrix shapeTransform, RigidBody rigidBody, out ContactInfo contactInfo) {
            CollisionSphere transformedSphere = new CollisionSphere(this, shapeTransform);
            contactInfo = new ContactInfo();

            // contactInfo starts at depth 0, so only deeper overlaps replace it, and a body whose
            // capsules only touch or miss returns false.
            foreach(ICollisionShape shape in rigidBody.Shapes) {
                if(shape is CollisionCapsule) {
                    // Transform the capsule into world space.
                    CollisionCapsule capsule = new CollisionCapsule((CollisionCapsule)shape, rigidBody.WorldMatrix);

                    Segment segment = new Segment(capsule.P1, capsule.P2 - capsule.P1);

                    // Work out the closest point on the segment
                    float t;
                    float distSq = Distance.PointSegmentDistanceSq(out t, transformedSphere.Position, segment);

                    // Work out the minimum distance apart before we actually collide
                    float totalRadius = transformedSphere.Radius + capsule.Radius;
                    float totalRadiusSq = totalRadius * totalRadius;

                    // If there is an intersection
                    if(distSq <= totalRadiusSq) {
                        // Work out the closest point
                        Vector3 closest = segment.GetPoint(t);
                        float dist = (float)Math.Sqrt(distSq);
                        float depth = totalRadius - dist;

                        if(depth > contactInfo.Depth) {
                            // The normal points from the sphere centre to the nearest segment
                            // point, and ContactPos lies on the capsule surface along it. A sphere
                            // of radius 1 at the origin, a capsule of radius 0.5 and a nearest
                            // point of (1.2,0,0) give depth 0.3, normal (1,0,0) and ContactPos
                            // (0.7,0,0).
                            Vector3 normal = closest - transformedSphere.Position;
                            if(!Util.SafeNormalize(ref normal)) {
                                normal = Vector3.Up;
                            }

                            contactInfo.Depth = depth;
                            contactInfo.Normal = normal;
                            contactInfo.ContactPos = closest - (capsule.Radius * contactInfo.Normal);
                        }
                    }
                } else {
                    throw new NotImplementedException();
                }
            }

            return contactInfo.Depth > 0;
        }

        /// <summary>
        /// Mass is (4/3)πr³ × density, and each diagonal inertia term is (2/5)mr² about the stored
        /// centre. Radius 1 and density 1 give a mass of about 4.19 and an inertia of about 1.68.
        /// </summary>
        public void GetMassProperties(float density, out float mass, out Vector3 centreOfMass, out Matrix inertiaTensor) {
            // Sphere formula
            const float MassScale = (float)(4 * Math.PI / 3);
            float volume = MassScale * radius * radius * radius;
            mass = volume * density;
            centreOfMass = position;

            // Inertia tensor
            float i = 2 / 5.0f * (mass * radius * radius);
            inertiaTensor = Matrix.CreateScale(i);
        }
    }
}
