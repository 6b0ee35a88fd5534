using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// Recycles effects of one type. GetFreeObject, Update, Synchronize and the draws run on the
    /// main thread, UpdateInThread on the particle thread, and Synchronize only while that thread
    /// is idle. An effect handed out joins the thread's updates at the next Synchronize, is drawn
    /// once it has been updated, and goes back to the pool at the first Synchronize that finds it
    /// expired.
    ///
    /// Batched effects share static renders (InitializeRender sizes them for the whole pool): the
    /// pool fills each shared render with the systems of all live effects and draws it once.
    /// BatchedTransform effects have renders of their own, drawn together with each system's own
    /// world matrix. Individual effects draw themselves.
    /// </summary>
    public class Pool<T> where T : BaseEffect, new()
    {
        PoolDrawMode drawMode;

        List<T> objects = new List<T>();
        List<T> freeObjects = new List<T>();
        /// <summary>
        /// Every effect handed out and not yet taken back.
        /// </summary>
        List<T> activeObjects = new List<T>();
        /// <summary>
        /// The effects the particle thread updates this round.
        /// </summary>
        List<T> threadObjects = new List<T>();
        /// <summary>
        /// The effects whose render data is ready to draw.
        /// </summary>
        List<T> drawObjects = new List<T>();

        /// <summary>
        /// Per system (or chain) slot of the effect type, the systems gathered for one batch; one
        /// set for the particle thread and one for drawing.
        /// </summary>
        List<ParticleSystem>[] threadParticleSystems;
        List<BillboardChain>[] threadBillboardChains;
        List<ParticleSystem>[] drawParticleSystems;

        public Pool(PoolDrawMode drawMode)
        {
            this.drawMode = drawMode;
        }

        public void Initialize(int size)
        {
            for (int i = 0; i < size; i++)
            {
                T effect = new T();
                if (i == 0 && drawMode == PoolDrawMode.Batched)
                {
                    effect.InitializeRender(size);
                }
                effect.Initialize();
                objects.Add(effect);
                freeObjects.Add(effect);
            }

            // Every effect of a type has the same systems in the same order.
            T first = objects[0];
            threadParticleSystems = CreateLists<ParticleSystem>(first.ParticleSystems.Count);
            threadBillboardChains = CreateLists<BillboardChain>(first.BillboardChains.Count);
            drawParticleSystems = CreateLists<ParticleSystem>(first.ParticleSystems.Count);
        }

        /// <summary>
        /// Hands out a free effect for the caller to Create. When every effect is in use another
        /// one is made; a batched render then drops what does not fit.
        /// </summary>
        public T GetFreeObject()
        {
            T effect;
            if (freeObjects.Count > 0)
            {
                effect = freeObjects[freeObjects.Count - 1];
                freeObjects.RemoveAt(freeObjects.Count - 1);
            }
            else
            {
                effect = new T();
                effect.Initialize();
                objects.Add(effect);
            }

            activeObjects.Add(effect);
            return effect;
        }

        /// <summary>
        /// Takes every effect back, e.g. when the level is unloaded.
        /// </summary>
        public void ReleaseAllObjects()
        {
            freeObjects.AddRange(activeObjects);
            activeObjects.Clear();
            threadObjects.Clear();
            drawObjects.Clear();
        }

        /// <summary>
        /// The main-thread update, for effects that follow the game (lights, entities).
        /// </summary>
        public void Update(TimeSpan elapsedTime)
        {
            foreach (T effect in activeObjects)
            {
                effect.Update(elapsedTime);
            }
        }

        public void UpdateInThread(TimeSpan elapsedTime)
        {
            foreach (T effect in threadObjects)
            {
                effect.UpdateInThread(elapsedTime);
            }

            if (drawMode == PoolDrawMode.Batched)
            {
                // The shared renders are refilled even with no effects, which empties them.
                T first = objects[0];
                for (int i = 0; i < threadParticleSystems.Length; i++)
                {
                    threadParticleSystems[i].Clear();
                    foreach (T effect in threadObjects)
                    {
                        threadParticleSystems[i].Add(effect.ParticleSystems[i]);
                    }
                    first.ParticleSystems[i].ParticleSystemRender.UpdateRenderData(threadParticleSystems[i]);
                }
                for (int i = 0; i < threadBillboardChains.Length; i++)
                {
                    threadBillboardChains[i].Clear();
                    foreach (T effect in threadObjects)
                    {
                        threadBillboardChains[i].Add(effect.BillboardChains[i]);
                    }
                    first.BillboardChains[i].BillboardChainRender.UpdateRenderData(threadBillboardChains[i]);
                }
            }
            else
            {
                foreach (T effect in threadObjects)
                {
                    effect.UpdateRenderInThread();
                }
            }
        }

        public void Synchronize()
        {
            foreach (T effect in threadObjects)
            {
                effect.Synchronize();
            }

            if (drawMode == PoolDrawMode.Batched)
            {
                objects[0].SynchronizeRender();
            }
            else
            {
                foreach (T effect in threadObjects)
                {
                    effect.SynchronizeRender();
                }
            }

            drawObjects.Clear();
            foreach (T effect in threadObjects)
            {
                if (effect.HasExpired)
                {
                    activeObjects.Remove(effect);
                    freeObjects.Add(effect);
                }
                else
                {
                    drawObjects.Add(effect);
                }
            }

            threadObjects.Clear();
            threadObjects.AddRange(activeObjects);
        }

        public void Draw(Camera camera)
        {
            if (drawObjects.Count == 0)
            {
                return;
            }

            switch (drawMode)
            {
                case PoolDrawMode.Batched:
                    // The shared renders hold every live effect.
                    drawObjects[0].Draw(camera);
                    break;

                case PoolDrawMode.BatchedTransform:
                    // A system with nothing to draw is left out, as a draw needs vertices.
                    for (int i = 0; i < drawParticleSystems.Length; i++)
                    {
                        drawParticleSystems[i].Clear();
                        foreach (T effect in drawObjects)
                        {
                            if (effect.ParticleSystems[i].ParticleSystemRender.HasRenderData)
                            {
                                drawParticleSystems[i].Add(effect.ParticleSystems[i]);
                            }
                        }
                        if (drawParticleSystems[i].Count > 0)
                        {
                            drawParticleSystems[i][0].ParticleSystemRender.BatchDraw(camera, drawParticleSystems[i]);
                        }
                    }
                    foreach (T effect in drawObjects)
                    {
                        foreach (BillboardChain billboardChain in effect.BillboardChains)
                        {
                            billboardChain.BillboardChainRender.Draw(camera);
                        }
                    }
                    break;

                case PoolDrawMode.Individual:
                    foreach (T effect in drawObjects)
                    {
                        effect.Draw(camera);
                    }
                    break;
            }
        }

        public void DrawShadowOccluder(Camera camera, Matrix lightViewProjection)
        {
            if (drawObjects.Count == 0)
            {
                return;
            }

            if (drawMode == PoolDrawMode.Batched)
            {
                drawObjects[0].DrawShadowOccluder(camera, lightViewProjection);
            }
            else
            {
                foreach (T effect in drawObjects)
                {
                    effect.DrawShadowOccluder(camera, lightViewProjection);
                }
            }
        }

        static List<U>[] CreateLists<U>(int count)
        {
            List<U>[] lists = new List<U>[count];
            for (int i = 0; i < count; i++)
            {
                lists[i] = new List<U>();
            }
            return lists;
        }
    }
}
