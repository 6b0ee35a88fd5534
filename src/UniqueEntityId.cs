using System;

namespace Sollevia
{
    /// <summary>
    /// Packs an entity slot index in the low 10 bits (0 to 1023) and a reuse counter in the
    /// remaining bits; the value 0 is reserved as Null.
    /// </summary>
    public struct UniqueEntityId
    {
        public static readonly UniqueEntityId Null = new UniqueEntityId();

        uint id;

        public UniqueEntityId(int arrayIndex, int entityCounter)
        {
            // For example index 5 with counter 3 gives 5 | 3072 = 3077. Indices above 1023 spill
            // into the counter bits, and index 0 with counter 0 equals Null.
            id = (uint)(arrayIndex | (entityCounter << EntityManager.EntityArrayIndexBits));
        }


        public int ArrayIndex
        {
            get { return (int)(id & EntityManager.EntityArrayMask); }
        }

        public int EntityCounter
        {
            get { return (int)(id >> EntityManager.EntityArrayIndexBits); }
        }

        public bool IsNull
        {
            get { return id == 0; }
        }

        /// <summary>
        /// Get's the entity with the given EntityId.  Returns null if the entity does not exist,
        /// or has a different EntityId (has been destroyed and replaced by a different entity), 
        /// or the id is Null.
        /// </summary>
        public Entity Entity
        {
            get
            {
                if (!IsNull)
                {
                    // check if this is still a valid entity
                    Entity entity = ComponentBase<EntityManager>.Instance.Entities[ArrayIndex];
                    if (entity != null && entity.UniqueEntityId == this)
                    {
                        return entity; // if so, return it.
                    }
                }

                // otherwise return null;
                return null;
            }
        }

        public static bool operator ==(UniqueEntityId x, UniqueEntityId y)
        {
            return x.id == y.id;
        }

        public static bool operator !=(UniqueEntityId x, UniqueEntityId y)
        {
            return !(x.id == y.id);
        }

        public override bool Equals(object obj)
        {
            if (obj is UniqueEntityId)
            {
                return id.Equals(((UniqueEntityId)obj).id);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

		public override string ToString()
		{
			// Formatting resolves Entity, so it performs an entity-manager lookup.
			return string.Format("Entity: {0}, Index: {1}, Counter: {2}", Entity, ArrayIndex, EntityCounter);
		}
    }
}
