using System;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public partial struct CollisionBox
    {
        /// <summary>
        /// hitDist is measured in units of ray.Direction, so it is a distance for a unit
        /// direction. The normal is the outward normal of the face hit. A ray starting inside the
        /// box hits at 0, with the normal of the face behind its origin.
        /// </summary>
        public bool RayCast(Ray ray, float maxDist, out float hitDist, out Vector3 normal)
        {
            // The ray is moved into the box's frame, where the box runs from zero to sideLengths.
            Quaternion inverseRotation = Quaternion.Inverse(rotation);
            Vector3 origin = Vector3.Transform(ray.Position - position, inverseRotation);
            Vector3 direction = Vector3.Transform(ray.Direction, inverseRotation);

            float enter = float.MinValue;
            float exit = float.MaxValue;
            Vector3 enterNormal = Vector3.Zero;

            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.X : (axis == 1 ? origin.Y : origin.Z);
                float d = axis == 0 ? direction.X : (axis == 1 ? direction.Y : direction.Z);
                float size = axis == 0 ? sideLengths.X : (axis == 1 ? sideLengths.Y : sideLengths.Z);
                Vector3 axisNormal = axis == 0 ? Vector3.UnitX : (axis == 1 ? Vector3.UnitY : Vector3.UnitZ);

                if (Math.Abs(d) < JiggleMath.Epsilon)
                {
                    // Parallel to this pair of faces: the ray must already lie between them.
                    if (o < 0.0f || o > size)
                    {
                        hitDist = 0.0f;
                        normal = Vector3.Zero;
                        return false;
                    }
                    continue;
                }

                // The face at 0 faces -axis and the face at size faces +axis; the ray enters
                // through the one it travels towards last.
                float t0 = -o / d;
                float t1 = (size - o) / d;
                Vector3 faceNormal = -axisNormal;
                if (t0 > t1)
                {
                    float swap = t0;
                    t0 = t1;
                    t1 = swap;
                    faceNormal = axisNormal;
                }

                if (t0 > enter)
                {
                    enter = t0;
                    enterNormal = faceNormal;
                }
                exit = Math.Min(exit, t1);
            }

            if (enter > exit || exit < 0.0f || enter > maxDist)
            {
                hitDist = 0.0f;
                normal = Vector3.Zero;
                return false;
            }

            hitDist = Math.Max(enter, 0.0f);
            normal = Vector3.Transform(enterNormal, rotation);
            return true;
        }

        /// <summary>
        /// Mass properties of a solid box: inertia m(b^2 + c^2)/12 about each axis through the
        /// centre, turned with the box's rotation.
        /// </summary>
        public void GetMassProperties(float density, out float mass, out Vector3 centreOfMass, out Matrix inertiaTensor)
        {
            mass = sideLengths.X * sideLengths.Y * sideLengths.Z * density;
            centreOfMass = GetCentre();

            float xSq = sideLengths.X * sideLengths.X;
            float ySq = sideLengths.Y * sideLengths.Y;
            float zSq = sideLengths.Z * sideLengths.Z;
            Matrix local = Matrix.CreateScale(mass * (ySq + zSq) / 12.0f, mass * (xSq + zSq) / 12.0f, mass * (xSq + ySq) / 12.0f);

            Matrix rotationMatrix = Matrix.CreateFromQuaternion(rotation);
            inertiaTensor = Matrix.Transpose(rotationMatrix) * local * rotationMatrix;
        }
    }
}
