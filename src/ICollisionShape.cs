/*
 * Declares what a collision shape must provide: casting a ray, intersecting with a rigid body at a
 * given transform, and computing mass properties from a density.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public interface ICollisionShape
    {
        bool RayCast(Ray ray, float maxDist, out float hitDist, out Vector3 normal);
        bool GetIntersection(Matrix shapeTransform, RigidBody rigidBody, out ContactInfo contactInfo);
        void GetMassProperties(float density, out float mass, out Vector3 centreOfMass, out Matrix inertiaTensor);
    }
}
