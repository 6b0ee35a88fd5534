using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// Receives the contact together with the other body involved.
    /// </summary>
    public delegate void ContactEventHandler(ContactInfo contactInfo, RigidBody contactBody);

    /// <summary>
    /// Detailed information about a contact between two objects.
    /// </summary>
    public struct ContactInfo
    {
        /// <summary>
        /// Penetration depth of the collision.
        /// </summary>
        public float Depth;

        /// <summary>
        /// The collision normal.
        /// </summary>
        public Vector3 Normal;

        /// <summary>
        /// A point in the collision.
        /// </summary>
        public Vector3 ContactPos;
    }
}
