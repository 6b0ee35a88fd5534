using System;
using System.Collections.Generic;

namespace Sollevia
{
    /// <summary>
    /// Recycles entities of one type for a level. Entities are made and initialized when first
    /// needed, at most 2^entityArrayIndexBits of them, and are reset each time they are handed
    /// out. A pool built with addToWorld (projectiles, accessories) takes an entity back by itself
    /// when it is removed from the world; weapons, which are handed out without entering the
    /// world and leave it while still owned, come back only through ReleaseEntity.
    /// </summary>
    public class EntityPool<T> where T : Entity, new()
    {
        bool addToWorld;
        int maxEntities;
        List<T> entities = new List<T>();
        List<T> freeEntities = new List<T>();

        public EntityPool()
            : this(true)
        {
        }

        public EntityPool(bool addToWorld)
        {
            this.addToWorld = addToWorld;
        }

        public void Initialize(int entityArrayIndexBits)
        {
            maxEntities = 1 << entityArrayIndexBits;
        }

        public T GetFreeEntity()
        {
            T entity;
            if (freeEntities.Count > 0)
            {
                entity = freeEntities[freeEntities.Count - 1];
                freeEntities.RemoveAt(freeEntities.Count - 1);
            }
            else
            {
                if (entities.Count >= maxEntities)
                {
                    throw new InvalidOperationException(string.Format("No free {0} left in its pool of {1}.", typeof(T).Name, maxEntities));
                }

                entity = new T();
                entity.Initialize();
                if (addToWorld)
                {
                    entity.EntityRemoved += OnEntityRemoved;
                }
                entities.Add(entity);
            }

            entity.Reset();
            return entity;
        }

        /// <summary>
        /// Takes an entity back; releasing one that is already free does nothing.
        /// </summary>
        public void ReleaseEntity(T entity)
        {
            if (!freeEntities.Contains(entity))
            {
                freeEntities.Add(entity);
            }
        }

        /// <summary>
        /// Forgets every entity made for the level, so the next level makes its own (their
        /// components depend on the kind of game, e.g. network components).
        /// </summary>
        public void Reset()
        {
            entities.Clear();
            freeEntities.Clear();
        }

        void OnEntityRemoved(Entity entity)
        {
            ReleaseEntity((T)entity);
        }
    }
}
