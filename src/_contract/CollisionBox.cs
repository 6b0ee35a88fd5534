// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public partial struct CollisionBox
    {
        public bool RayCast(Ray ray, float maxDistance, out float hitDistance, out Vector3 normal) { throw new NotImplementedException(); }
        public void GetMassProperties(float density, out float mass, out Vector3 centreOfMass, out Matrix inertiaTensor) { throw new NotImplementedException(); }
    }
}
