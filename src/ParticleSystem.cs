/*
 * Runs one emitter whose live particles sit in a list capped by the capacity given to Initialize,
 * while particles added from outside and new position or normal values wait in queues.
 * UpdateInThread advances the clock, lets the settings move and expire particles, then emits by
 * rate. Synchronize moves queued particles in and applies the queued position and normal.
 * Initialize must precede Create, because the lists are only built there.
 */
using System.Collections.Generic;
using System;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public class ParticleSystem
    {
        ParticleSettings settings = new ParticleSettings();
        List<Particle> particles;
        List<Particle> addParticleQueue;
        TimeSpan time;
        int numParticlesEmitted;

        ParticleSystemRender particleSystemRender;

        Vector3 queuedPosition;
        Vector3 queuedNormal;

        Vector3 position;
        Vector3 normal;

        internal List<Particle> Particles { get { return particles; } }
        /// <summary>
        /// The setter only fills the queued value, so the getter keeps the old position until
        /// Synchronize or Create applies it, giving emission during UpdateInThread a stable origin.
        /// </summary>
        public Vector3 Position { get { return position; } set { queuedPosition = value; } }
        public Vector3 Normal { get { return normal; } set { queuedNormal = value; } }

        public TimeSpan Time { get { return time; } }
        /// <summary>
        /// UpdateEmission emits the gap between time times rate and this count; for example, 10 per
        /// second at 0.35 s gives 3, so with 1 recorded it emits 2.
        /// </summary>
        public int NumParticlesEmitted 
        { 
            get { return numParticlesEmitted; } 
            set { numParticlesEmitted = value; } 
        }

        public ParticleSystemRender ParticleSystemRender { get { return particleSystemRender; } }

        public bool Expired
        {
            get
            {
                return (particles.Count == 0 && addParticleQueue.Count == 0);
            }
        }

        public ParticleSettings Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        public void StopEmitting()
        {
            // Setting the clock to the emission duration makes UpdateEmission's time check fail
            // from now on, while existing particles keep updating.
            time = TimeSpan.FromSeconds(settings.EmissionDuration);
        }

        public void Initialize(int maxElements, ParticleSettings settings, ParticleSystemRender render)
        {
            particles = new List<Particle>(maxElements);
            addParticleQueue = new List<Particle>(maxElements);

            this.settings = settings;
            this.particleSystemRender = render;
        }

        /// <summary>
        /// This overload keeps the current settings, which start as a fresh ParticleSettings.
        /// </summary>
        public void Initialize(string textureName, int maxElements, Vector2 particleSize, ParticleType particleType)
        {
            particles = new List<Particle>(maxElements);
            addParticleQueue = new List<Particle>(maxElements);

            particleSystemRender = new ParticleSystemRender();
            particleSystemRender.Initialize(textureName, maxElements, particleSize, particleType);
        }

        public void Create(Vector3 position, Vector3 normal)
        {
            time = TimeSpan.Zero;
            numParticlesEmitted = 0;
            this.position = queuedPosition = position;
            this.normal = queuedNormal = normal;

            particles.Clear();
            addParticleQueue.Clear();

            settings.OnCreate(this);
        }

        public void AddParticle(Particle particle)
        {
            // The queue is capped at maxElements, and extra particles are dropped.
            if (addParticleQueue.Count < addParticleQueue.Capacity)
            {
                addParticleQueue.Add(particle);
            }
        }

        public void UpdateInThread(TimeSpan elapsedTime)
        {
            time += elapsedTime;

            settings.Update(elapsedTime, this);
            settings.UpdateEmission(this);
        }

        public void Synchronize()
        {
            for (int i = 0; i < addParticleQueue.Count; ++i)
            {
                // Particles that do not fit are lost, since the whole queue is cleared below.
                if (particles.Count >= particles.Capacity)
                {
                    break;
                }

                Particle p = addParticleQueue[i];
                settings.InitialiseParticle(ref p);
                particles.Add(p);
            }
            addParticleQueue.Clear();

            position = queuedPosition;
            normal = queuedNormal;
        }
    }
}
