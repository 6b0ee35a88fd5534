namespace Sollevia
{
    /// <summary>
    /// Weak handle to an entity: it stores only the unique id and resolves it on each access, so a
    /// destroyed or replaced entity reads as null.
    /// </summary>
    public class EntityReference<T> where T : Entity
    {
		// this field is intentionally private - it should only be accessed and modified from within the
		// property below.  This is to ensure an entity is never referenced without having a valid Id
		UniqueEntityId entityId;

        public EntityReference()
        {
        }
        public EntityReference(T entity)
        {
            Target = entity;
        }

        public T Target
        {
            get
            {
                // The entity slot is looked up by array index and accepted only when the full id,
                // including the reuse counter, still matches.
                if (!entityId.IsNull)
                {
                    // try to get the entity
                    T entity = ComponentBase<EntityManager>.Instance.Entities[entityId.ArrayIndex] as T;

                    // if the entity is fine, return it;
                    if (entity != null && entity.UniqueEntityId == entityId)
                    {
                        return entity;
                    }
                    else // if not, mark this reference as null
                    {
                        // Once it fails, the reference stays null even if the id would match again
                        // later.
                        entityId = UniqueEntityId.Null;
                    }
                }

                return null;
            }
            set
            {
                if (value != null)
                {
                    entityId = value.UniqueEntityId;
                }
                else
                {
                    entityId = UniqueEntityId.Null;
                }
            }
        }
            
    }
}
