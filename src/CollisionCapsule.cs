/*
 * Describes a capsule, a segment from p1 to p2 swept by a radius, as a collision shape. It gives
 * its bounding box, casts rays against itself, finds the deepest contact with a rigid body's
 * capsule or sphere shapes, and derives mass, centre of mass and inertia tensor from a density.
 * The transforming constructor moves the end points by a matrix but copies the radius unchanged,
 * so a scaling transform does not change the capsule's thickness.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public struct CollisionCapsule : ICollisionShape
    {
        private Vector3 p1;
        private Vector3 p2;
        private float radius;

        public Vector3 P1
        {
            get { return p1; }
        }

        public Vector3 P2
        {
            get { return p2; }
        }

        public float Radius
        {
            get { return radius; }
        }

        public CollisionCapsule(Vector3 p1, Vector3 p2, float radius)
        {
            this.p1 = p1;
            this.p2 = p2;
            this.radius = radius;
        }

        public CollisionCapsule(CollisionCapsule capsule, Matrix transform)
        {
            this.p1 = Vector3.Transform(capsule.P1, transform);
            this.p2 = Vector3.Transform(capsule.P2, transform);
            this.radius = capsule.radius;
        }

        /// <summary>
        /// Pads the box spanned by the two end points by the radius on every axis; for example p1
        /// (0,0,0), p2 (0,4,0) and radius 1 give min (-1,-1,-1) and max (1,5,1).
        /// </summary>
        public BoundingBox GetBoundingBox()
        {
            Vector3 r = new Vector3(radius);
            BoundingBox bbox = new BoundingBox(Vector3.Min(p1, p2) - r, Vector3.Max(p1, p2) + r);
            return bbox;
        }

        public bool RayCast(Ray ray, float maxDist, out float hitDist, out Vector3 normal)
        {
            if(maxDist >= 10000f)
            {
                maxDist = 10000f;
            }
            // The segment spans the whole cast length, so t * maxDist below turns the intersection
            // parameter back into a distance along the ray, which is a true distance only for a
            // unit-length direction.
            Segment s = new Segment(ray.Position, ray.Direction * maxDist);
            
            float t;
            if (Intersection.SegmentCapsuleIntersection(out t, s, this))
            {
                hitDist = t * maxDist;
                Vector3 point = s.GetPoint(t);

                Vector3 d = p2 - p1;
                Vector3 pq = point - p1;
                // Projects the hit point onto the axis as a fraction of its length, 0 at p1 and 1
                // at p2; for p1 (0,0,0), p2 (0,4,0) and a hit at (1,1,0) this is 4 / 16 = 0.25, so
                // the side branch gives the normal (1,0,0).
                float baseParam = Vector3.Dot(d, pq) / d.LengthSquared();

                if (baseParam < 0)
                {
                    normal = point - p1;
                }
                else if (baseParam > 1)
                {
                    normal = point - p2;
                }
                else
                {
                    normal = point - (p1 + baseParam * d);
                }

                // A hit exactly on the axis leaves a zero vector that SafeNormalize rejects, so Up
                // is used.
                if (!Util.SafeNormalize(ref normal))
                {
                    normal = Vector3.Up;
                }

                return true;
            }

            hitDist = 0f;
            normal = Vector3.Zero;
            return false;
        }

        public bool GetIntersection(Matrix shapeTransform, RigidBody rigidBody, out ContactInfo contactInfo)
        {
            // This capsule is moved by shapeTransform and each body shape by the body's
            // WorldMatrix, so both sides are compared in the same space.
            CollisionCapsule capsule = new CollisionCapsule(this, shapeTransform);

            contactInfo = new ContactInfo();

            // We intersect each shape in the object with the capsule.
            foreach (ICollisionShape shape in rigidBody.Shapes)
            {
                float depth;
                Vector3 normal;

                if (shape is CollisionCapsule)
                {
                    CollisionCapsule c = new CollisionCapsule((CollisionCapsule)shape, rigidBody.WorldMatrix);
                    
                    Segment s1 = new Segment(capsule.P1, capsule.P2 - capsule.P1);
                    Segment s2 = new Segment(c.P1, c.P2 - c.P1);

                    float t1, t2;
                    float distSq = Distance.SegmentSegmentDistanceSq(out t1, out t2, s1, s2);

                    float sumRadius = capsule.Radius + c.Radius;
                    float sumRadiusSq = sumRadius * sumRadius;

                    if (distSq <= sumRadiusSq)
                    {
                        Vector3 point1 = s1.GetPoint(t1);
                        Vector3 point2 = s2.GetPoint(t2);

                        float dist = (float)Math.Sqrt(distSq);

                        depth = sumRadius - dist;


                        // Only a deeper overlap replaces the stored contact, so the result
                        // describes the single deepest overlap among all the body's shapes.
                        if (depth > contactInfo.Depth)
                        {
                            normal = point2 - point1;

                            // Avoid divide by zero
                            if (!Util.SafeNormalize(ref normal))
                            {
                                normal = Vector3.Up;
                            }

                            contactInfo.Depth = depth;
                            contactInfo.Normal = normal;
                            // The normal points from this capsule's axis toward the other's, and
                            // the contact position steps back from the other capsule's closest
                            // axis point to its surface.
                            contactInfo.ContactPos = (point2 - c.Radius * contactInfo.Normal);
                        }

                    }
                }
                else if (shape is CollisionSphere)
                {
                    CollisionSphere s = new CollisionSphere((CollisionSphere)shape, rigidBody.WorldMatrix);


                    Segment seg = new Segment(capsule.P1, capsule.P2 - capsule.P1);

                    float t;
                    float distSq = Distance.PointSegmentDistanceSq(out t, s.Position, seg);

                    float sumRadius = capsule.Radius + s.Radius;
                    float sumRadiusSq = sumRadius * sumRadius;

                    if (distSq <= sumRadiusSq)
                    {
                        Vector3 point = seg.GetPoint(t);

                        Vector3 other = s.Position;

                        float dist = (float)Math.Sqrt(distSq);
                        depth = sumRadius - dist;

                        if (depth > contactInfo.Depth)
                        {
                            normal = other - point;

                            // Avoid divide by zero
                            if (!Util.SafeNormalize(ref normal))
                            {
                                normal = Vector3.Up;
                            }

                            contactInfo.Depth = depth;
                            contactInfo.Normal = normal;
                            contactInfo.ContactPos = (other - s.Radius * contactInfo.Normal);
                        }
                    }
                }
                else
                {
                    // Any shape other than a capsule or sphere in the body ends the test with an
                    // exception.
                    throw new NotSupportedException();
                }
            }

            return contactInfo.Depth > 0f;
        }

        /// <summary>
        /// Treats the capsule as a cylinder of length |p2 - p1| plus two hemispheres that together
        /// make one sphere; for radius 1 and length 2 the volume is 2π + 4π/3, about 10.47, times
        /// density.
        /// </summary>
        public void GetMassProperties(float density, out float mass, out Vector3 centreOfMass, out Matrix inertiaTensor)
        {
            float length = (p1 - p2).Length();
            float cylinderVolume = (float)Math.PI * radius * radius * length;
            float sphereVolume = ((float)Math.PI * 4f / 3f) * radius * radius * radius;
            
            mass = (cylinderVolume + sphereVolume) * density;
            centreOfMass = (p1 + p2) / 2f;

            float Ixx = 0f;
            float Izz = 0f;

            // Moments are built in a local frame whose Z axis runs along the capsule: the cylinder
            // gives m(3r² + L²)/12 across the axis and m r²/2 along it.
            Ixx += (1f/12f) * cylinderVolume * density * (3f * radius * radius + length * length);
            Izz += cylinderVolume * density * radius * radius / 2f;

            // d is the distance from the centre to each hemisphere's own centre of mass, half the
            // length plus 3r/8; the parallel-axis term m d² adds that offset to the sphere's 2/5 m
            // r² across the axis.
            float d = length/2f + 0.375f * radius;
            float sphereT = (2f / 5f) * sphereVolume * density * radius * radius;
            Ixx += sphereT + sphereVolume * density * d * d;
            Izz += sphereT;

            Matrix local = Matrix.CreateScale(Ixx, Ixx, Izz);

            Vector3 unit = p2 - p1;
            unit.Normalize();
            // Rotates the diagonal local tensor so its Z axis follows the direction from p1 to p2.
            Matrix rotationMatrix = Matrix.CreateFromQuaternion(Util.GetRotationTo(Vector3.UnitZ, unit));
            inertiaTensor = Matrix.Transpose(rotationMatrix) * local * rotationMatrix;
        }
    }
}
