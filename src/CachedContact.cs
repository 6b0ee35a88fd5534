using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// Struct used to wrap contact info along with their corresponding object
    /// </summary>
    internal struct CachedContact
    {
        /// <summary>
        /// A contact paired with the other body involved, kept for use after detection.
        /// </summary>
        public ContactInfo contactInfo;
        public RigidBody contactBody;
    }
}
