using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// Acts as a base class for all game entity components.
    /// </summary>
    public class EntityComponent
    {
        /// <summary>
        /// The containing entity instance that owns this component.
        /// </summary>
        protected Entity entity;

        /// <summary>
        /// Gets or sets the containing entity instance that owns this component.
        /// </summary>
        public Entity Entity
        {
            // This is set by the owning entity and stays null until the component has been
            // attached.
            get { return entity; }
            set { entity = value; }
        }

        /// <summary>
        /// Initializes the game entity component after it has been fully defined.  This
        /// is guaranteed to be called after Reset and before Update.
        /// </summary>
        public virtual void Initialize()
        {
        }

        /// <summary>
        /// Resets the game entity component data to a default value before it is
        /// re-used by an entity.  This allows the component object to be recycled
        /// to avoid unnecessary memory allocations.
        /// </summary>
        public virtual void Reset()
        {
        }
    }
}
